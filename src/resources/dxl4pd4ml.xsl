<?xml version="1.0" encoding="UTF-8"?>
<!-- DXL document to HTML, for -xsl notesdefault: the Subject item as the title, then each item's
     name and value; rich text paragraphs as <p>, extracted attachments as links. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:dxl="http://www.lotus.com/dxl" exclude-result-prefixes="dxl">
  <xsl:output method="html" encoding="UTF-8"/>

  <xsl:template match="/">
    <html>
      <head>
        <meta http-equiv="Content-Type" content="text/html; charset=UTF-8"/>
        <xsl:if test="//dxl:item[@name='Subject']">
          <title><xsl:value-of select="normalize-space(//dxl:item[@name='Subject'][1])"/></title>
        </xsl:if>
      </head>
      <body>
        <xsl:apply-templates select="//dxl:item"/>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="dxl:item">
    <div>
      <b><xsl:value-of select="@name"/>: </b>
      <xsl:apply-templates/>
    </div>
  </xsl:template>

  <xsl:template match="dxl:text | dxl:number | dxl:datetime">
    <xsl:value-of select="."/>
    <xsl:text> </xsl:text>
  </xsl:template>

  <xsl:template match="dxl:par">
    <p><xsl:apply-templates/></p>
  </xsl:template>

  <xsl:template match="dxl:tmpfilereference">
    <a href="{normalize-space(.)}"><xsl:value-of select="ancestor::dxl:file/@name"/></a>
  </xsl:template>

  <xsl:template match="dxl:filedata"/>
</xsl:stylesheet>
