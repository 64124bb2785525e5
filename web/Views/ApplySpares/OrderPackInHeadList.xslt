<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'待装箱发放单'"/>
  <xsl:template match="ST_ORDER_BILL" mode="actions">
    <xsl:call-template name="link"><xsl:with-param name="key" select="AB_ID"/><xsl:with-param name="text" select="'查看'"/></xsl:call-template>
    <xsl:call-template name="link"><xsl:with-param name="page" select="'WebUpdatePage'"/><xsl:with-param name="key" select="AB_ID"/><xsl:with-param name="text" select="'装箱'"/></xsl:call-template>
  </xsl:template>
  <xsl:template name="body">
    <xsl:call-template name="list">
      <xsl:with-param name="cols" select="'AB_ORDER_ID|发放单号||;AB_BGY|货位||CD_FITTINGS_POSITION;AB_STATUS|状态||;AB_CREATE_ID|创建人||;AB_CREATE_DATE|创建日期||;AB_FAFANG_ID|发放人||;'"/>
    </xsl:call-template>
  </xsl:template>
</xsl:stylesheet>
