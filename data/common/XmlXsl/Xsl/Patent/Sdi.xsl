<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<ul id="dbs"><xsl:for-each select="dbs/DB"><li><input type="{Check/@type}" name="{Check/@name}" value="{Name}"/><span class="db"><xsl:value-of select="Title"/></span> <span class="cnt"><xsl:value-of select="Cnt"/></span></li></xsl:for-each></ul>
<ul id="sdis"><xsl:for-each select="sdis/SdiList"><li><a class="sdi" href="Sdi.myu?show=1&amp;sdi={File}"><xsl:value-of select="Title"/></a> <xsl:value-of select="Count"/></li></xsl:for-each></ul>
<table id="list"><xsl:for-each select="sdi/Dvds/Dvd/Files/File"><tr><td class="wpn"><xsl:value-of select="WPn"/></td><td><xsl:value-of select="Title"/></td></tr></xsl:for-each></table>
</body></html>
</xsl:template>
</xsl:stylesheet>
