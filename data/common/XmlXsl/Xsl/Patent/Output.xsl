<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="text"/>
<xsl:template match="/top">
<xsl:variable name="doc" select="concat(ks,';',file,';',dir)"/>
<xsl:choose>
<xsl:when test="cmd='PdfLayout'"><xsl:value-of select="concat('#PdfLayout,',dvd,',',ks,',',file,',',no)"/></xsl:when>
<xsl:when test="cmd='PdfSLayout'"><xsl:value-of select="concat('#PdfSLayout,',dvd,',',ks,',',file,',PatAdm\３件抄録')"/></xsl:when>
<xsl:when test="cmd='PdfLayouts'"><xsl:value-of select="concat('#PdfLayouts,',docs)"/></xsl:when>
<xsl:when test="cmd='Image'"><xsl:value-of select="concat('#Image,',dvd,',',ks,',',file,',',no)"/></xsl:when>
<xsl:when test="cmd='Layout'"><xsl:value-of select="concat('#Layout,',$doc,',,',zid,',',no)"/></xsl:when>
<xsl:when test="cmd='ShowImage'"><xsl:value-of select="concat('#ShowImage,',$doc,',,',no,',',zid)"/></xsl:when>
<xsl:when test="cmd='MakeLayout'"><xsl:value-of select="concat('#MakeLayout,/top/lay,',$doc,',PatDB')"/></xsl:when>
<xsl:when test="cmd='MakeLayouts'"><xsl:value-of select="concat('#MakeLayouts,/top/lay,PatDB,',docs)"/></xsl:when>
</xsl:choose>
</xsl:template>
</xsl:stylesheet>
