<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<ul id="graphs"><xsl:apply-templates select="graphs/Graph"/></ul>
<form method="post" action="GraphEdit.myu">
<input type="text" name="path"/><input type="text" name="orgname"/><input type="text" name="newname"/>
<input type="submit" name="addgroup" value="グループ"/><input type="submit" name="save" value="保存"/>
</form>
<table id="datas">
<xsl:for-each select="graph/Datas/Data">
<tr><td class="title"><xsl:value-of select="Title"/></td><td><xsl:value-of select="Value"/></td><td><xsl:value-of select="Color"/></td></tr>
</xsl:for-each>
</table>
<form method="post" action="GraphEdit.myu">
<input type="hidden" name="path" value="{path}"/><input type="text" name="name" value="{graph/Name}"/>
<input type="text" name="seldata"/><input type="text" name="datatitle"/><input type="text" name="datavalue"/><input type="text" name="datacolor"/>
<input type="submit" name="adddata" value="追加"/><input type="submit" name="upddata" value="変更"/><input type="submit" name="deldata" value="削除"/>
<input type="submit" name="savegraph" value="確定"/><input type="submit" name="reload" value="再読込"/>
</form>
</body></html>
</xsl:template>
<xsl:template match="Graph">
<li class="{Node}"><xsl:value-of select="Name"/><xsl:if test="Graphs/Graph"><ul><xsl:apply-templates select="Graphs/Graph"/></ul></xsl:if></li>
</xsl:template>
</xsl:stylesheet>
