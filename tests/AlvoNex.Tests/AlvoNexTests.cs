using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlvoNex.IisModuleLib.Tokens;
using Xunit;

namespace AlvoNex.Tests {
    /// <summary>
    /// The jobs that need the AlvoNex service stand-in: the login frame, push approvals on the
    /// phone page and the client calls.
    /// </summary>
    public class AlvoNexTests {
        const string Service = "https://localhost:9443";
        static readonly HttpClient Phone = new HttpClient { BaseAddress = new Uri(Service) };

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. Host.Start
        /// with its defaults (SSO on, server-side rendering off, no challenge lists) restarts the
        /// connector only when it is running with other settings.
        /// </summary>
        public AlvoNexTests() => Host.Start();

        /// <summary>
        /// Approves or denies the user's pending push request on the phone page, as the user does.
        /// </summary>
        static async Task Decide(string user, string decision) {
            // Polls up to 50 times, 200 ms apart, so the push request has about ten seconds to
            // appear. The connector creates it while handling a request the caller has not awaited
            // yet.
            for (var i = 0; i < 50; i++) {
                // Each pending request is a form that posts to /phone/{id}, followed by the user
                // name and a space. The space keeps one user from matching a longer name that
                // starts with it, and only the first match is decided.
                var match = Regex.Match(await Phone.GetStringAsync("/phone"), "action=\"/phone/(\\w+)\">" + Regex.Escape(user) + " ");
                if (match.Success) {
                    await Phone.PostAsync("/phone/" + match.Groups[1].Value, new FormUrlEncodedContent(new[] { Host.Pair("decision", decision) }));
                    return;
                }
                await Task.Delay(200);
            }
            throw new TimeoutException("No push request for " + user);
        }

        static async Task<(CookieContainer cookies, string login, string requestToken)> Challenge(string user) {
            var cookies = await Host.SignIn(user);
            // For a signed-in user without a session cookie, Default.aspx redirects to the login
            // page. Its Location is a path, so Host.Url is put in front.
            var login = Host.Url + (await HostTests.Get(cookies, Host.Pages + "/en-US/Default.aspx")).Location();
            var page = HostTests.Text(await HostTests.Get(cookies, login));
            // The login page embeds the token as var requestToken = '...'. 20 is the length of
            // that prefix, and the token ends at the next quote.
            return (cookies, login, page.Substring(page.IndexOf("var requestToken = '") + 20).Split('\'')[0]);
        }

        /// <summary>
        /// Posts the response token back to the login page in the AlvoNexResponseToken field, as
        /// the login page does once the frame hands the token over.
        /// </summary>
        static Task<HttpResponseMessage> Complete(CookieContainer cookies, string login, string responseToken) =>
            Host.Client(cookies).PostAsync(login, new FormUrlEncodedContent(new[] { Host.Pair("AlvoNexResponseToken", responseToken) }));

        [Fact]
        public async Task ApprovalInTheFrameCompletesTheLogin() {
            var (cookies, login, requestToken) = await Challenge(@"CORP\alice");
            var frame = await Phone.GetStringAsync("/iframe/u/rdweb-demo?source=AlvoNex&token=" + Uri.EscapeDataString(requestToken));
            // The frame shows the user name from the request token in lower case, so corp\alice
            // appears although CORP\alice signed in.
            Assert.Contains("Sign in as <b>corp\\alice</b> to rdweb-demo?", frame);
            var approved = await Phone.PostAsync("/iframe/u/rdweb-demo", new FormUrlEncodedContent(new[] { Host.Pair("token", requestToken) }));
            // The approval answer is a script that posts the response token to the parent page,
            // and the token is cut out of that script.
            var responseToken = Regex.Match(await approved.Content.ReadAsStringAsync(), "responseToken: '([^']+)'").Groups[1].Value;
            var completed = await Complete(cookies, login, responseToken);
            // A matching response token sends the browser back to Default.aspx, which then passes
            // with the session cookie the connector has set.
            Assert.Equal(Host.Pages + "/en-US/Default.aspx", completed.Location());
            Assert.Equal(HttpStatusCode.OK, (await HostTests.Get(cookies, Host.Pages + "/en-US/Default.aspx")).StatusCode);
        }

        [Fact]
        public async Task MismatchedOrStaleResponseTokensGoToTheRoot() {
            var (cookies, login, requestToken) = await Challenge(@"CORP\alice");
            // Reads the real request token with the shared API key, so its nonce, application and
            // user can be copied into forged response tokens.
            var request = new RequestTokenGenerator(Host.ApiKey).Extract(requestToken, DateTime.UtcNow, TimeSpan.FromMinutes(1));
            var responses = new ResponseTokenGenerator(Host.ApiKey);
            // Each case changes one field: the nonce, the application, the user, or the issue
            // time, set six minutes back. All five attempts, including the unreadable token below,
            // go against the same challenge, and each must end at /RDWeb/Pages.
            foreach (var (nonce, application, user, age) in new[] {
                ("other", request.ApplicationId, request.Username, 0), (request.Nonce, "other-app", request.Username, 0),
                (request.Nonce, request.ApplicationId, @"corp\bob", 0), (request.Nonce, request.ApplicationId, request.Username, 6) }) {
                var token = responses.Generate(new ResponseToken { Nonce = nonce, ApplicationId = application, Username = user }, DateTime.UtcNow.AddMinutes(-age));
                Assert.Equal("/RDWeb/Pages", (await Complete(cookies, login, token)).Location());
            }
            Assert.Equal("/RDWeb/Pages", (await Complete(cookies, login, "garbage")).Location());
            // No failed attempt may leave a session cookie behind.
            Assert.Null(cookies.GetCookies(new Uri(Host.Url))["ALVONEX_SESSION"]);
        }

        [Fact]
        public async Task SessionCookiePassesOnlyForItsUserWhileValid() {
            var page = Host.Pages + "/en-US/Default.aspx";
            // The cookie passes only for the signed-in user it names. Bob carrying alice's cookie
            // is redirected, and so is alice with a cookie issued 31 minutes ago.
            Assert.Equal(HttpStatusCode.OK, (await HostTests.Get((await Host.SignIn(@"CORP\alice")).WithSession(@"corp\alice"), page)).StatusCode);
            Assert.Equal(HttpStatusCode.Found, (await HostTests.Get((await Host.SignIn(@"CORP\bob")).WithSession(@"corp\alice"), page)).StatusCode);
            Assert.Equal(HttpStatusCode.Found, (await HostTests.Get((await Host.SignIn(@"CORP\alice")).WithSession(@"corp\alice", DateTime.UtcNow.AddMinutes(-31)), page)).StatusCode);
            var tampered = await Host.SignIn(@"CORP\alice");
            var token = Convert.FromBase64String(new SessionTokenGenerator(Host.Secret).Generate(new SessionToken(@"corp\alice", true, null), DateTime.UtcNow));
            // Flips the lowest bit of the last byte, so the token no longer verifies.
            token[token.Length - 1] ^= 1;
            tampered.Add(new Uri(Host.Url), new Cookie("ALVONEX_SESSION", Convert.ToBase64String(token)));
            Assert.Equal(HttpStatusCode.Found, (await HostTests.Get(tampered, page)).StatusCode);
        }

        [Fact]
        public async Task FeedLoginWaitsForThePushApproval() {
            var cookies = new CookieContainer();
            // Not awaited: the feed login blocks until the push request made for bob is decided.
            var approved = Host.BasicClient(@"CORP\bob", cookies).GetAsync("/RDWeb/FeedLogin/WebFeedlogin.aspx");
            await Decide(@"corp\bob", "approved");
            Assert.Equal(HttpStatusCode.OK, (await approved).StatusCode);
            Assert.NotNull(cookies.GetCookies(new Uri(Host.Url))["ALVONEX_SESSION"]);
            var denied = Host.BasicClient(@"CORP\carol", new CookieContainer()).GetAsync("/RDWeb/FeedLogin/WebFeedlogin.aspx");
            await Decide(@"corp\carol", "denied");
            Assert.Equal(HttpStatusCode.Forbidden, (await denied).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Host.BasicClient(@"CORP\mallory", new CookieContainer()).GetAsync("/RDWeb/FeedLogin/WebFeedlogin.aspx")).StatusCode);
        }

        static Task<HttpResponseMessage> WebClientLogin(CookieContainer cookies) {
            var request = new HttpRequestMessage(HttpMethod.Post, Host.Pages + "/en-US/login.aspx") {
                Content = new FormUrlEncodedContent(new[] { Host.Pair("DomainUserName", @"CORP\dave"), Host.Pair("UserPass", "password") })
            };
            // Asking for JSON makes the login answer as the web client expects, with the user name
            // as typed.
            request.Headers.Accept.ParseAdd("application/json");
            return Host.Client(cookies).SendAsync(request);
        }

        [Fact]
        public async Task WebClientLoginIsApprovedOnceAndRemembered() {
            var cookies = await Host.SignIn(@"CORP\dave");
            var login = WebClientLogin(cookies);
            await Decide(@"corp\dave", "approved");
            // The expected body is {"user":"CORP\\dave"}: the backslash is escaped in the JSON and
            // again in the C# literal.
            Assert.Equal("{\"user\":\"CORP\\\\dave\"}", await (await login).Content.ReadAsStringAsync());
            var webClient = cookies.GetCookies(new Uri(Host.Url))["ALVONEX_SESSION_WEBCLIENT"];
            Assert.NotNull(webClient);
            // A second sign-in that carries the remembered cookie passes at once, and no push for
            // dave waits on the phone page.
            var again = (await Host.SignIn(@"CORP\dave"));
            again.Add(new Uri(Host.Url), new Cookie(webClient.Name, webClient.Value));
            Assert.Equal(HttpStatusCode.OK, (await WebClientLogin(again)).StatusCode);
            Assert.DoesNotContain(@"corp\dave ", await Phone.GetStringAsync("/phone"));

            var stale = await Host.SignIn(@"CORP\dave");
            // A web client cookie issued 31 minutes ago is no longer honoured. The login asks for
            // a push again and replaces the cookie once the push is approved.
            var expired = new WebClientSessionTokenGenerator(Host.Secret).Generate(new WebClientSessionToken(@"corp\dave", true), DateTime.UtcNow.AddMinutes(-31));
            stale.Add(new Uri(Host.Url), new Cookie(webClient.Name, expired));
            var renewed = WebClientLogin(stale);
            await Decide(@"corp\dave", "approved");
            Assert.Equal(HttpStatusCode.OK, (await renewed).StatusCode);
            Assert.NotEqual(expired, stale.GetCookies(new Uri(Host.Url))[webClient.Name].Value);

            // A log-off loaded inside a frame, marked by Sec-Fetch-Dest, keeps the web client
            // cookie. The later load of the web client page clears it, and a top-level log-off
            // clears it at once.
            var inFrame = new HttpRequestMessage(HttpMethod.Get, Host.Pages + "/en-US/LogOff.aspx");
            inFrame.Headers.Add("Sec-Fetch-Dest", "iframe");
            await Host.Client(again).SendAsync(inFrame);
            Assert.NotNull(again.GetCookies(new Uri(Host.Url))["ALVONEX_SESSION_WEBCLIENT"]);
            await HostTests.Get(again, Host.Url + "/RDWeb/webclient/index.html");
            Assert.Null(again.GetCookies(new Uri(Host.Url))["ALVONEX_SESSION_WEBCLIENT"]);
            await HostTests.Get(cookies, Host.Pages + "/en-US/LogOff.aspx");
            Assert.Null(cookies.GetCookies(new Uri(Host.Url))["ALVONEX_SESSION_WEBCLIENT"]);
        }

        [Fact]
        public async Task ClientCallsAndTheirErrors() {
            var client = new AlvoNexClient("localhost:9443", "demo-api-key", "AlvoNex.Tests/1.0");
            // Dave has a push token, so with neither a bypass code nor a hardware token code the
            // session stays pending.
            var pending = await client.CreateSession("rdweb-demo", @"corp\dave", null, null);
            Assert.Equal(AlvoNexClient.Session.State.Pending, pending.CurrentState);
            Assert.Equal(pending.Id, (await client.GetSession("rdweb-demo", pending.Id)).Id);
            Assert.Equal(AlvoNexClient.Session.State.Approved, (await client.CreateSession("rdweb-demo", @"corp\alice", "11111111", null)).CurrentState);
            Assert.Equal(AlvoNexClient.Session.State.Approved, (await client.CreateSession("rdweb-demo", @"corp\alice", null, "123456")).CurrentState);
            await Assert.ThrowsAsync<AlvoNexClient.InvalidBypassCodeAlvoNexException>(() => client.CreateSession("rdweb-demo", @"corp\alice", "11111111", null));
            await Assert.ThrowsAsync<AlvoNexClient.InvalidOtpAlvoNexException>(() => client.CreateSession("rdweb-demo", @"corp\alice", null, "654321"));
            await Assert.ThrowsAsync<AlvoNexClient.UnknownUserAlvoNexException>(() => client.CreateSession("rdweb-demo", @"corp\mallory", null, null));
            await Assert.ThrowsAsync<AlvoNexClient.NoTokenAlvoNexException>(() => client.CreateSession("rdweb-demo", @"corp\erin", null, null));
            // A wrong key gets 401 api.error.unauthorized, and the error code must appear in the
            // exception message.
            var error = await Assert.ThrowsAsync<AlvoNexClient.AlvoNexException>(() => new AlvoNexClient("localhost:9443", "wrong").CreateSession("rdweb-demo", @"corp\dave", null, null));
            Assert.Contains("api.error.unauthorized", error.Message);
            await Assert.ThrowsAsync<AlvoNexClient.AlvoNexException>(() => client.GetSession("rdweb-demo", "no-such-session"));
        }
    }
}
