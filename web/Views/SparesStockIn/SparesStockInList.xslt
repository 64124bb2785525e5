<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'配件收货'"/>
  <xsl:template match="ST_SEND_BILL" mode="actions">
    <xsl:call-template name="link"><xsl:with-param name="key" select="AB_ID"/><xsl:with-param name="text" select="'查看并收货'"/></xsl:call-template>
  </xsl:template>
  <xsl:template name="body">
    <xsl:call-template name="list">
      <xsl:with-param name="cols" select="'AB_ORDER_ID|发货单号||;AB_PACKAGE_NO|箱号||;AB_SEND_SHOP|发货方||;AB_RECEIVE_SHOP|收货方||;AB_SEND_DATE|发货日期||;AB_WF_STATUS|状态||CD_SEND_BILL_STATUS;'"/>
    </xsl:call-template>
  </xsl:template>
</xsl:stylesheet>
