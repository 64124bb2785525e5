<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'修改发放数量'"/>
  <xsl:template name="body">
    <form method="post">
      <input type="hidden" name="ST_ORDER_BILL.AB_ID.0" value="{ST_ORDER_BILL/AB_ID}"/>
      <xsl:call-template name="grid">
        <xsl:with-param name="rows" select="ST_ORDER_BILL_DETAIL"/>
        <xsl:with-param name="cols" select="'ABD_ID||h|;ABD_RECEIVE_COM|收货方||;ABD_INVOICE_NO|配件编码||;ABD_INVOICE_NAME|配件名称||;ABD_PRINT_NUM|打印数||;ABD_NUM|发放数|t|;ABD_PRICE|单价||;'"/>
        <xsl:with-param name="table" select="'ST_ORDER_BILL_DETAIL'"/>
      </xsl:call-template>
      <input type="submit" value="保存"/> <a href="WebListPage.aspx?Source={$source}">返回列表</a>
    </form>
  </xsl:template>
</xsl:stylesheet>
