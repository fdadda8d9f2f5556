// Stand-in for IIS's Windows authentication on /RDWeb/FeedLogin: any non-empty user name and
// password sent with Basic authentication sign in as that user. Not part of the connector.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace AlvoNex.Host {
    public class BasicAuthentication : IHttpModule {
        public void Init(HttpApplication application) {
            application.AuthenticateRequest += delegate {
                var header = application.Request.Headers["Authorization"];
                if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) {
                    var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
                    if (credentials.Length == 2 && credentials[0].Length > 0 && credentials[1].Length > 0) {
                        application.Context.User = new GenericPrincipal(new GenericIdentity(credentials[0], "Basic"), new string[0]);
                        return;
                    }
                }
                application.Response.StatusCode = 401;
                application.Response.AddHeader("WWW-Authenticate", "Basic realm=\"RD Web Access\"");
                application.CompleteRequest();
            };
        }

        public void Dispose() {}
    }
}
