<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'总部待处理申请单'"/>
  <xsl:template name="body">
    <xsl:call-template name="apply-detail"/>
    <p>当前库存:</p>
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_APPLY_BILL_DETAIL"/>
      <xsl:with-param name="cols" select="'ABD_INVOICE_NO|配件编码||;ABD_NUM1|库存||;'"/>
    </xsl:call-template>
  </xsl:template>
</xsl:stylesheet>
