<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<form method="post" action="Siki.myu">
<table>
<xsl:for-each select="siki/Sikis/Siki">
<tr><td><xsl:value-of select="No"/></td><td>
<xsl:for-each select="Ronris/Ronri"><xsl:value-of select="Key"/>=<xsl:value-of select="Value"/> (<xsl:value-of select="Bmps/@mx-bmpcount"/>) </xsl:for-each>
</td></tr>
</xsl:for-each>
</table>
<select name="key"><xsl:for-each select="form/KeyInfo/Groups/Group/KeyLists/KeyList"><option value="{Key}"><xsl:value-of select="Name"/></option></xsl:for-each></select>
<select name="nao"><option value="0">新規</option><option value="1">and</option><option value="2">or</option></select>
<input type="text" name="val"/><input type="submit" name="add" value="追加"/><br/>
<input type="text" name="ronri" value="{siki/SikiInfo/Ronri}"/><input type="submit" name="calc" value="論理演算"/><br/>
<input type="text" name="title" value="{siki/SikiInfo/Name}"/>
<input type="submit" name="write" value="保存"/><input type="submit" name="upd" value="更新"/><input type="submit" name="read" value="読込"/><input type="submit" name="del" value="削除"/>
</form>
<p>件数 <span id="cnt"><xsl:value-of select="count"/></span></p>
<table id="list">
<xsl:for-each select="list/List">
<tr><td class="pn"><xsl:value-of select="pn"/></td><td><xsl:value-of select="title"/></td></tr>
</xsl:for-each>
</table>
<ul id="files"><xsl:for-each select="files/Path/Files/File"><li><xsl:value-of select="Title"/></li></xsl:for-each></ul>
</body></html>
</xsl:template>
</xsl:stylesheet>
