<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'旧件返还单'"/>
  <xsl:template match="ST_APPLY_BILL" mode="actions">
    <xsl:call-template name="link"><xsl:with-param name="key" select="AB_ID"/><xsl:with-param name="text" select="'查看'"/></xsl:call-template>
    <xsl:if test="AB_STATUS = '新建' or not(string(AB_STATUS))">
      <xsl:call-template name="link"><xsl:with-param name="page" select="'WebUpdatePage'"/><xsl:with-param name="key" select="AB_ID"/><xsl:with-param name="text" select="'修改'"/></xsl:call-template>
    </xsl:if>
  </xsl:template>
  <xsl:template name="body">
    <xsl:call-template name="list">
      <xsl:with-param name="cols" select="$applyCols"/>
      <xsl:with-param name="new" select="true()"/>
    </xsl:call-template>
  </xsl:template>
</xsl:stylesheet>
