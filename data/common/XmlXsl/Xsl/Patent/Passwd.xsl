<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<p><xsl:value-of select="user/name"/></p>
<form method="post" action="Passwd.myu">
<input type="password" name="oldpw"/>
<input type="password" name="newpw"/>
<input type="submit" name="change" value="変更"/>
</form>
<p id="result"><xsl:choose>
<xsl:when test="result='0'">変更しました</xsl:when>
<xsl:when test="result='-1'">パスワードが違います</xsl:when>
</xsl:choose></p>
</body></html>
</xsl:template>
</xsl:stylesheet>
