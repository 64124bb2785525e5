<?xml version="1.0" encoding="utf-8"?>
<!--
  Markup shared by every view. A view imports it, sets $title and writes the template "body".
  Columns are given as "FIELD|label|kind|code;" items. Kinds: '' shows the value (by CODE_NAME from the
  table "code", else from a table named after the field, save the part code ABD_INVOICE_NO), 't' text input, 'h' hidden input, 's' select
  from the table "code", 'p' part input that runs the part look-up, 'hd' hidden copy of ABD_INVOICE_NO,
  'hs' hidden input that is also shown. Inputs are named TABLE.FIELD.ROW.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="no"/>
  <xsl:variable name="source" select="/*/PAGE_INFO/SOURCE"/>
  <xsl:variable name="id" select="/*/PAGE_INFO/ID"/>
  <xsl:variable name="back" select="concat('%2FLibrary%2FWebListPage.aspx%3FSource%3D', $source)"/>
  <xsl:variable name="lookup" select="'SelectFittingsStockNum'"/>
  <xsl:variable name="title" select="''"/>

  <xsl:template match="/">
    <html>
      <head>
        <meta charset="utf-8"/>
        <title><xsl:value-of select="$title"/></title>
        <style>body{font-family:sans-serif;font-size:14px} table{border-collapse:collapse;margin:6px 0} td,th{border:1px solid #aaa;padding:3px 6px}
          th{background:#eee} .error{color:#c00} nav a,.actions a{margin-right:8px} input{width:8em}</style>
        <script>
          function pick(i) {
            function f(n) { return document.getElementsByName('ST_APPLY_BILL_DETAIL.' + n + '.' + i)[0]; }
            var x = new XMLHttpRequest();
            x.open('GET', 'WebSelectPage.aspx?Source=<xsl:value-of select="$lookup"/>&amp;Condition=' + encodeURIComponent(f('ABD_INVOICE_NO').value + ';' + f('ABD_INVOICE_NAME').value), false);
            x.send();
            var price = x.responseXML ? x.responseXML.getElementsByTagName('FT_PRICE3')[0] : null;
            var stock = x.responseXML ? x.responseXML.getElementsByTagName('ABD_NUM1')[0] : null;
            f('FT_PRICE3').value = price ? price.textContent : '';
            f('hdABD_INVOICE_NO').value = price ? f('ABD_INVOICE_NO').value : '';
            document.getElementById('show.FT_PRICE3.' + i).textContent = price ? price.textContent + ' (库存 ' + (stock ? stock.textContent : '') + ')' : '无此配件';
          }
        </script>
      </head>
      <body>
        <nav><a href="../index.html">首页</a><a href="Login.aspx">登录</a></nav>
        <h2><xsl:value-of select="$title"/></h2>
        <xsl:for-each select="/*/ERROR_OBJECT">
          <p class="error">第<xsl:value-of select="POSITION + 1"/>行 <xsl:value-of select="ERROR_MESSAGE"/></p>
        </xsl:for-each>
        <xsl:for-each select="/*"><xsl:call-template name="body"/></xsl:for-each>
      </body>
    </html>
  </xsl:template>

  <xsl:template name="body"/>

  <!-- Actions of one list row; a view writes its own. -->
  <xsl:template match="*" mode="actions"/>

  <xsl:template name="link">
    <xsl:param name="page" select="'WebDetailPage'"/>
    <xsl:param name="to" select="$source"/>
    <xsl:param name="key"/>
    <xsl:param name="more"/>
    <xsl:param name="text"/>
    <a href="{$page}.aspx?Source={$to}&amp;ID={$key}{$more}"><xsl:value-of select="$text"/></a>
  </xsl:template>

  <xsl:template name="head">
    <xsl:param name="cols"/>
    <xsl:if test="$cols">
      <th><xsl:value-of select="substring-before(substring-after(substring-before($cols, ';'), '|'), '|')"/></th>
      <xsl:call-template name="head"><xsl:with-param name="cols" select="substring-after($cols, ';')"/></xsl:call-template>
    </xsl:if>
  </xsl:template>

  <xsl:template name="cells">
    <xsl:param name="cols"/>
    <xsl:param name="table"/>
    <xsl:param name="index"/>
    <xsl:if test="$cols">
      <xsl:variable name="c" select="substring-before($cols, ';')"/>
      <xsl:variable name="rest" select="substring-after(substring-after($c, '|'), '|')"/>
      <td>
        <xsl:call-template name="field">
          <xsl:with-param name="f" select="substring-before($c, '|')"/>
          <xsl:with-param name="k" select="substring-before($rest, '|')"/>
          <xsl:with-param name="code" select="substring-after($rest, '|')"/>
          <xsl:with-param name="name" select="concat($table, '.', substring-before($c, '|'), '.', $index)"/>
          <xsl:with-param name="index" select="$index"/>
        </xsl:call-template>
      </td>
      <xsl:call-template name="cells">
        <xsl:with-param name="cols" select="substring-after($cols, ';')"/>
        <xsl:with-param name="table" select="$table"/>
        <xsl:with-param name="index" select="$index"/>
      </xsl:call-template>
    </xsl:if>
  </xsl:template>

  <xsl:template name="field">
    <xsl:param name="f"/>
    <xsl:param name="k"/>
    <xsl:param name="code"/>
    <xsl:param name="name"/>
    <xsl:param name="index"/>
    <xsl:variable name="v" select="string(*[name() = $f])"/>
    <xsl:choose>
      <xsl:when test="$k = 't'"><input name="{$name}" value="{$v}"/></xsl:when>
      <xsl:when test="$k = 'p'"><input name="{$name}" value="{$v}" onchange="pick({$index})"/></xsl:when>
      <xsl:when test="$k = 'h'"><input type="hidden" name="{$name}" value="{$v}"/></xsl:when>
      <xsl:when test="$k = 'hd'"><input type="hidden" name="{$name}" value="{ABD_INVOICE_NO}"/></xsl:when>
      <xsl:when test="$k = 'hs'"><input type="hidden" name="{$name}" value="{$v}"/><span id="show.{$f}.{$index}"><xsl:value-of select="$v"/></span></xsl:when>
      <xsl:when test="$k = 's'">
        <select name="{$name}">
          <option value=""/>
          <xsl:for-each select="/*/*[name() = $code]">
            <option value="{CODE_VALUE}">
              <xsl:if test="string(CODE_VALUE) = $v"><xsl:attribute name="selected">selected</xsl:attribute></xsl:if>
              <xsl:value-of select="CODE_NAME"/>
            </option>
          </xsl:for-each>
        </select>
      </xsl:when>
      <xsl:otherwise>
        <xsl:variable name="named" select="/*/*[name() = $code or ($code = '' and name() = $f and $f != 'ABD_INVOICE_NO')][string(CODE_VALUE) = $v]/CODE_NAME"/>
        <xsl:choose>
          <xsl:when test="$named"><xsl:value-of select="$named"/></xsl:when>
          <xsl:when test="string-length($v) &gt; 18 and substring($v, 11, 1) = 'T'"><xsl:value-of select="concat(substring($v, 1, 10), ' ', substring($v, 12, 5))"/></xsl:when>
          <xsl:otherwise><xsl:value-of select="$v"/></xsl:otherwise>
        </xsl:choose>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- A table of rows; with table set its inputs post as that table, and blank adds empty rows. -->
  <xsl:template name="grid">
    <xsl:param name="rows"/>
    <xsl:param name="cols"/>
    <xsl:param name="table"/>
    <xsl:param name="blank" select="0"/>
    <xsl:param name="actions" select="false()"/>
    <table>
      <tr><xsl:call-template name="head"><xsl:with-param name="cols" select="$cols"/></xsl:call-template><xsl:if test="$actions"><th>操作</th></xsl:if></tr>
      <xsl:for-each select="$rows">
        <tr>
          <xsl:call-template name="cells">
            <xsl:with-param name="cols" select="$cols"/>
            <xsl:with-param name="table" select="$table"/>
            <xsl:with-param name="index" select="position() - 1"/>
          </xsl:call-template>
          <xsl:if test="$actions"><td class="actions"><xsl:apply-templates select="." mode="actions"/></td></xsl:if>
        </tr>
      </xsl:for-each>
      <xsl:call-template name="blank">
        <xsl:with-param name="cols" select="$cols"/>
        <xsl:with-param name="table" select="$table"/>
        <xsl:with-param name="from" select="count($rows)"/>
        <xsl:with-param name="to" select="count($rows) + $blank"/>
      </xsl:call-template>
    </table>
  </xsl:template>

  <xsl:template name="blank">
    <xsl:param name="cols"/>
    <xsl:param name="table"/>
    <xsl:param name="from"/>
    <xsl:param name="to"/>
    <xsl:if test="$from &lt; $to">
      <tr>
        <xsl:for-each select="/*/PAGE_INFO">
          <xsl:call-template name="cells">
            <xsl:with-param name="cols" select="$cols"/>
            <xsl:with-param name="table" select="$table"/>
            <xsl:with-param name="index" select="$from"/>
          </xsl:call-template>
        </xsl:for-each>
      </tr>
      <xsl:call-template name="blank">
        <xsl:with-param name="cols" select="$cols"/>
        <xsl:with-param name="table" select="$table"/>
        <xsl:with-param name="from" select="$from + 1"/>
        <xsl:with-param name="to" select="$to"/>
      </xsl:call-template>
    </xsl:if>
  </xsl:template>

  <!-- The list page: search form, rows with their actions, paging; "new" when the data set has an insert form. -->
  <xsl:template name="list">
    <xsl:param name="cols"/>
    <xsl:param name="new" select="false()"/>
    <xsl:variable name="info" select="/*/PAGE_INFO"/>
    <form method="get">
      <input type="hidden" name="Source" value="{$source}"/>
      <xsl:for-each select="/*/SEARCH_FIELD">
        <xsl:variable name="f" select="FIELD"/>
        <xsl:variable name="v" select="VALUE"/>
        <xsl:choose>
          <xsl:when test="KIND = 'DATE'">
            <xsl:value-of select="FIELD"/> <input type="date" name="{FIELD}_FROM" value="{VALUE}"/>-<input type="date" name="{FIELD}_TO" value="{VALUE_TO}"/>
          </xsl:when>
          <xsl:otherwise>
            <xsl:value-of select="DISPLAY_NAME"/>
            <select name="{FIELD}">
              <option value=""/>
              <xsl:for-each select="/*/*[name() = $f]">
                <option value="{CODE_VALUE}"><xsl:if test="string(CODE_VALUE) = string($v)"><xsl:attribute name="selected">selected</xsl:attribute></xsl:if><xsl:value-of select="CODE_NAME"/></option>
              </xsl:for-each>
            </select>
          </xsl:otherwise>
        </xsl:choose>
      </xsl:for-each>
      <input type="submit" value="查询"/>
    </form>
    <xsl:if test="$new"><p><a href="WebInsertPage.aspx?Source={$source}">新建</a></p></xsl:if>
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="/*/*[name() = $info/LIST_TABLE]"/>
      <xsl:with-param name="cols" select="$cols"/>
      <xsl:with-param name="actions" select="true()"/>
    </xsl:call-template>
    <p>
      共<xsl:value-of select="$info/TOTAL"/>条，第<xsl:value-of select="$info/PAGE"/>/<xsl:value-of select="$info/PAGE_COUNT"/>页
      <xsl:variable name="query"><xsl:for-each select="/*/SEARCH_FIELD[VALUE != '' or VALUE_TO != '']">&amp;<xsl:value-of select="FIELD"/><xsl:if test="KIND = 'DATE'">_FROM</xsl:if>=<xsl:value-of select="VALUE"/><xsl:if test="KIND = 'DATE'">&amp;<xsl:value-of select="FIELD"/>_TO=<xsl:value-of select="VALUE_TO"/></xsl:if></xsl:for-each></xsl:variable>
      <xsl:if test="$info/PAGE &gt; 1"> <a href="WebListPage.aspx?Source={$source}&amp;Page={$info/PAGE - 1}{$query}">上一页</a></xsl:if>
      <xsl:if test="$info/PAGE &lt; $info/PAGE_COUNT"> <a href="WebListPage.aspx?Source={$source}&amp;Page={$info/PAGE + 1}{$query}">下一页</a></xsl:if>
    </p>
  </xsl:template>

  <xsl:variable name="applyCols" select="'AB_ORDER_ID|单号||;AB_BILL_TYPE|类型||CD_BILL_TYPE;AB_STATUS|状态||;AB_SEND_SHOP|发货方||;AB_RECEIVE_SHOP|收货方||;AB_CREATE_DATE|创建日期||;'"/>
  <xsl:variable name="lineCols" select="'ABD_INVOICE_NO|配件编码||;ABD_INVOICE_NAME|配件名称||;ABD_NUM|申请数||;ABD_NUM3|发放数||;ABD_NUM4|结余数||;ABD_NUM5|收货数||;ABD_PRICE|单价||;ABD_SUM|金额||;ABD_RP_ID|维修单||;ABD_NOTE|备注||;'"/>

  <!-- An application's header and lines, each line with its log. -->
  <xsl:template name="apply-detail">
    <xsl:call-template name="grid">
      <xsl:with-param name="rows" select="ST_APPLY_BILL"/>
      <xsl:with-param name="cols" select="concat($applyCols, 'AB_SEND_DATE|发送日期||;AB_NOTE|备注||;')"/>
    </xsl:call-template>
    <table>
      <tr><xsl:call-template name="head"><xsl:with-param name="cols" select="$lineCols"/></xsl:call-template><th>日志</th></tr>
      <xsl:for-each select="ST_APPLY_BILL_DETAIL">
        <tr>
          <xsl:call-template name="cells"><xsl:with-param name="cols" select="$lineCols"/></xsl:call-template>
          <td><a href="WebDetailPage.aspx?Source=ApplySparesStatus&amp;ID={ABD_ID}">日志</a></td>
        </tr>
      </xsl:for-each>
    </table>
    <p><a href="WebListPage.aspx?Source={$source}">返回列表</a></p>
  </xsl:template>

  <!-- The insert and update form of an application: header, its lines and five empty lines. -->
  <xsl:template name="apply-form">
    <form method="post">
      <xsl:for-each select="ST_APPLY_BILL[1]">
        <input type="hidden" name="ST_APPLY_BILL.AB_ID.0" value="{AB_ID}"><xsl:if test="not(string(AB_ID))"><xsl:attribute name="value">0</xsl:attribute></xsl:if></input>
        <p>
          <xsl:if test="/*/CD_CENTER">
            维修中心 <xsl:call-template name="field"><xsl:with-param name="f" select="'AB_RECEIVE_SHOP'"/><xsl:with-param name="k" select="'s'"/>
              <xsl:with-param name="code" select="'CD_CENTER'"/><xsl:with-param name="name" select="'ST_APPLY_BILL.AB_RECEIVE_SHOP.0'"/></xsl:call-template>
          </xsl:if>
          备注 <input name="ST_APPLY_BILL.AB_NOTE.0" value="{AB_NOTE}"/>
          <xsl:if test="string(AB_LIMIT)"> 额度 <xsl:value-of select="AB_LIMIT"/></xsl:if>
        </p>
      </xsl:for-each>
      <xsl:call-template name="grid">
        <xsl:with-param name="rows" select="ST_APPLY_BILL_DETAIL"/>
        <xsl:with-param name="cols" select="'ABD_ID||h|;ABD_INVOICE_NO|配件编码|p|;ABD_INVOICE_NAME|配件名称|p|;ABD_NUM|数量(0删除)|t|;ABD_RP_ID|维修单|t|;ABD_NOTE|备注|t|;hdABD_INVOICE_NO||hd|;FT_PRICE3|单价|hs|;'"/>
        <xsl:with-param name="table" select="'ST_APPLY_BILL_DETAIL'"/>
        <xsl:with-param name="blank" select="5"/>
      </xsl:call-template>
      <input type="submit" value="保存"/> <a href="WebListPage.aspx?Source={$source}">返回列表</a>
    </form>
  </xsl:template>

  <!-- A list of applications with view, edit (while new) and the given send pages. -->
  <xsl:template name="apply-actions">
    <xsl:param name="send"/>
    <xsl:param name="sendText" select="'发送总部'"/>
    <xsl:param name="send2"/>
    <xsl:param name="send2Text"/>
    <xsl:call-template name="link"><xsl:with-param name="key" select="AB_ID"/><xsl:with-param name="text" select="'查看'"/></xsl:call-template>
    <xsl:if test="AB_STATUS = '新建'">
      <xsl:call-template name="link"><xsl:with-param name="page" select="'WebUpdatePage'"/><xsl:with-param name="key" select="AB_ID"/><xsl:with-param name="text" select="'修改'"/></xsl:call-template>
      <a href="WebXmlPage.aspx?Source={$send}&amp;ID={AB_ID}&amp;RetURL={$back}"><xsl:value-of select="$sendText"/></a>
      <xsl:if test="$send2"><a href="WebXmlPage.aspx?Source={$send2}&amp;ID={AB_ID}&amp;RetURL={$back}"><xsl:value-of select="$send2Text"/></a></xsl:if>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
