<%@ Page Language="C#" ContentType="text/xml" %><% if (!Request.IsAuthenticated) { Response.Redirect("login.aspx"); } %><?xml version="1.0" encoding="utf-8"?>
<?xml-stylesheet type="text/xsl" href="../Site.xsl"?>
<!-- RD Web Access stand-in: the resource page, rendered with Site.xsl. -->
<RDWAPage xmlns:appfeed="http://schemas.microsoft.com/ts/2007/05/tswf" user="<%= HttpUtility.HtmlEncode(User.Identity.Name) %>">
  <appfeed:Resource title="Calculator" file="/RDWeb/Pages/rdp/calc.rdp" />
</RDWAPage>
