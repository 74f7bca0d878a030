<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<form method="post" action="Code.myu">
<input type="hidden" name="ks" value="{ks}"/><input type="hidden" name="file" value="{file}"/>
<table id="jcode">
<xsl:for-each select="codes/c">
<xsl:variable name="c" select="Code"/>
<tr><td><xsl:value-of select="Name"/></td><td><input type="text" name="{Code}" class="{Code}" value="{/top/jcode/Data[Key=$c]/Dat}"/><input type="hidden" name="Save_{Code}" value="1"/></td></tr>
</xsl:for-each>
</table>
<input type="submit" name="save" value="保存"/>
</form>
<form method="post" action="Code.myu">
<select name="key"><xsl:for-each select="keylist/Group/KeyLists/KeyList"><option value="{Key}"><xsl:value-of select="Name"/></option></xsl:for-each></select>
<input type="text" name="val"/><input type="submit" name="codes" value="コード一覧"/>
</form>
<ul id="keydata"><xsl:for-each select="keydata/Data"><li class="data"><xsl:value-of select="."/></li></xsl:for-each></ul>
<ul id="keycodes"><xsl:for-each select="keycodes/code"><li class="code"><xsl:value-of select="."/></li></xsl:for-each></ul>
<form method="post" action="Code.myu"><input type="hidden" name="func" value="ipc"/><input type="text" name="lvl"/><input type="submit" value="分類"/></form>
<ul id="ipc"><xsl:for-each select="ipc/ipc"><li><span class="ipc"><xsl:value-of select="key"/></span><xsl:text> </xsl:text><xsl:value-of select="title"/></li></xsl:for-each></ul>
</body></html>
</xsl:template>
</xsl:stylesheet>
