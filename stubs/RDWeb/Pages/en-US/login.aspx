<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Runtime.Serialization" %>
<%@ Import Namespace="System.Xml" %>
<script runat="server">
    // RD Web Access stand-in: signs in any non-empty DOMAIN\user and password, with the user in
    // the ticket's UserData as RD Web writes it.
    void Page_Load(object sender, EventArgs e) {
        var user = Request.Form["DomainUserName"];
        if (Request.HttpMethod != "POST" || string.IsNullOrEmpty(user) || !user.Contains("\\") || string.IsNullOrEmpty(Request.Form["UserPass"])) {
            return;
        }
        var userData = new StringWriter();
        using (var writer = XmlWriter.Create(userData, new XmlWriterSettings { OmitXmlDeclaration = true })) {
            new DataContractSerializer(typeof(Dictionary<string, string>)).WriteObject(writer, new Dictionary<string, string> { { "DomainUserName", user } });
        }
        var ticket = new FormsAuthenticationTicket(1, user, DateTime.Now, DateTime.Now.AddMinutes(30), false, userData.ToString());
        Response.Cookies.Add(new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(ticket)) { HttpOnly = true, Secure = true, Path = FormsAuthentication.FormsCookiePath });
        if ((Request.Headers["Accept"] ?? "").Contains("application/json")) {
            Response.ContentType = "application/json";
            Response.Write("{\"user\":\"" + HttpUtility.JavaScriptStringEncode(user) + "\"}");
            Response.End();
        }
        Response.Redirect("Default.aspx");
    }
</script>
<!DOCTYPE html>
<html>
<head>
    <title>RD Web Access</title>
    <script type="text/javascript" src="../renderscripts.js"></script>
</head>
<body>
    <h1>Work Resources</h1>
    <form method="post" action="login.aspx">
        <p><label>Domain\user name: <input name="DomainUserName" /></label></p>
        <p><label>Password: <input type="password" name="UserPass" /></label></p>
        <p><input type="submit" value="Sign in" /></p>
    </form>
</body>
</html>
