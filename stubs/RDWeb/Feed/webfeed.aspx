<%@ Page Language="C#" ContentType="text/xml" %><?xml version="1.0" encoding="utf-8"?>
<!-- RD Web Access stand-in: the RemoteApp and desktop feed. -->
<ResourceCollection><Resource Title="Calculator" /></ResourceCollection>
