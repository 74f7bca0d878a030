<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<form method="post" action="SaveDoc.myu">
<input type="hidden" name="result" value="{result}"/>
<input type="text" name="fname"/><input type="submit" name="save" value="保存"/>
</form>
<table id="list">
<xsl:for-each select="saved/main">
<tr><td class="wpn"><xsl:value-of select="wpn"/></td><td><xsl:value-of select="title"/></td></tr>
</xsl:for-each>
</table>
</body></html>
</xsl:template>
</xsl:stylesheet>
