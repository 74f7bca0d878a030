<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<p>状態 <span id="st"><xsl:value-of select="st"/></span> 承認 <span id="act1"><xsl:value-of select="act1"/></span> <span id="act2"><xsl:value-of select="act2"/></span></p>
<table id="list">
<xsl:for-each select="list/DocList">
<tr><td class="dockey"><xsl:value-of select="dockey"/></td><td><xsl:value-of select="title"/></td><td class="stat"><xsl:value-of select="stat"/></td><td><xsl:value-of select="from"/></td>
<td><xsl:if test="/top/act1!='' and /top/st='1'"><form method="post" action="Flow.myu"><input type="hidden" name="st" value="1"/><input type="hidden" name="id" value="{@id}"/>
<input type="submit" name="approve" value="承認"/><input type="submit" name="reject" value="差戻"/></form></xsl:if></td></tr>
</xsl:for-each>
</table>
<p>次の文献 <span id="next"><xsl:value-of select="next/DocList/dockey"/></span></p>
</body></html>
</xsl:template>
</xsl:stylesheet>
