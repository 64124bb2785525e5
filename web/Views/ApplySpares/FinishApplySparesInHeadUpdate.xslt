<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="../Common.xslt"/>
  <xsl:variable name="title" select="'结束申请单'"/>
  <xsl:template name="body">
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_APPLY_BILL"/>
      <xsl:with-param name="cols" select="$applyCols"/>
    </xsl:call-template>
    <form method="post">
      <input type="hidden" name="ST_APPLY_BILL.AB_ID.0" value="{ST_APPLY_BILL/AB_ID}"/>
      结束说明 <input name="ST_APPLY_BILL.AB_NOTE.0" value="{ST_APPLY_BILL/AB_NOTE}" style="width:30em"/>
      <input type="submit" value="结束申请单"/> <a href="WebListPage.aspx?Source=ApplyBillInHead">返回列表</a>
    </form>
  </xsl:template>
</xsl:stylesheet>
