<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<p>件数 <span id="cnt"><xsl:value-of select="mains/@mx-bmapcnt"/></span></p>
<table id="list">
<xsl:for-each select="mains/main">
<tr><td class="wpn"><xsl:value-of select="wpn"/></td><td><xsl:value-of select="title"/></td></tr>
</xsl:for-each>
</table>
<a href="Tree.myu?result={result}&amp;pdb=PatDB">ツリー</a>
</body></html>
</xsl:template>
</xsl:stylesheet>
