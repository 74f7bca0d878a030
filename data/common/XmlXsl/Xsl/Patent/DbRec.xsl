<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<form method="post" action="DbRec.myu">
<table id="rec">
<xsl:for-each select="rec/Data">
<tr><td><xsl:value-of select="Key"/></td><td><input type="text" name="{Key}" class="{Key}" value="{Dat}"/></td></tr>
</xsl:for-each>
</table>
<input type="hidden" name="no" value="{no}"/><input type="submit" name="save" value="保存"/><input type="submit" name="reload" value="再読込"/>
</form>
<p id="result"><xsl:value-of select="result"/></p>
</body></html>
</xsl:template>
</xsl:stylesheet>
