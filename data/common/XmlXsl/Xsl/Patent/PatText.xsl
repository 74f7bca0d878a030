<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html"/>
<xsl:template match="/top">
<html><body>
<pre id="text"><xsl:value-of select="text"/></pre>
</body></html>
</xsl:template>
</xsl:stylesheet>
