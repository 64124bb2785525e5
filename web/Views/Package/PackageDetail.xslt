<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'箱号'"/>
  <xsl:template name="body">
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_PACKAGE"/>
      <xsl:with-param name="cols" select="'PK_PACKAGE_NO|箱号||;PK_RECEIVE_COM|收货方||;PK_PACKAGE_DATE|装箱日期||;PK_PKG_SEND_DATE|发货日期||;PK_SEND_MODE|发运方式||CD_SEND_MODE;PK_CENTER_FEE|中心费用||;PK_IS_RECEIVE|已收货||;PK_RECEIVE_ID|接收人||;PK_RECEIVE_DATE|收货日期||;PK_NOTE|备注||;'"/>
    </xsl:call-template>
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_SEND_BILL_DETAIL[string(ABD_ID)]"/>
      <xsl:with-param name="cols" select="'ABD_INVOICE_NO|配件编码||;ABD_INVOICE_NAME|配件名称||;FT_COLOR|颜色||CD_FITTINGS_COLOR;ABD_NUM|数量||;ABD_PRICE|单价||;ABD_SUM|金额||;'"/>
    </xsl:call-template>
    <p><a href="WebListPage.aspx?Source=Package">返回列表</a></p>
  </xsl:template>
</xsl:stylesheet>
