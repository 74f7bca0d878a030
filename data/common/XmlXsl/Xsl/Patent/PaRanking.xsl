<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="text"/>
<xsl:template match="/top">
<xsl:text>#Ranking,&#13;&#10;</xsl:text>
<xsl:for-each select="mains/main/pas/pa"><xsl:value-of select="name"/><xsl:text>&#13;&#10;</xsl:text></xsl:for-each>
</xsl:template>
</xsl:stylesheet>
