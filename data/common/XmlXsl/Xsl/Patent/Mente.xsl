<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<form method="post" action="Mente.myu">
<input type="text" name="id"/><input type="text" name="node_code"/><input type="text" name="node_name"/><input type="text" name="node_note"/>
<input type="submit" name="add" value="追加"/><input type="submit" name="upd" value="更新"/><input type="submit" name="del" value="削除"/>
</form>
<form method="post" action="Mente.myu">
<input type="text" name="q"/><input type="text" name="name"/><input type="submit" name="check" value="確認"/>
</form>
<p id="check"><xsl:choose><xsl:when test="check/LoginErr">NG</xsl:when><xsl:otherwise>OK</xsl:otherwise></xsl:choose></p>
<table id="list">
<xsl:for-each select="docs/doc">
<tr><td class="id"><xsl:value-of select="@id"/></td><td class="code"><xsl:value-of select="code"/></td><td class="name"><xsl:value-of select="name"/></td><td><xsl:value-of select="note"/></td></tr>
</xsl:for-each>
</table>
<xsl:if test="doc/@id!=''">
<form method="post" action="Mente.myu"><input type="hidden" name="q" value="{doc/code}"/>
<input type="text" name="doc_name" value="{doc/name}"/><input type="text" name="doc_note" value="{doc/note}"/><input type="submit" name="save" value="保存"/></form>
</xsl:if>
</body></html>
</xsl:template>
</xsl:stylesheet>
