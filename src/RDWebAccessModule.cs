/*
 * Adds AlvoNex approval to an RD Web Access site and rewrites some of its responses. The current
 * user comes from the request identity or from the TSWAAuthHttpOnlyCookie forms ticket. For feed
 * logins and HTML5 client login posts, IsAuthorized creates an AlvoNex session and polls it until
 * it is approved, denied or times out, then stores session tokens. The constructor detects the RD
 * version and registers response transformers according to SsoEnabled and ServerSideRendering;
 * these inject SSO hooks into pages and Site.xsl, and rewrite and sign .rdp files through
 * rdpsign.exe. The web client cookie is set on approval, checked on later HTML5 logins, and
 * expired by the index and log off transformers.
 */
namespace AlvoNex
{
    using AlvoNex;
    using AlvoNex.Iis;
    using AlvoNex.Iis.RDWebAccessModule;
    using AlvoNex.IisModuleLib.Tokens;
    using AlvoNex.Security;
    using AlvoNex.Util.Security;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.Serialization;
    using System.Security.Principal;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Security;
    using System.Xml;
    using Session = AlvoNex.AlvoNexClient.Session;
    using Configuration = AlvoNex.Iis.RDWebAccessModule.Configuration;

    /// <summary>
    /// Implementation of the <see cref="AlvoNexIisModule">AlvoNex IIS module</see> that
    /// integrates with Microsoft's RD Web Access.
    /// </summary>
    public class RDWebAccessModule : AlvoNexIisModule<Configuration>
    {
        /// <summary>
        /// Holds a signed WebClientSessionToken. IsAuthorized sets and checks this cookie, and
        /// TransformWebClientIndex and TransformWebClientLogOff expire it by setting an expiry one
        /// day in the past.
        /// </summary>
        private const string WebClientSessionCookieName = "ALVONEX_SESSION_WEBCLIENT";

        /// <summary>
        /// Detected once from the OS version. It selects how GetCurrentUser parses the forms
        /// ticket's UserData and which hash switch rdpsign.exe receives in TransformRdpFile.
        /// </summary>
        private enum RDVersion
        {
            /// <summary>
            /// Kept when no version check matches. Both switches on rdVersion treat it like the
            /// 2016/2019 branch.
            /// </summary>
            UNKNOWN,
            WINDOWS_SERVER_2012_R2,
            WINDOWS_SERVER_2016,
            WINDOWS_SERVER_2019
        }

        /// <summary>
        /// Static, so every module instance shares one renderer built from the injection resource.
        /// </summary>
        private static readonly RdWebPageRenderer pageRenderer = new RdWebPageRenderer(Properties.Resources.Injection);
        /// <summary>
        /// Rendering warnings are logged only when TryAcquire succeeds on this one-minute throttle,
        /// so a page that fails on every request does not flood the event log.
        /// </summary>
        private static readonly WarningThrottle renderingWarnings = new WarningThrottle(TimeSpan.FromMinutes(1));

        /// <summary>
        /// Not assigned for unmatched versions, so it keeps the enum default UNKNOWN.
        /// </summary>
        private RDVersion rdVersion;

        /// <summary>
        /// Iterations for stretching the AlvoNex SSO secret into the key material for encrypted RD
        /// Web SSO passwords.
        /// </summary>
        private const int SsoPbkdf2Iterations = 4096;

        /// <summary>
        /// Assigned only when SsoEnabled. TransformRdpFile, its only user, is registered under the
        /// same condition.
        /// </summary>
        private readonly SsoTokenGenerator ssoTokenGenerator;
        /// <summary>
        /// Created for every configuration, because IsAuthorized calls it whether or not SSO is
        /// enabled.
        /// </summary>
        private AlvoNexClient alvoNexClient;
        /// <summary>
        /// Keyed with Conf.SecretKey. The same instance signs the cookie on approval and verifies
        /// it on later HTML5 logins.
        /// </summary>
        private WebClientSessionTokenGenerator webClientSessionTokenGenerator;

        public RDWebAccessModule() : base(ConfigurationFactory.Make())
        {
            // Conf is already populated here, because the base constructor receives
            // ConfigurationFactory.Make() before this body runs.
            webClientSessionTokenGenerator = new WebClientSessionTokenGenerator(Conf.SecretKey);

            // Major 10 covers two RD versions, which are separated by build number. Major 6 with
            // minor 3 is the 2012 R2 case.
            Version windowsVersion = Environment.OSVersion.Version;
            // See https://msdn.microsoft.com/en-us/library/windows/desktop/ms724833(v=vs.85).aspx.
            if (windowsVersion.Major == 10)
            {
                // Example: build 17623 gives WINDOWS_SERVER_2019, while build 17622 gives
                // WINDOWS_SERVER_2016.
                if (windowsVersion.Build >= 17623)
                {
                    rdVersion = RDVersion.WINDOWS_SERVER_2019;
                }
                else
                {
                    rdVersion = RDVersion.WINDOWS_SERVER_2016;
                }
            }
            else if (windowsVersion.Major == 6 && windowsVersion.Minor == 3)
            {
                rdVersion = RDVersion.WINDOWS_SERVER_2012_R2;
            }

            // Conf.UserAgent may be null, and in that case the client keeps its default User-Agent
            // header.
            alvoNexClient = new AlvoNexClient(Conf.ApiHost, Conf.ApiKey, Conf.UserAgent);

            if (Conf.SsoEnabled)
            {
                // Signs usernames into the gateway access token that TransformRdpFile writes.
                ssoTokenGenerator = new SsoTokenGenerator(255, Conf.SsoSecret, TimeSpan.Zero, SsoPbkdf2Iterations);

                // Without server-side rendering, pages rendered by Windows get SSO hooks through
                // TransformDynamicPage. With it, TransformRdWebPage handles those pages instead.
                if (!Conf.ServerSideRendering)
                {
                    AddResponseTransformer(new ResponseTransformer(
                        delegate (HttpRequest request) {
                            // This is a case-insensitive substring test anywhere in the path, so
                            // /RDWeb/Pages/en-US/Default.aspx matches.
                            return request.Url.AbsolutePath.IndexOf(
                                "login.aspx", StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                            request.Url.AbsolutePath.IndexOf(
                                "default.aspx", StringComparison.CurrentCultureIgnoreCase) >= 0;
                        },
                        TransformDynamicPage));
                    }

                // Requires an exact, case-insensitive path. It has no query part, so
                // Site.xsl?variant=alvonex, as produced by TransformDynamicPage's fallback, still
                // matches.
                AddResponseTransformer(new ResponseTransformer(
                    delegate (HttpRequest request) {
                        return request.Url.AbsolutePath.Equals(
                            "/RDWeb/Pages/Site.xsl", StringComparison.CurrentCultureIgnoreCase);
                    },
                    TransformSiteXsl));

                // Only .rdp requests carrying variant=alvonex are re-signed. The transformer
                // needs an authorized request and a known username, because the username goes into
                // the gateway token.
                AddResponseTransformer(
                    new ResponseTransformer(
                        delegate (HttpRequest request) {
                            // Both the path and the query are lower-cased first, so a query such
                            // as VARIANT=AlvoNex also qualifies.
                            return request.Url.LocalPath.ToLower().EndsWith(
                                ".rdp") && request.Url.Query.ToLower().Contains("variant=alvonex");
                        },
                        TransformRdpFile,
                        ResponseTransformerFlags.RequiresAuthorization | ResponseTransformerFlags.RequiresUsername));
            }

            if (Conf.ServerSideRendering)
            {
                // Uses the same predicate that the LogOff transformer below checks, so
                // server-rendered pages and that transformer do not overlap.
                AddResponseTransformer(
                    new ResponseTransformer(IsServerRenderedPageRequest, TransformRdWebPage));
            }

            // Registered regardless of SSO, so returning to the web client index always drops the
            // web client cookie.
            AddResponseTransformer(
                new ResponseTransformer(
                    delegate (HttpRequest request) {
                        return request.Url.AbsolutePath.Equals(
                        "/RDWeb/webclient/index.html", StringComparison.CurrentCultureIgnoreCase);
                    },
                    TransformWebClientIndex));

            AddResponseTransformer(
                new ResponseTransformer(
                    delegate (HttpRequest request) {
                        // With server-side rendering on, TransformRdWebPage already calls
                        // TransformWebClientLogOff for its LogOff.aspx pages. Those pages are
                        // excluded here so each page is handled once.
                        return request.Url.AbsolutePath.EndsWith(
                            "LogOff.aspx", StringComparison.CurrentCultureIgnoreCase)
                            && (!Conf.ServerSideRendering || !IsServerRenderedPageRequest(request));
                    },
                    TransformWebClientLogOff));

        }

        /// <summary>
        /// Returns a username or null. FeedLogin names are lower-cased, Feed and Error names are
        /// kept as given, and other paths decode the RD Web forms ticket. Any failure returns null.
        /// </summary>
        protected override string GetCurrentUser(HttpContext context)
        {
            if (context.User?.Identity != null)
            {
                if (context.User.Identity.IsAuthenticated)
                {
                    // The FeedLogin comparison below is ordinal and case-sensitive, while the Feed
                    // and Error comparisons ignore case.
                    string path = context.Request.ApplicationPath;
                    // Equals "/RDWeb/FeedLogin" indicates extraction of user during login attempts from inside the .aspx page.
                    if (path != null && path.Equals("/RDWeb/FeedLogin"))
                    {
                        return context.User.Identity.Name.ToLower();
                    }
                    // Basic auth doesn't create auth token for these pages, so we ignore it.
                    if (path != null && (path.Equals("/RDWeb/Feed", StringComparison.CurrentCultureIgnoreCase) || path.Equals("/RDWeb/Error", StringComparison.CurrentCultureIgnoreCase)))
                    {
                        return context.User.Identity.Name; // Don't convert to lower-case for these pages, NTLM throws an No mapping between account names and security IDs was done exception
                    }

                    // Attempt to get the user from the auth cookie submitted with the
                    // request. We use the IIS/ASP.NET module [FormsAuthentication] to do this.
                    try
                    {
                        // If the cookie is missing, the indexer yields null and reading Value
                        // throws. The catch below turns that into a logged warning and a null
                        // result.
                        FormsAuthenticationTicket ticket = FormsAuthentication.Decrypt(
                            context.Request.Cookies["TSWAAuthHttpOnlyCookie"].Value);

                        switch (rdVersion)
                        {
                            case RDVersion.WINDOWS_SERVER_2012_R2:
                                // On 2012 R2 the UserData is a SID string. It is translated to a
                                // domain-qualified account name and lower-cased.
                                return new SecurityIdentifier(ticket.UserData).Translate(typeof(NTAccount)).ToString().ToLower();
                            case RDVersion.WINDOWS_SERVER_2016:
                            case RDVersion.WINDOWS_SERVER_2019:
                            default:
                                // Newer versions store UserData as a DataContract-serialized
                                // Dictionary<string, string> in XML.
                                using (StringReader reader = new StringReader(ticket.UserData))
                                {
                                    DataContractSerializer serializer =
                                        new DataContractSerializer(typeof(Dictionary<string, string>));
                                    // Prohibiting DTDs makes the reader reject any DTD in the
                                    // ticket data instead of processing it.
                                    var xmlReader = new XmlTextReader(reader) { DtdProcessing = DtdProcessing.Prohibit };
                                    var data = (Dictionary<string, string>)serializer.ReadObject(xmlReader);

                                    if (data.ContainsKey("DomainUserName"))
                                    {
                                        string domainUserName = data["DomainUserName"].ToLower();
                                        if (domainUserName.Contains(@"\"))
                                        {
                                            return domainUserName; // We already have the domain, return it as is.
                                        } else
                                        {
                                            return new NTAccount(domainUserName).Translate(typeof(SecurityIdentifier)).Translate(typeof(NTAccount)).ToString().ToLower();
                                        }
                                    }
                                    else
                                    {
                                        Log("TSWAAuthHttpOnlyCookie didn't contain a username", EventLogEntryType.Warning);
                                    }
                                }
                                // A ticket without DomainUserName ends here and reaches the null
                                // return at the end of the method.
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Covers a missing cookie, an undecryptable ticket, malformed XML and
                        // failed account translations alike.
                        Log(
                            "Got error when getting username: " + e.Message + ": " + e.StackTrace,
                            EventLogEntryType.Warning);

                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true for any path containing logoff.aspx. It also returns true for a form POST
        /// to login.aspx that is not an HTML5 client JSON login. Example: a POST to
        /// /RDWeb/Pages/en-US/login.aspx with Accept: text/html returns true, while the same POST
        /// with Accept: application/json returns false.
        /// </summary>
        protected override bool IsResourceLogout(HttpContext context)
        {
            // Lower-casing makes the Contains checks below case-insensitive.
            var resourcePath = context.Request.Url.AbsolutePath.ToLower();

            return resourcePath.Contains("logoff.aspx")
                || (
                    resourcePath.Contains("login.aspx")
                    && context.Request.HttpMethod == HttpMethod.Post.Method
                    && !(IsRequestHTML5ClientLoginSubmission(context.Request))
                );
        }

        protected override DateTime? GetSessionCookieExpirationDateTime()
        {
            // Leaving the expiration date unset will result in a 'Session cookie' which doesn't persist between browser sessions
            return null;
        }

        /// <summary>
        /// Returns true or false only for Feed, Error, FeedLogin and HTML5 login requests, and null
        /// for all others. The checks run in order: bypass, existing session, web client cookie,
        /// then a fresh AlvoNex approval.
        /// </summary>
        protected override async Task<bool?> IsAuthorized(HttpContext context)
        {
            HttpRequest request = context.Request;

            string path = request.ApplicationPath;
            // Feed and Error are always allowed. GetCurrentUser likewise leaves their names
            // unchanged, because those pages get no forms ticket.
            if (path != null && (path.Equals("/RDWeb/Feed", StringComparison.CurrentCultureIgnoreCase) || path.Equals("/RDWeb/Error", StringComparison.CurrentCultureIgnoreCase)))
            {
                return true;
            }
            // Equals "/RDWeb/FeedLogin" indicates authorization during login attempts from inside the .aspx page.
            bool isFeedLoginPage = "/RDWeb/FeedLogin".Equals(request.ApplicationPath);

            // Requires an exact /RDWeb/Pages application path, a POST to login.aspx and a JSON
            // Accept header.
            bool isHTML5ClientApplicationLogin = IsRequestHTML5ClientLoginSubmission(request);

            if (isFeedLoginPage || isHTML5ClientApplicationLogin)
            {
                // A null user fails the request before any AlvoNex call, so requests without an
                // identity or ticket are never sent for approval.
                string username = GetCurrentUser(context);
                if (username == null)
                {
                    Log(string.Format("No user for resource {0} {1}", context.Request.HttpMethod, context.Request.Url), EventLogEntryType.Warning);
                    return false;
                }

                // Receives this module as its third argument. A bypassed user skips every check
                // below.
                if (ShouldBypassUser(context, username, this))
                {
                    return true;
                }

                // A valid existing session token authorizes without creating a new AlvoNex
                // request.
                if (VerifySession(context))
                {
                    return true;
                }

                // A web client cookie skips the approval prompt only if it verifies within the
                // session timeout, its user matches this request's user exactly (case-sensitive),
                // and it is marked authenticated. One that does not verify goes on to the approval
                // as if there were no cookie.
                if (isHTML5ClientApplicationLogin && context.Request.Cookies.AllKeys.Contains(WebClientSessionCookieName)) {
                    var webClientSessionTokenCookie = context.Request.Cookies.Get(WebClientSessionCookieName);
                    if (webClientSessionTokenCookie != null) {
                        try {
                            var sessionToken = webClientSessionTokenGenerator.Extract(webClientSessionTokenCookie.Value, DateTime.UtcNow, TimeSpan.FromMinutes(Conf.SessionTimeoutMins));
                            if (sessionToken.Username.Equals(username) && sessionToken.Authenticated) {
                                return true;
                            }
                        } catch (JsonTokenGeneratorException) {
                        }
                    }
                }

                // Both log lines can be written when both flags hold, although the path checks
                // make that combination unlikely.
                if (isFeedLoginPage) {
                    Log("Going to create AlvoNex request for " + username + " for RD RemoteApp web feed");
                }
                if (isHTML5ClientApplicationLogin) {
                    Log("Going to create AlvoNex request for " + username + " for RD HTML5 client");
                }

                try
                {
                    // The bypass code and OTP are both null, so the request body carries only the
                    // username.
                    Session session = await alvoNexClient.CreateSession(
                        Conf.ApplicationId, GetCurrentUser(context), null, null);
                    string sessionId = session.Id;
                    // The delay comes before each poll, so the first GetSession call runs about
                    // one second after creation, with roughly sixty polls at most. Pending and
                    // Unknown states keep looping. When the 60 seconds run out, the loop exits to
                    // the final false.
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    while (timer.Elapsed < TimeSpan.FromSeconds(60.0))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1.0));
                        session = await alvoNexClient.GetSession(Conf.ApplicationId, sessionId);
                        switch (session.CurrentState)
                        {
                            case Session.State.Approved:
                                // The approval is recorded as an authenticated session token with
                                // a fresh nonce, so VerifySession can succeed on later requests.
                                var sessionToken = new SessionToken(username, true, null);
                                sessionToken.Nonce = GenerateNonce();

                                SetSessionToken(context, sessionToken);

                                if (isHTML5ClientApplicationLogin)
                                {
                                    // HTML5 logins also get the web client cookie. It is Secure
                                    // and HttpOnly, so it is sent only over HTTPS and cannot be
                                    // read by page scripts.
                                    var webClientSessionToken = new WebClientSessionToken(username, true);
                                    webClientSessionToken.Nonce = GenerateNonce();

                                    var encodedWebClientSessionToken = webClientSessionTokenGenerator.Generate(webClientSessionToken, DateTime.UtcNow);
                                    var webClientSessionCookie = new HttpCookie(WebClientSessionCookieName, encodedWebClientSessionToken);
                                    webClientSessionCookie.Secure = true;
                                    webClientSessionCookie.HttpOnly = true;
                                    context.Response.SetCookie(webClientSessionCookie);
                                }

                                return true;
                            // A denial returns immediately. Every other state continues polling.
                            case Session.State.Denied:
                                return false;
                        }
                    }
                }
                catch (AlvoNexClient.NoTokenAlvoNexException e)
                {
                    // Logged at the default level. The request is then denied below.
                    Log("No token for " + username + ": " + e.Message);
                }
                catch (AlvoNexClient.UnknownUserAlvoNexException e)
                {
                    Log(
                        "Unknown user " + username + ": " + e.Message,
                        EventLogEntryType.Warning);
                }
                catch (Exception e)
                {
                    // Catches everything else, including a non-OK GetSession response, which the
                    // client raises as AlvoNexException.
                    Log(
                        "Failed to create AlvoNex request for user " + username + ": " + e.Message,
                        EventLogEntryType.Error);
                }

                // Reached after a timeout or any caught exception, so approval is required to
                // pass.
                return false;
            }

            // Requests outside the handled paths get no decision here.
            return null;
        }

        /// <summary>
        /// Wraps Log so that a logging failure during rendering is swallowed instead of failing the
        /// response.
        /// </summary>
        private void LogRenderingEvent(string message, EventLogEntryType level)
        {
            try
            {
                Log(message, level);
            }
            catch (Exception)
            {
                // A failed diagnostic event must not take down the page response.
            }
        }

        /// <summary>
        /// Example: with Conf.AppPath "/RDWeb", both /RDWeb/Pages/en-US/Default.aspx and
        /// /RDWeb/Pages/ match, but /RDWeb/Pages/en-US/app.js does not. The prefix test ignores
        /// case.
        /// </summary>
        private bool IsServerRenderedPageRequest(HttpRequest request)
        {
            string path = request.Url.AbsolutePath;
            return path.StartsWith(Conf.AppPath + "/Pages/", StringComparison.OrdinalIgnoreCase)
                && (path.IndexOf(".aspx", StringComparison.OrdinalIgnoreCase) >= 0 || path.EndsWith("/"));
        }

        private Task<HttpContext> TransformRdWebPage(HttpContext context, Stream stream)
        {
            if (context.Request.Url.AbsolutePath.EndsWith("LogOff.aspx", StringComparison.OrdinalIgnoreCase)) {
                // Trigger state clearing for SSR pages that don't have the javascript injected into the body, but will load a subsequent page containing the js injection - as SSR body transformation replaces the response instead of building on it
                TransformWebClientLogOff(context, null);
            }

            HttpResponse response = context.Response;
            // Gets the captured page, request method, status and SSO flag, plus a callback that
            // renders the body. The injection script is passed only when SSO is enabled. The
            // result says whether to write a full Body or a Prefix followed by the untouched tail.
            RdWebPageResult result = RdWebPageResponder.Process(
                stream,
                context.Request.HttpMethod,
                response.StatusCode,
                Conf.SsoEnabled,
                delegate(byte[] body) {
                    // Renders against the virtual /Pages/ path and its physical folder. The inner
                    // delegate logs when the stylesheet is compiled or reloaded.
                    return pageRenderer.Render(
                        body,
                        context.Request.Url,
                        Conf.AppPath + "/Pages/",
                        context.Server.MapPath(Conf.AppPath + "/Pages/"),
                        Conf.SsoEnabled,
                        delegate {
                            LogRenderingEvent(
                                "RD Web server-side stylesheet compiled or reloaded.",
                                EventLogEntryType.Information);
                        });
                },
                Conf.SsoEnabled ? Properties.Resources.Injection : null);

            // A warning is logged only if the throttle allows it; it is dropped otherwise.
            if (result.Warning != null && renderingWarnings.TryAcquire())
            {
                LogRenderingEvent(result.Warning, EventLogEntryType.Warning);
            }

            // Discards the buffered original output, because one of the two write paths below
            // replaces it.
            response.Clear();

            // Only a rendered page gets an HTML content type, with UTF-8 without a BOM. Otherwise
            // the existing content type is left alone.
            if (result.Rendered)
            {
                response.ContentType = "text/html";
                response.ContentEncoding = new UTF8Encoding(false);
                response.Charset = "utf-8";
            }

            // Turn off caching if we changed the body because ETag/Last-Modified/Content-Length will be skewed
            if (result.BodyChanged)
            {
                response.Headers.Remove("Content-Length");
                response.Headers.Remove("ETag");
                response.Headers.Remove("Last-Modified");
                response.Cache.SetCacheability(HttpCacheability.NoCache);
                response.Cache.SetNoStore();
            }

            if (result.Body != null)
            {
                response.BinaryWrite(result.Body);
            }
            else
            {
                // Byte-identical replay of everything up to the matched splice point
                // (the login form body); written straight from the captured bytes so a
                // BOM-preserved page is byte-identical from the first byte.
                if (result.Prefix != null)
                {
                    response.BinaryWrite(result.Prefix);
                }

                // The captured stream must be seekable. Example: if Prefix holds the first N bytes
                // and PassThroughFrom is N, bytes from N onward are copied unchanged after the
                // prefix.
                stream.Position = result.PassThroughFrom;
                stream.CopyTo(response.OutputStream);
            }

            return Task.FromResult(context);
        }

        /// <summary>
        /// Reads the whole page as text and either injects the SSO hooks or, if none can be added,
        /// redirects its Site.xsl reference to the SSO variant. It then rewrites the response.
        /// </summary>
        private Task<HttpContext> TransformDynamicPage(HttpContext context, Stream stream)
        {
            HttpResponse response = context.Response;

            StreamReader sr = new StreamReader(stream);

            string resp = sr.ReadToEnd();

            string injectionWarning; 
            // A null return means the HTML was not changed, in which case the fallback replacement
            // below applies.
            var editedResponse = RdWebStylesheet.AddSsoHooksToHtml(resp, Properties.Resources.Injection, out injectionWarning);
            if (editedResponse != null) // Mutation applied
            {
                resp = editedResponse;
                if (injectionWarning != null && renderingWarnings.TryAcquire())
                {
                    LogRenderingEvent(string.Format(
                            "RD Web page rendered by Windows could not be prepared for AlvoNex RD Gateway SSO (T8156): {0}. Resource launches from this page will not use SSO.",
                            injectionWarning),
                        EventLogEntryType.Warning);
                }
            }
            else
            {
                // Every occurrence of "Site.xsl" is rewritten, so the browser fetches the
                // stylesheet that TransformSiteXsl adds hooks to.
                resp = resp.Replace("Site.xsl", "Site.xsl?variant=alvonex");
            }

            response.Clear();
            response.Write(resp);
            response.Flush();

            return Task.FromResult(context);
        }

        /// <summary>
        /// Parses Site.xsl as XML, adds the SSO hooks, and writes the whole document back in place
        /// of the original response.
        /// </summary>
        private Task<HttpContext> TransformSiteXsl(HttpContext context, Stream stream)
        {
            HttpResponse response = context.Response;

            // With a null resolver, loading does not fetch external resources referenced by the
            // stylesheet.
            XmlDocument contentXsl = new XmlDocument { XmlResolver = null };
            using (XmlReader contentReader = XmlReader.Create(stream, RdWebPageRenderer.ReaderSettings()))
            {
                contentXsl.Load(contentReader);
            }

            // Both out flags are discarded, so this path logs no hook warnings.
            RdWebStylesheet.AddSsoHooks(
                contentXsl,
                Properties.Resources.Injection,
                out bool _,
                out bool _);

            response.Clear();
            contentXsl.WriteTo(new XmlTextWriter(response.Output));
            response.Flush();

            return Task.FromResult(context);
        }

        /// <summary>
        /// Parses the .rdp file into key/value pairs and forces the gateway SSO settings, including
        /// a signed token for the current user. It writes the file to a temp file, signs it with
        /// rdpsign.exe, and streams the result back with CRLF line endings.
        /// </summary>
        private Task<HttpContext> TransformRdpFile(HttpContext context, Stream stream)
        {
            Uri url = context.Request.Url;

            Log(
                "Generating SSO RDP file " + Path.GetFileName(url.AbsolutePath) + " for " +
                    GetCurrentUser(context));

            StreamReader streamReader = new StreamReader(stream);
            Dictionary<string, string> properties = new Dictionary<string, string>();
            while (!streamReader.EndOfStream)
            {
                var line = streamReader.ReadLine();
                if (line != null)
                {
                    // Splits only at the first colon. Example: "full address:s:host:3389" gives
                    // the key "full address" and the value "s:host:3389". Only the key is trimmed.
                    string[] split = line.Split(new char[] { ':' }, 2);
                    properties.Add(split[0].Trim(), split[1]);
                }
            }

            // Remove followed by Add sets a value whether or not the key was present, because Add
            // alone throws on an existing key. The same pattern repeats below.
            var autoReconnectionPropertyName = "autoreconnection enabled";
            properties.Remove(autoReconnectionPropertyName);
            properties.Add(autoReconnectionPropertyName, "i:0");

            // The token is bound to the UTF-8 bytes of the current username. The transformer's
            // RequiresUsername flag is what provides that name.
            byte[] signature = ssoTokenGenerator.Generate(Encoding.UTF8.GetBytes(GetCurrentUser(context)));

            properties.Remove("gatewayhostname");
            properties.Add("gatewayhostname", "s:" + Conf.SsoHost);
            properties.Remove("gatewayaccesstoken");
            // The value format is "s:" type prefix, then ":alvonex-sso:", the Base64 signature
            // and a trailing colon.
            properties.Add("gatewayaccesstoken", "s::alvonex-sso:" + Convert.ToBase64String(signature) + ":");
            properties.Remove("gatewaycredentialssource");
            properties.Add("gatewaycredentialssource", "i:5");
            properties.Remove("cookie based authentication server address");
            properties.Add("cookie based authentication server address", "s:" + url.Scheme + "://" + url.Host + "/");

            // These are important as Windows will no longer launch an RDP file with these values set
            properties.Remove("signscope");
            properties.Remove("signature");

            // Create a temporary file for the unsigned RDP file that we then sign
            string tempFile = Path.GetTempFileName();
            try
            {
                // Each entry is written as "key:value\n" in UTF-8. File.OpenWrite reuses the empty
                // file that GetTempFileName created.
                using (BinaryWriter writer = new BinaryWriter(File.OpenWrite(tempFile)))
                {
                    foreach (KeyValuePair<string, string> entry in properties)
                    {
                        writer.Write(Encoding.UTF8.GetBytes(entry.Key + ":" + entry.Value + "\n"));
                    }
                }

                // The version picks the certificate hash switch. 2012 R2 gets /sha1, and every
                // other value gets /sha256.
                string arguments = "";
                switch (rdVersion)
                {
                    case RDVersion.WINDOWS_SERVER_2012_R2:
                        arguments = "/sha1 " + QuoteCommandLineArgument(Conf.SsoCertificateThumbprint) + " " + QuoteCommandLineArgument(tempFile);
                        break;
                    case RDVersion.WINDOWS_SERVER_2016:
                    case RDVersion.WINDOWS_SERVER_2019:
                    default:
                        arguments = "/sha256 " + QuoteCommandLineArgument(Conf.SsoCertificateThumbprint) + " " + QuoteCommandLineArgument(tempFile);
                        break;
                }

                // Output is redirected so it can be logged on failure. No shell or window is used.
                using (Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "rdpsign.exe",
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                })
                {
                    process.Start();
                    // The error output is drained as it comes, so a full pipe cannot block it.
                    process.BeginErrorReadLine();
                    // Waits at most 10 seconds, then kills it, which fails the signing.
                    if (!process.WaitForExit(10000)) // Can't live forever
                    {
                        // The second WaitForExit makes sure the process has ended before ExitCode
                        // is read.
                        process.Kill();
                        process.WaitForExit();
                    }

                    // Only standard output is logged. Whatever the exit code, the response is
                    // still built from the temp file as it stands.
                    if (process.ExitCode != 0)
                    {
                        Log(
                            "Unable to sign RDP file using certificate with thumbprint \"" +
                                Conf.SsoCertificateThumbprint + "\" due to error: " +
                                process.StandardOutput.ReadToEnd(),
                            EventLogEntryType.Warning);
                    }
                }

                // Reads the file as rdpsign.exe left it, drops empty lines, and writes each
                // remaining line with a CRLF ending.
                using (StreamReader reader = new StreamReader(File.OpenRead(tempFile)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length > 0)
                        {
                            context.Response.BinaryWrite(Encoding.UTF8.GetBytes(line + "\r\n"));
                        }
                    }
                }
            }
            finally
            {
                // Deleted even when signing or reading fails, so the SSO token does not stay on
                // disk.
                File.Delete(tempFile);
            }

            context.Response.Flush();

            return Task.FromResult(context);
        }

        /// <summary>
        /// Removes all double quotes and then wraps the value in quotes. Example: ab"c becomes
        /// "abc", and null becomes "".
        /// </summary>
        private static string QuoteCommandLineArgument(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "") + "\"";
        }

        /// <summary>
        /// Passes the index page through unchanged, apart from the expired web client cookie.
        /// </summary>
        private Task<HttpContext> TransformWebClientIndex(HttpContext context, Stream stream)
        {
            // Cleanup webclient session, we hit the log out page before being taken back here
            context.Response.Cookies.Set(new HttpCookie(WebClientSessionCookieName) { Expires = DateTime.UtcNow.AddDays(-1) });

            string response = new StreamReader(stream).ReadToEnd();

            context.Response.Clear();
            context.Response.Write(response);
            context.Response.Flush();

            return Task.FromResult(context);
        }

        private Task<HttpContext> TransformWebClientLogOff(HttpContext context, Stream stream)
        {
            // The cookie is cleared unless Sec-Fetch-Dest contains "iframe". A request without
            // that header also clears it.
            if (context.Request.Headers.Get("Sec-Fetch-Dest") == null || !context.Request.Headers.Get("Sec-Fetch-Dest").Contains("iframe")) {
                context.Response.Cookies.Set(new HttpCookie(WebClientSessionCookieName) { Expires = DateTime.UtcNow.AddDays(-1) });
            }
            // If the request isn't from the html5 webclient, don't clear the session otherwise we may reauth from another browser tab or other rdp-based application

            if (stream != null)
            {
                // Stream is null when called for a server-side rendered log off page, which writes its own content
                string response = new StreamReader(stream).ReadToEnd();

                // Rewrites the captured log off body as text.
                context.Response.Clear();
                context.Response.Write(response);
                context.Response.Flush();
            }

            return Task.FromResult(context);
        }

        /// <summary>
        /// All five conditions must hold. The ApplicationPath and Path checks are case-sensitive,
        /// so a post to Login.aspx with a capital L does not match.
        /// </summary>
        private bool IsRequestHTML5ClientLoginSubmission(HttpRequest httpRequest)
        {
            // This matches both web client logins, and Remote Desktop/RemoteApp logins submitted using the HTML5 client

            return
                "/RDWeb/Pages".Equals(httpRequest.ApplicationPath) &&
                httpRequest.HttpMethod == HttpMethod.Post.Method &&
                httpRequest.Path.Contains("login.aspx") &&
                httpRequest.Headers.Get("Accept") != null &&
                httpRequest.Headers.Get("Accept").Contains("application/json");
        }
    }
}
