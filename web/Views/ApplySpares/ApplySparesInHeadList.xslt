<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'总部待处理申请单'"/>
  <xsl:template match="ST_APPLY_BILL" mode="actions">
    <xsl:call-template name="link"><xsl:with-param name="key" select="AB_ID"/><xsl:with-param name="text" select="'查看'"/></xsl:call-template>
    <xsl:call-template name="link"><xsl:with-param name="page" select="'WebUpdatePage'"/><xsl:with-param name="key" select="AB_ID"/><xsl:with-param name="text" select="'补充配件'"/></xsl:call-template>
    <xsl:call-template name="link"><xsl:with-param name="page" select="'WebXmlPage'"/><xsl:with-param name="to" select="'ConfirmCreateOrderBillPage'"/><xsl:with-param name="key" select="AB_ID"/><xsl:with-param name="text" select="'生成发放单'"/></xsl:call-template>
    <xsl:call-template name="link"><xsl:with-param name="page" select="'WebXmlPage'"/><xsl:with-param name="to" select="'FinishBillPage'"/><xsl:with-param name="key" select="AB_ID"/><xsl:with-param name="text" select="'强行结束'"/></xsl:call-template>
    <xsl:call-template name="link"><xsl:with-param name="page" select="'WebUpdatePage'"/><xsl:with-param name="to" select="'FinishApplyBillInHead'"/><xsl:with-param name="key" select="AB_ID"/><xsl:with-param name="text" select="'结束并通知'"/></xsl:call-template>
  </xsl:template>
  <xsl:template name="body">
    <p><a href="WebXmlPage.aspx?Source=CreateOrderBillPage">为全部待处理申请生成发放单</a></p>
    <xsl:call-template name="list">
      <xsl:with-param name="cols" select="concat($applyCols, 'AB_SHOP_ID|申请机构||;')"/>
    </xsl:call-template>
  </xsl:template>
</xsl:stylesheet>
