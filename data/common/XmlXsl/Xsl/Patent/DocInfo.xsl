<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<table id="info">
<tr><td>文献番号</td><td class="wpn"><xsl:value-of select="info/wpn"/></td></tr>
<tr><td>発明の名称</td><td id="title"><xsl:value-of select="info/title"/></td></tr>
<tr><td>出願人</td><td id="pa"><xsl:value-of select="info/pas/pa/name"/></td></tr>
</table>
</body></html>
</xsl:template>
</xsl:stylesheet>
