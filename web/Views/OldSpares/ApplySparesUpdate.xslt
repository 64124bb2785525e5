<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'修改旧件返还单'"/>
  <xsl:variable name="lookup" select="'SelectFittingsStockNumOld'"/>
  <xsl:template name="body">
    <xsl:call-template name="apply-form"/>
  </xsl:template>
</xsl:stylesheet>
