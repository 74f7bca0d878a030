<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<form method="post" action="Keyword.myu">
<input type="text" name="q"/><select name="lor"><option value="and">and</option><option value="or">or</option></select>
<input type="submit" value="検索"/>
</form>
<form method="post" action="Keyword.myu">
<input type="text" name="pa"/><input type="submit" value="出願人"/>
</form>
<p>件数 <span id="cnt"><xsl:value-of select="count"/></span></p>
<table id="list">
<xsl:for-each select="mains/main|palist/main">
<tr><td class="wpn"><xsl:value-of select="wpn"/></td><td><xsl:value-of select="title"/></td></tr>
</xsl:for-each>
</table>
</body></html>
</xsl:template>
</xsl:stylesheet>
