<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'申请明细日志'"/>
  <xsl:template name="body">
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_APPLY_DETAIL_LOG"/>
      <xsl:with-param name="cols" select="'LOG_OPR|操作||;LOG_NUM|数量||;LOG_CREATE_ID|操作人||;LOG_CREATE_DATE|日期||;'"/>
    </xsl:call-template>
    <h3>箱号</h3>
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_PACKAGE[string(PK_PACKAGE_NO)]"/>
      <xsl:with-param name="cols" select="'PK_PACKAGE_NO|箱号||;PK_PKG_SEND_DATE|发货日期||;PK_SEND_MODE|发运方式||CD_SEND_MODE;PK_IS_RECEIVE|已收货||;PK_RECEIVE_DATE|收货日期||;'"/>
    </xsl:call-template>
  </xsl:template>
</xsl:stylesheet>
