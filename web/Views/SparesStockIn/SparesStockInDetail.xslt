<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'配件收货'"/>
  <xsl:template name="body">
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_SEND_BILL"/>
      <xsl:with-param name="cols" select="'AB_ORDER_ID|发货单号||;AB_PACKAGE_NO|箱号||;AB_SEND_SHOP|发货方||;AB_RECEIVE_SHOP|收货方||;AB_SEND_DATE|发货日期||;AB_WF_STATUS|状态||CD_SEND_BILL_STATUS;AB_RECEIVE_MAN_CENTER|中心接收人||;AB_RECEIVE_DATE_CENTER|中心接收日期||;AB_SEND_MAN_CENTER|中心发送人||;AB_SEND_DATE_CENTER|中心发送日期||;'"/>
    </xsl:call-template>
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_PACKAGE"/>
      <xsl:with-param name="cols" select="'PK_PACKAGE_NO|箱号||;PK_SEND_MODE|发运方式||CD_SEND_MODE;PK_CENTER_FEE|中心费用||;PK_IS_RECEIVE|已收货||;'"/>
    </xsl:call-template>
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_SEND_BILL_DETAIL"/>
      <xsl:with-param name="cols" select="'ABD_INVOICE_NO|配件编码||;ABD_INVOICE_NAME|配件名称||;ABD_NUM|数量||;ABD_PRICE|单价||;ABD_SUM|金额||;'"/>
    </xsl:call-template>
    <xsl:variable name="url" select="concat('WebUpdatePage.aspx?Source=', $source, '&amp;ID=', ST_SEND_BILL/AB_ID, '&amp;Type=')"/>
    <xsl:if test="EB_CONFIG/ST_SOURCE = 'SparesStockInCenter'">
      <form method="post" action="{$url}CenterAccept">
        <input type="hidden" name="ST_SEND_BILL.AB_ID.0" value="{ST_SEND_BILL/AB_ID}"/>
        中心接收日期 <input name="ST_SEND_BILL.AB_RECEIVE_DATE_CENTER.0"/> <input type="submit" value="中心接收"/>
      </form>
      <form method="post" action="{$url}CenterSend">
        <input type="hidden" name="ST_SEND_BILL.AB_ID.0" value="{ST_SEND_BILL/AB_ID}"/>
        中心发送日期 <input name="ST_SEND_BILL.AB_SEND_DATE_CENTER.0"/>
        中心费用 <input name="ST_PACKAGE.PK_CENTER_FEE.0" value="{ST_PACKAGE/PK_CENTER_FEE}"/> <input type="submit" value="中心发放"/>
      </form>
    </xsl:if>
    <form method="post" action="{$url}StockIn">
      <input type="hidden" name="ST_SEND_BILL.AB_ID.0" value="{ST_SEND_BILL/AB_ID}"/>
      <input type="submit" value="收货入库"/> <a href="WebListPage.aspx?Source={$source}">返回列表</a>
    </form>
  </xsl:template>
</xsl:stylesheet>
