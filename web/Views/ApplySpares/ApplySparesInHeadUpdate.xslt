<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'补充申请配件'"/>
  <xsl:template name="body">
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_APPLY_BILL_DETAIL"/>
      <xsl:with-param name="cols" select="'ABD_INVOICE_NO|配件编码||;ABD_INVOICE_NAME|配件名称||;ABD_NUM|申请数||;ABD_NUM3|发放数||;ABD_NUM4|结余数||;ABD_NUM1|库存||;'"/>
    </xsl:call-template>
    <form method="post">
      <input type="hidden" name="ST_APPLY_BILL.AB_ID.0" value="{$id}"/>
      <input type="hidden" name="ST_APPLY_BILL_DETAIL.ABD_ID.0" value="-1"/>
      配件编码 <input name="ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.0" required="required"/>
      配件名称 <input name="ST_APPLY_BILL_DETAIL.ABD_INVOICE_NAME.0" required="required"/>
      数量 <input name="ST_APPLY_BILL_DETAIL.ABD_NUM.0" type="number" min="1" required="required"/>
      单价 <input name="ST_APPLY_BILL_DETAIL.ABD_PRICE.0"/>
      <input type="submit" value="补充"/> <a href="WebListPage.aspx?Source={$source}">返回列表</a>
    </form>
  </xsl:template>
</xsl:stylesheet>
