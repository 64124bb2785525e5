<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'箱号'"/>
  <xsl:template match="ST_PACKAGE" mode="actions">
    <xsl:call-template name="link"><xsl:with-param name="key" select="PK_PACKAGE_NO"/><xsl:with-param name="text" select="'查看'"/></xsl:call-template>
    <xsl:call-template name="link"><xsl:with-param name="page" select="'WebUpdatePage'"/><xsl:with-param name="key" select="PK_PACKAGE_NO"/><xsl:with-param name="text" select="'修改'"/></xsl:call-template>
  </xsl:template>
  <xsl:template name="body">
    <xsl:call-template name="list">
      <xsl:with-param name="cols" select="'PK_PACKAGE_NO|箱号||;PK_RECEIVE_COM|收货方||;PK_PACKAGE_DATE|装箱日期||;PK_PKG_SEND_DATE|发货日期||;PK_SEND_MODE|发运方式||CD_SEND_MODE;PK_CENTER_FEE|中心费用||;PK_IS_RECEIVE|已收货||;PK_RECEIVE_ID|接收人||;PK_RECEIVE_DATE|收货日期||;PK_NOTE|备注||;'"/>
    </xsl:call-template>
  </xsl:template>
</xsl:stylesheet>
