<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'装箱发货'"/>
  <xsl:template name="body">
    <form method="post">
      <input type="hidden" name="ST_ORDER_BILL.AB_ID.0" value="{ST_ORDER_BILL/AB_ID}"/>
      <xsl:for-each select="ST_PACKAGE[1]">
        <p>箱号 <input name="ST_PACKAGE.PK_PACKAGE_NO.0" required="required"/>
          装箱日期 <input name="ST_PACKAGE.PK_PACKAGE_DATE.0" value="{substring(PK_PACKAGE_DATE, 1, 10)}"/>
          发货日期 <input name="ST_PACKAGE.PK_PKG_SEND_DATE.0" value="{substring(PK_PKG_SEND_DATE, 1, 10)}"/>
          发运方式 <xsl:call-template name="field"><xsl:with-param name="f" select="'PK_SEND_MODE'"/><xsl:with-param name="k" select="'s'"/>
            <xsl:with-param name="code" select="'CD_SEND_MODE'"/><xsl:with-param name="name" select="'ST_PACKAGE.PK_SEND_MODE.0'"/></xsl:call-template>
        </p>
      </xsl:for-each>
      <p>一箱只装一个收货方的配件；不装的行填0。</p>
      <xsl:call-template name="grid">
        <xsl:with-param name="rows" select="ST_ORDER_BILL_DETAIL"/>
        <xsl:with-param name="cols" select="'ABD_ID||h|;ABD_RECEIVE_COM||h|;ABD_RECEIVE_COM|收货方||;ORG_CODE|编码||;ABD_INVOICE_NO|配件编码||;ABD_INVOICE_NAME|配件名称||;ABD_LEAVE_NUM|未装箱||;ABD_SEND_NUM|装箱数|t|;'"/>
        <xsl:with-param name="table" select="'ST_ORDER_BILL_DETAIL'"/>
      </xsl:call-template>
      <input type="submit" value="装箱发货"/> <a href="WebListPage.aspx?Source={$source}">返回列表</a>
    </form>
  </xsl:template>
</xsl:stylesheet>
