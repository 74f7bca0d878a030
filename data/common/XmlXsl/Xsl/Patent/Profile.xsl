<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<form method="post" action="Profile.myu">
一覧件数 <input type="text" name="cnt" value="{cnt}" id="cnt"/>
検索キー <input type="text" name="keys" id="keys"/>
<input type="submit" name="save" value="保存"/>
</form>
<ul id="keylist"><xsl:for-each select="keys/Dat"><li class="key"><xsl:value-of select="."/></li></xsl:for-each></ul>
</body></html>
</xsl:template>
</xsl:stylesheet>
