<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<p id="err"><xsl:value-of select="docs/@mx-error"/></p>
<table id="list">
<xsl:for-each select="docs/doc">
<tr><td><xsl:value-of select="position()"/></td><td class="code"><xsl:value-of select="code"/></td><td class="name"><xsl:value-of select="name"/></td><td><xsl:value-of select="note"/></td></tr>
</xsl:for-each>
</table>
<form method="post" action="Edit.myu">
<input type="text" name="input_doc_position"/><input type="text" name="input_doc_code"/><input type="text" name="input_doc_name"/><input type="text" name="input_doc_note"/>
<input type="submit" name="add" value="追加"/><input type="submit" name="upd" value="更新"/><input type="submit" name="del" value="削除"/>
<input type="checkbox" name="save" value="1"/>保存
</form>
<form method="post" action="Edit.myu">
<input type="text" name="code"/><input type="submit" name="new" value="行追加"/><input type="text" name="pos"/><input type="submit" name="delete" value="行削除"/>
</form>
</body></html>
</xsl:template>
</xsl:stylesheet>
