<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'修改箱号'"/>
  <xsl:template name="body">
    <form method="post">
      <xsl:for-each select="ST_PACKAGE[1]">
        <input type="hidden" name="ST_PACKAGE.PK_PACKAGE_NO.0" value="{PK_PACKAGE_NO}"/>
        <p>箱号 <xsl:value-of select="PK_PACKAGE_NO"/>
          发货日期 <input name="ST_PACKAGE.PK_PKG_SEND_DATE.0" value="{translate(substring(PK_PKG_SEND_DATE, 1, 10), '-', '/')}"/>
          发运方式 <xsl:call-template name="field"><xsl:with-param name="f" select="'PK_SEND_MODE'"/><xsl:with-param name="k" select="'s'"/>
            <xsl:with-param name="code" select="'CD_SEND_MODE'"/><xsl:with-param name="name" select="'ST_PACKAGE.PK_SEND_MODE.0'"/></xsl:call-template>
          备注 <input name="ST_PACKAGE.PK_NOTE.0" value="{PK_NOTE}"/></p>
      </xsl:for-each>
      <input type="submit" value="保存"/> <a href="WebListPage.aspx?Source=Package">返回列表</a>
    </form>
  </xsl:template>
</xsl:stylesheet>
