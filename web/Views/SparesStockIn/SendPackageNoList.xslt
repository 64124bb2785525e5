<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'待收货箱号'"/>
  <xsl:template match="V_SEND_PACKAGE_NO" mode="actions">
    <xsl:if test="/*/EB_CONFIG"><a href="WebListPage.aspx?Source={/*/EB_CONFIG/ST_SOURCE}">收货</a></xsl:if>
  </xsl:template>
  <xsl:template name="body">
    <xsl:call-template name="list">
      <xsl:with-param name="cols" select="'AB_PACKAGE_NO|箱号||;AB_RECEIVE_SHOP|收货方||;'"/>
    </xsl:call-template>
  </xsl:template>
</xsl:stylesheet>
