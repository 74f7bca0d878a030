<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<ul id="files">
<xsl:for-each select="files/file">
<li><a href="History.myu?func=load&amp;load_file={@type},{@code},{.}"><xsl:value-of select="."/></a> <xsl:value-of select="@ronri"/> <a href="History.myu?rrk={.}">件数</a></li>
</xsl:for-each>
</ul>
<table>
<xsl:for-each select="kensaku/map">
<tr><td><xsl:value-of select="@rid"/></td><td><xsl:value-of select="@keyname"/></td><td><xsl:value-of select="@inp"/></td><td class="count"><xsl:value-of select="@count"/></td></tr>
</xsl:for-each>
</table>
<p>論理式 <span id="ronri"><xsl:value-of select="ronri"/></span> 件数 <span id="cnt"><xsl:value-of select="result/@cnt|rrk/@cnt"/></span></p>
<table id="list">
<xsl:for-each select="mains/main|rrklist/main">
<tr><td class="wpn"><xsl:value-of select="wpn"/></td><td><xsl:value-of select="title"/></td></tr>
</xsl:for-each>
</table>
</body></html>
</xsl:template>
</xsl:stylesheet>
