<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="text"/>
<xsl:template match="/top">#Text,<xsl:value-of select="'docs.csv'"/>,
<xsl:for-each select="mains/main"><xsl:value-of select="wpn"/>,<xsl:value-of select="an"/>,<xsl:value-of select="title"/><xsl:text>&#10;</xsl:text></xsl:for-each>
</xsl:template>
</xsl:stylesheet>
