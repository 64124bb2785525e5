<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'缺件备注'"/>
  <xsl:template name="body">
    <form method="post">
      <xsl:call-template name="grid">
        <xsl:with-param name="rows" select="ST_APPLY_BILL_DETAIL"/>
        <xsl:with-param name="cols" select="'ABD_ID||h|;AB_ORDER_ID|申请单号||;AB_RECEIVE_SHOP|收货方||;FT_ID|配件编码||;ABD_INVOICE_NAME|配件名称||;FT_COLOR|颜色||CD_FITTINGS_COLOR;ABD_NUM|申请数||;ABD_NUM3|发放数||;ABD_NUM4|缺件数||;AB_SEND_DATE|发送日期||;ABD_NOTE|备注|t|;'"/>
        <xsl:with-param name="table" select="'ST_APPLY_BILL_DETAIL'"/>
      </xsl:call-template>
      <input type="submit" value="保存"/> <a href="WebListPage.aspx?Source={EB_CONFIG/ST_SOURCE}">返回列表</a>
    </form>
  </xsl:template>
</xsl:stylesheet>
