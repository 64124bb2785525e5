<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'待装箱发放单'"/>
  <xsl:template name="body">
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_ORDER_BILL"/>
      <xsl:with-param name="cols" select="'AB_ORDER_ID|发放单号||;AB_BGY|货位||CD_FITTINGS_POSITION;AB_STATUS|状态||;AB_CREATE_ID|创建人||;AB_CREATE_DATE|创建日期||;AB_FAFANG_ID|发放人||;'"/>
    </xsl:call-template>
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_ORDER_BILL_DETAIL"/>
      <xsl:with-param name="cols" select="'ABD_RECEIVE_COM|收货方||;ABD_INVOICE_NO|配件编码||;ABD_INVOICE_NAME|配件名称||;ABD_PRINT_NUM|打印数||;ABD_NUM|发放数||;ABD_LEAVE_NUM|未装箱||;ABD_PRICE|单价||;ABD_SUM|金额||;'"/>
    </xsl:call-template>
    <p><a href="WebListPage.aspx?Source={$source}">返回列表</a></p>
  </xsl:template>
</xsl:stylesheet>
