<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'维修中心配件申请单'"/>
  <xsl:template name="body">
    <xsl:call-template name="apply-detail"/>
  </xsl:template>
</xsl:stylesheet>
