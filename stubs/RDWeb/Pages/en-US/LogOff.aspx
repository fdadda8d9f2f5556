<%@ Page Language="C#" %>
<% FormsAuthentication.SignOut(); %>
<!DOCTYPE html>
<html>
<head>
    <title>RD Web Access</title>
    <script type="text/javascript" src="../renderscripts.js"></script>
</head>
<body>
    <p>You have signed out. <a href="login.aspx">Sign in again</a></p>
</body>
</html>
