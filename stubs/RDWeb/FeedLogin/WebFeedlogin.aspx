<%@ Page Language="C#" ContentType="text/plain" %>
Signed in to the RemoteApp feed as <%= User.Identity.Name %>
