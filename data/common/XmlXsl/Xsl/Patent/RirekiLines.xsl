<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="xml" omit-xml-declaration="yes"/>
<xsl:template match="/kensaku">
<xsl:for-each select="map[@nao='0']"><line><key><xsl:value-of select="@key"/></key><keyname><xsl:value-of select="@keyname"/></keyname><keytable><xsl:value-of select="@keytable"/></keytable><inp><xsl:value-of select="@inp"/></inp><nao>0</nao></line></xsl:for-each>
</xsl:template>
</xsl:stylesheet>
