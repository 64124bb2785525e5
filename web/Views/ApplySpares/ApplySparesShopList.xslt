<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'维修站配件申请单'"/>
  <xsl:template match="ST_APPLY_BILL" mode="actions">
    <xsl:call-template name="apply-actions">
      <xsl:with-param name="send" select="'ApplySparesShopSendHeadPage'"/>
      <xsl:with-param name="send2" select="'ApplySparesShopSendCenterPage'"/>
      <xsl:with-param name="send2Text" select="'发送维修中心'"/>
    </xsl:call-template>
  </xsl:template>
  <xsl:template name="body">
    <xsl:call-template name="list">
      <xsl:with-param name="cols" select="$applyCols"/>
      <xsl:with-param name="new" select="true()"/>
    </xsl:call-template>
  </xsl:template>
</xsl:stylesheet>
