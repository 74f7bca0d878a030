<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<ul id="tree"><xsl:apply-templates select="tree/treelist"/></ul>
<p>件数 <span id="cnt"><xsl:value-of select="items/@mx-bmapcnt"/></span></p>
<table id="list">
<xsl:for-each select="items/main">
<tr><td class="wpn"><xsl:value-of select="wpn"/></td><td><xsl:value-of select="title"/></td></tr>
</xsl:for-each>
</table>
</body></html>
</xsl:template>
<xsl:template match="treelist">
<li><a href="Tree.myu?result={/top/result}&amp;pdb=PatDB&amp;item={pid}-{id}"><xsl:value-of select="title"/></a> (<xsl:value-of select="cnt"/>)
<xsl:if test="treelists"><ul><xsl:apply-templates select="treelists/treelist"/></ul></xsl:if></li>
</xsl:template>
</xsl:stylesheet>
