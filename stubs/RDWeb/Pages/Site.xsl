<?xml version="1.0" encoding="utf-8"?>
<!-- RD Web Access stand-in: renders RDWAPage documents, in the browser or on the server. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:appfeed="http://schemas.microsoft.com/ts/2007/05/tswf">
  <xsl:output method="html" encoding="utf-8" />
  <xsl:variable name="strings" select="document('en-US/RDWAStrings.xml')/strings" />
  <xsl:template match="/RDWAPage">
    <html>
      <head>
        <title><xsl:value-of select="$strings/string[@id='PageTitle']" /></title>
        <script type="text/javascript" src="/RDWeb/Pages/renderscripts.js"></script>
      </head>
      <body>
        <h1><xsl:value-of select="$strings/string[@id='Heading']" /></h1>
        <p><xsl:value-of select="@user" /></p>
        <xsl:apply-templates select="appfeed:Resource" />
        <p><a href="/RDWeb/Pages/en-US/LogOff.aspx"><xsl:value-of select="$strings/string[@id='SignOut']" /></a></p>
      </body>
    </html>
  </xsl:template>
  <xsl:template match="appfeed:Resource">
    <p><a href="#" onmouseup="goRDP(this, '{@file}')"><xsl:value-of select="@title" /></a></p>
  </xsl:template>
</xsl:stylesheet>
