<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<table id="ranks">
<xsl:for-each select="ranks/*">
<tr><td class="name"><xsl:value-of select="name"/></td><td class="rank"><xsl:value-of select="@mx-rank"/></td></tr>
</xsl:for-each>
</table>
</body></html>
</xsl:template>
</xsl:stylesheet>
