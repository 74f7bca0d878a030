<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<form method="post" action="Search.myu">
<table>
<xsl:for-each select="kensaku/map">
<tr><td><xsl:value-of select="@rid"/></td><td><xsl:value-of select="@keyname"/></td><td><xsl:value-of select="@inp"/></td><td class="count"><xsl:value-of select="@count"/></td>
<td><input type="hidden" name="h_rid" value="{@rid}"/><input type="hidden" name="h_key" value="{@key}"/><input type="hidden" name="h_keyname" value="{@keyname}"/><input type="hidden" name="h_keytable" value="{@keytable}"/><input type="hidden" name="h_inp" value="{@inp}"/><input type="hidden" name="h_nao" value="{@nao}"/></td></tr>
</xsl:for-each>
</table>
<select name="key"><option value="IC">IC</option><option value="PA">PA</option><option value="PN">PN</option><option value="AN">AN</option></select>
<input type="text" name="val"/><input type="hidden" name="keytable" value="keys"/>
<input type="submit" name="search" value="検索"/><br/>
<input type="text" name="ronri" value="{ronri}"/><input type="submit" name="recalc" value="論理演算"/><br/>
<input type="text" name="fname"/><input type="submit" name="save" value="履歴保存"/>
</form>
<p>件数 <span id="cnt"><xsl:value-of select="result/@cnt"/></span> <a id="listlink" href="List.myu?result={result}">一覧</a></p>
<table id="list">
<xsl:for-each select="mains/main">
<tr><td class="wpn"><xsl:value-of select="wpn"/></td><td><xsl:value-of select="title"/></td></tr>
</xsl:for-each>
</table>
</body></html>
</xsl:template>
</xsl:stylesheet>
