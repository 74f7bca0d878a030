<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<p id="ym"><xsl:value-of select="cal/date/year"/>/<xsl:value-of select="cal/date/month"/></p>
<table id="cal">
<tr><th>日</th><th>月</th><th>火</th><th>水</th><th>木</th><th>金</th><th>土</th></tr>
<xsl:for-each select="cal/month/week">
<tr><xsl:for-each select="day"><td class="dt{@dt}" title="{@title}"><xsl:value-of select="."/></td></xsl:for-each></tr>
</xsl:for-each>
</table>
</body></html>
</xsl:template>
</xsl:stylesheet>
