<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<form method="post" action="Map.myu">
<input type="hidden" name="mtab" value="1"/>
<input type="text" name="VItemTitle"/><input type="text" name="VItemValue"/><input type="submit" name="AddV1" value="縦追加"/>
<input type="text" name="HItemTitle"/><input type="text" name="HItemValue"/><input type="submit" name="AddH1" value="横追加"/>
<input type="hidden" name="save" value="1"/>
</form>
<form method="post" action="Map.myu"><input type="hidden" name="mtab" value="1"/><input type="submit" name="calc" value="集計"/></form>
<xsl:for-each select="map/Map">
<h2><xsl:value-of select="Name"/></h2>
<table class="map">
<xsl:for-each select="Rows/Row"><tr><xsl:for-each select="Cols/Col"><td><xsl:value-of select="Item"/></td></xsl:for-each></tr></xsl:for-each>
</table>
</xsl:for-each>
</body></html>
</xsl:template>
</xsl:stylesheet>
