/*
 * End-to-end tests drive the connector over HTTP through Host and check status codes, Location
 * headers, page bodies, tokens taken out of responses, and the event log. Each of the three test
 * classes calls Host.Start in its constructor, so every test runs against a host set up for that
 * class's configuration. Get and Text are internal static so the other two classes in this file
 * can reuse them. The usual flow is: Host.SignIn returns a cookie jar, and a request for
 * Default.aspx is answered with a 302 to the login page carrying a session token. A jar extended
 * by WithSession gets a 200 instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using AlvoNex.Iis.RDWebAccessModule;
using AlvoNex.IisModuleLib.Tokens;
using AlvoNex.Security;
using Xunit;

namespace AlvoNex.Tests {
    /// <summary>
    /// The jobs of the connector with SSO on and client-side rendering, driven over HTTPS.
    /// </summary>
    public class HostTests {
        /// <summary>
        /// xUnit builds a new instance for each test, so Host.Start runs before every test in this
        /// class.
        /// </summary>
        public HostTests() => Host.Start();

        /// <summary>
        /// Sends the GET through Host.Client bound to the given cookie jar, so cookies set by
        /// responses persist for later calls. When forwardedFor is null, no X-Forwarded-For header
        /// is added and the host sees only the connection address.
        /// </summary>
        internal static async Task<HttpResponseMessage> Get(CookieContainer cookies, string url, string forwardedFor = null) {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (forwardedFor != null) {
                request.Headers.Add("X-Forwarded-For", forwardedFor);
            }
            return await Host.Client(cookies).SendAsync(request);
        }

        /// <summary>
        /// Blocks on Result to read the body synchronously, which keeps the assertions in the async
        /// tests short.
        /// </summary>
        internal static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        [Fact]
        public void ConfigurationComesFromTheRegistry() {
            // ConfigurationFactory.Make reads the settings the host put in place. Each value is
            // pinned here, including a 64-character SSO certificate thumbprint and a login file
            // path under the connector's install folder.
            var conf = ConfigurationFactory.Make();
            Assert.Equal(("localhost:9443", "rdweb-demo", "demo-api-key", 30), (conf.ApiHost, conf.ApplicationId, conf.ApiKey, conf.SessionTimeoutMins));
            Assert.Equal(Host.Secret, conf.SecretKey);
            Assert.True(conf.SsoEnabled);
            Assert.False(conf.ServerSideRendering);
            // SsoSecret is held as bytes, so it is decoded as UTF-8 before the comparison.
            Assert.Equal(("gateway.localhost", "demo-sso-secret"), (conf.SsoHost, Encoding.UTF8.GetString(conf.SsoSecret)));
            Assert.Equal(64, conf.SsoCertificateThumbprint.Length);
            Assert.EndsWith(@"\Cyphercor\AlvoNex RD Web Access Connector\alvonex.html", conf.LoginFile);
        }

        [Fact]
        public async Task SignedInUserIsChallengedWithASignedSessionToken() {
            // The user name is signed in with mixed case. Default.aspx must then answer 302 to the
            // login page instead of serving the page.
            var response = await Get(await Host.SignIn(@"CORP\Alice"), Host.Pages + "/en-US/Default.aspx");
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.StartsWith("/RDWeb/Pages/alvonex?session=", response.Location());
            // The Location header is relative, so it is resolved against Host.Url before its query
            // is parsed. The session value must then verify under Host.Secret within a one-minute
            // age.
            var session = new SessionTokenGenerator(Host.Secret).Extract(HttpUtility.ParseQueryString(new Uri(new Uri(Host.Url), response.Location()).Query)["session"], DateTime.UtcNow, TimeSpan.FromMinutes(1));
            // The token holds the lower-cased user, Authenticated false, and the requested page as
            // RedirectUri.
            Assert.Equal((@"corp\alice", false, Host.Pages + "/en-US/Default.aspx"), (session.Username, session.Authenticated, session.RedirectUri));
            Assert.NotNull(session.Nonce);
        }

        [Fact]
        public async Task LoginPageShowsTheFrameForTheSession() {
            var cookies = await Host.SignIn(@"CORP\alice");
            // The login URL is taken from the challenge redirect and fetched with the same
            // cookies.
            var login = (await Get(cookies, Host.Pages + "/en-US/Default.aspx")).Location();
            var page = Text(await Get(cookies, login));
            Assert.Contains("<title>AlvoNex verification</title>", page);
            Assert.Contains("var iframeUrl = 'https://localhost:9443/iframe/u/rdweb-demo?source=AlvoNex&version=", page);
            Assert.Contains("var applicationId = 'rdweb-demo';", page);
            Assert.Contains("var logoutUrl = '/RDWeb/Pages/en-US/LogOff.aspx';", page);
            // 20 is the length of "var requestToken = '". Splitting the rest on the next quote
            // leaves just the token.
            var requestToken = page.Substring(page.IndexOf("var requestToken = '") + 20).Split('\'')[0];
            // The request token must verify under Host.ApiKey and name the lower-cased user and
            // the configured application id.
            var request = new RequestTokenGenerator(Host.ApiKey).Extract(requestToken, DateTime.UtcNow, TimeSpan.FromMinutes(1));
            Assert.Equal((@"corp\alice", "rdweb-demo"), (request.Username, request.ApplicationId));
            Assert.Contains("Displaying AlvoNex login page for corp\\alice", Host.EventLog());
            // Signing in at Host.Root gives a login redirect relative to the root,
            // /alvonex?session=…, rather than one under /RDWeb/Pages. That is why Host.Root is
            // prefixed before fetching it.
            var atRoot = await Host.SignIn(@"CORP\alice", null, Host.Root);
            login = (await Get(atRoot, Host.Root + "/en-US/Default.aspx")).Location();
            Assert.StartsWith("/alvonex?session=", login);
            Assert.Contains("<title>AlvoNex verification</title>", Text(await Get(atRoot, Host.Root + login)));
        }

        [Fact]
        public async Task LoginPageRedirectsToTheRootWithoutAValidSessionOrWhenAuthenticated() {
            var cookies = await Host.SignIn(@"CORP\alice");
            var login = (await Get(cookies, Host.Pages + "/en-US/Default.aspx")).Location();
            // This token is correctly signed but already marked Authenticated. The login page must
            // still refuse it.
            var authenticated = new SessionTokenGenerator(Host.Secret).Generate(new SessionToken(@"corp\alice", true, login) { Nonce = "n" }, DateTime.UtcNow);
            // Four refused cases: no session query, an undecodable value, a real token altered by
            // inserting a character before each escaped '=', and the authenticated token. Each
            // must redirect to /RDWeb/Pages.
            foreach (var url in new[] { "/RDWeb/Pages/alvonex", "/RDWeb/Pages/alvonex?session=garbage", login.Replace("%3D", "A%3D"), "/RDWeb/Pages/alvonex?session=" + Uri.EscapeDataString(authenticated) }) {
                Assert.Equal("/RDWeb/Pages", (await Get(cookies, url)).Location());
            }
            // A valid, unauthenticated token is also refused when the jar already holds a session
            // for the user from WithSession.
            Assert.Equal("/RDWeb/Pages", (await Get(cookies.WithSession(@"corp\alice"), login)).Location());
        }

        [Fact]
        public async Task LogOffAndFormLoginExpireTheSession() {
            // With a session for the user, Default.aspx answers 200 rather than the 302 challenge.
            var cookies = (await Host.SignIn(@"CORP\alice")).WithSession(@"corp\alice");
            Assert.Equal(HttpStatusCode.OK, (await Get(cookies, Host.Pages + "/en-US/Default.aspx")).StatusCode);
            // Visiting LogOff.aspx must empty ALVONEX_SESSION. The ?? fallback lets a removed
            // cookie count as empty too.
            await Get(cookies, Host.Pages + "/en-US/LogOff.aspx");
            Assert.Empty(cookies.GetCookies(new Uri(Host.Url))["ALVONEX_SESSION"]?.Value ?? "");
            // Signing in again through the form with a jar that already has a session must also
            // leave the cookie empty.
            var relogin = await Host.SignIn(@"CORP\alice", new CookieContainer().WithSession(@"corp\alice"));
            Assert.Empty(relogin.GetCookies(new Uri(Host.Url))["ALVONEX_SESSION"]?.Value ?? "");
        }

        [Fact]
        public async Task IpAddressBypass() {
            var cookies = await Host.SignIn(@"CORP\alice");
            using (Host.AdministratorFile("ipaddresses.txt", "10.0.0.0/8\nnot a network\n127.0.0.0/8\n")) {
                Assert.Equal(HttpStatusCode.OK, (await Get(cookies, Host.Pages + "/en-US/Default.aspx")).StatusCode);
            }
            // Without the loopback range listed, the same request is challenged again.
            using (Host.AdministratorFile("ipaddresses.txt", "10.0.0.0/8\n")) {
                Assert.Equal(HttpStatusCode.Found, (await Get(cookies, Host.Pages + "/en-US/Default.aspx")).StatusCode);
                // Once the forwarded header name is configured, the address is taken from
                // X-Forwarded-For. The request passes when the listed network is the last entry
                // and is challenged when that entry comes first, so only the last entry is
                // matched. With no header at all, the request is challenged.
                using (Host.AdministratorFile("forwarded-ipaddress-header-name.txt", "HTTP_X_FORWARDED_FOR")) {
                    Assert.Equal(HttpStatusCode.OK, (await Get(cookies, Host.Pages + "/en-US/Default.aspx", "192.0.2.1, 10.1.2.3")).StatusCode);
                    Assert.Equal(HttpStatusCode.Found, (await Get(cookies, Host.Pages + "/en-US/Default.aspx", "10.1.2.3, 192.0.2.1")).StatusCode);
                    Assert.Equal(HttpStatusCode.Found, (await Get(cookies, Host.Pages + "/en-US/Default.aspx")).StatusCode);
                }
            }
        }

        [Fact]
        public async Task FeedIsAlwaysAllowed() {
            // The feed is fetched through Host.BasicClient with an empty jar and no session, yet
            // it answers 200 with a resource collection.
            var response = await Host.BasicClient(@"CORP\alice", new CookieContainer()).GetAsync("/RDWeb/Feed/webfeed.aspx");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<ResourceCollection>", Text(response));
        }

        [Fact]
        public async Task BrowserRenderedPagesGetTheSsoHooks() {
            var cookies = (await Host.SignIn(@"CORP\alice")).WithSession(@"corp\alice");
            // login.aspx, fetched with an empty jar, already carries the inline launch script.
            var login = Text(await Get(new CookieContainer(), Host.Pages + "/en-US/login.aspx"));
            Assert.Contains("<script id=\"alvonex-sso-launch\" type=\"text/javascript\">function goAlvoNexRDP(", login);
            // With client-side rendering, the XML Default.aspx keeps its stylesheet instruction,
            // but the instruction is pointed at Site.xsl?variant=alvonex.
            Assert.Contains("<?xml-stylesheet type=\"text/xsl\" href=\"../Site.xsl?variant=alvonex\"?>", Text(await Get(cookies, Host.Pages + "/en-US/Default.aspx")));
            // That variant of Site.xsl holds the launch script, and its resource links call
            // goAlvoNexRDP on mouse-up.
            var xsl = Text(await Get(cookies, Host.Pages + "/Site.xsl?variant=alvonex"));
            Assert.Contains("<script id=\"alvonex-sso-launch\" type=\"text/javascript\">function goAlvoNexRDP(", xsl);
            Assert.Contains("onmouseup=\"goAlvoNexRDP(this, '{@file}')\"", xsl);
        }

        [Fact]
        public async Task RdpFileCarriesASignedGatewayTokenForTheUser() {
            var cookies = (await Host.SignIn(@"CORP\alice")).WithSession(@"corp\alice");
            // The alvonex variant of the .rdp file names the configured gateway host, sets
            // gatewaycredentialssource to 5, and embeds a gateway access token.
            var rdp = Text(await Get(cookies, Host.Pages + "/rdp/calc.rdp?variant=alvonex"));
            Assert.Contains("\r\ngatewayhostname:s:gateway.localhost\r\n", rdp);
            Assert.Contains("gatewaycredentialssource:i:5\r\n", rdp);
            // The placeholder signature seen in the plain file must be gone. In its place a base64
            // signature of at least 300 characters ends the file, and signscope covers
            // gatewayaccesstoken.
            Assert.DoesNotContain("signature:s:AAAA", rdp);
            Assert.Matches("\r\nsignscope:s:[^\r]*gatewayaccesstoken[^\r]*\r\nsignature:s:[A-Za-z0-9+/=]{300,}\r\n$", rdp);
            // 34 is the length of "gatewayaccesstoken:s::alvonex-sso:". The token runs from there
            // up to the next colon.
            var token = rdp.Substring(rdp.IndexOf("gatewayaccesstoken:s::alvonex-sso:") + 34).Split(':')[0];
            // The token is verified with identifier 255, the SSO secret from the configuration, a
            // one-minute lifetime, and 4096 as the last argument. The embedded user is the
            // lower-cased name.
            Assert.True(new SsoTokenGenerator(255, Encoding.UTF8.GetBytes("demo-sso-secret"), TimeSpan.FromMinutes(1), 4096).VerifyBase64(token, out string user));
            Assert.Equal(@"corp\alice", user);
            // Without ?variant=alvonex the file is served with its placeholder signature.
            var plain = Text(await Get(cookies, Host.Pages + "/rdp/calc.rdp"));
            Assert.Contains("signature:s:AAAA", plain);
        }
    }
}

namespace AlvoNex.Tests {
    /// <summary>
    /// Runs against a host started with a users.txt and a groups.txt list. The constructor first
    /// makes sure a local group and a member account exist, using bash with groupadd, id and
    /// useradd.
    /// </summary>
    public class ChallengeListTests {
        public ChallengeListTests() {
            // groupadd -f succeeds when the group already exists, and useradd runs only if id
            // finds no such account, so repeated runs do not fail. -M skips creating a home
            // directory.
            using (var process = Process.Start("bash", "-c 'groupadd -f alvonex-challenged; id alvonexcarol >/dev/null 2>&1 || useradd -M -G alvonex-challenged alvonexcarol'")) {
                process.WaitForExit();
            }
            // users.txt lists one user, and groups.txt lists a group that does not exist ahead of
            // the real one.
            Host.Start("on", "off", "users.txt", "CORP\\Alice\n", "groups.txt", "no-such-group\nalvonex-challenged\n");
        }

        [Fact]
        public async Task OnlyListedUsersAndGroupMembersAreChallenged() {
            // The listed user is challenged even though the list differs in case, so matching
            // ignores case. An unlisted user outside the group gets 200. A member of the listed
            // group is challenged, so the missing group does not stop the check.
            foreach (var (user, status) in new[] { (@"CORP\alice", HttpStatusCode.Found), (@"CORP\nobody", HttpStatusCode.OK), (@"CORP\alvonexcarol", HttpStatusCode.Found) }) {
                Assert.Equal(status, (await HostTests.Get(await Host.SignIn(user), Host.Pages + "/en-US/Default.aspx")).StatusCode);
            }
        }
    }

    public class ServerSideRenderingTests {
        /// <summary>
        /// The host is started with both settings "on", so pages come back from the server already
        /// rendered.
        /// </summary>
        public ServerSideRenderingTests() => Host.Start("on", "on");

        [Fact]
        public async Task PagesAreRenderedOnTheServerWithTheSsoHooks() {
            var response = await HostTests.Get((await Host.SignIn(@"CORP\alice")).WithSession(@"corp\alice"), Host.Pages + "/en-US/Default.aspx");
            var html = HostTests.Text(response);
            // The page is served as text/html with the heading from the strings file and the
            // launch script. Resource links point at the full .rdp path.
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            Assert.Contains("<h1>Work Resources</h1>", html);
            Assert.Contains("<script id=\"alvonex-sso-launch\" type=\"text/javascript\">function goAlvoNexRDP(", html);
            Assert.Contains("onmouseup=\"goAlvoNexRDP(this, '/RDWeb/Pages/rdp/calc.rdp')\"", html);
        }

        [Fact]
        public async Task PageThatFailsToRenderIsSentUnrenderedWithAWarning() {
            // The host's own Site.xsl is edited for this test.
            var stylesheet = Path.Combine(Host.Repo, ".host", "www", "RDWeb", "Pages", "Site.xsl");
            var original = File.ReadAllText(stylesheet);
            var warning = string.Format(RdWebPageResponder.RenderFailedWarning, "InvalidDataException");
            // Splitting the log on the warning gives one more piece than there are occurrences.
            // For example, 2 earlier warnings give 3 pieces, so one new warning must make the
            // later count exactly before + 1.
            var before = Host.EventLog().Split(new[] { warning }, StringSplitOptions.None).Length;
            // With goRDP renamed the stylesheet has no launch handler to hook, so rendering fails
            // with InvalidDataException.
            File.WriteAllText(stylesheet, original.Replace("goRDP", "launch"));
            try {
                var page = HostTests.Text(await HostTests.Get((await Host.SignIn(@"CORP\alice")).WithSession(@"corp\alice"), Host.Pages + "/en-US/Default.aspx"));
                // Despite the failure, the page still arrives as XML whose stylesheet reference
                // points at the alvonex variant.
                Assert.Contains("<?xml-stylesheet type=\"text/xsl\" href=\"../Site.xsl?variant=alvonex\"?>", page);
                Assert.Equal(before + 1, Host.EventLog().Split(new[] { warning }, StringSplitOptions.None).Length);
            } finally {
                // The original stylesheet is restored even when an assertion fails, so other tests
                // see it unchanged.
                File.WriteAllText(stylesheet, original);
            }
        }
    }
}
