/*
 * Implements an IIS HTTP module that adds a second challenge for users the application can already
 * identify, carrying signed tokens in a query parameter, a form field and a cookie. Init builds
 * three token generators from the configured keys and hooks the PostAuthorizeRequest and
 * EndRequest events. For the /alvonex path, PostAuthorizeRequest runs the login exchange: a GET
 * renders the page and a POST verifies the returned token and issues the session cookie. For every
 * other path it asks the subclass and the bypass rules whether the user may pass, and otherwise
 * redirects to that path. Response transformers chosen during PostAuthorizeRequest capture the
 * body through a filter and run at EndRequest. The challenge lists are static, shared by all
 * module instances and guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using AlvoNex.Iis;
using AlvoNex.IisModuleLib.Tokens;
using AlvoNex.Util;
using AlvoNex.Util.Security;
using Newtonsoft.Json;

namespace AlvoNex {
    /// <summary>
    /// Subclasses supply the user lookup, logout detection and an optional authorization verdict.
    /// The configuration is fixed at construction, and the token generators can be used only after
    /// Init has run.
    /// </summary>
    public abstract class AlvoNexIisModule<T> : IHttpModule where T : Iis.Configuration {
        /// <summary>
        /// Nonce length in bytes. Base64 of 32 bytes is 44 characters: 11 groups of three bytes,
        /// the last one padded.
        /// </summary>
        protected const int NonceSize = 32;
        /// <summary>
        /// Cookie holding the signed session token. SetSessionToken writes it, VerifySession and
        /// the cookie helpers read it, and logout expires it.
        /// </summary>
        private const string SessionCookieName = "ALVONEX_SESSION";
        /// <summary>
        /// Query parameter on the login path that carries the unauthenticated, nonce-bearing token
        /// issued by the challenge redirect.
        /// </summary>
        private const string SessionQueryParamKey = "session";
        /// <summary>
        /// Form field that the POST to the login path must carry with the signed response token.
        /// </summary>
        private const string ResponseTokenKey = "AlvoNexResponseToken";
        /// <summary>
        /// Key in HttpContext.Items that holds the chosen transformer for EndRequest. Its presence
        /// also shows that the response filter is already wrapped.
        /// </summary>
        private const string ResponseTransformerItemKey = "ResponseTransformerItemKey";
        /// <summary>
        /// Filled through AddResponseTransformer and scanned in registration order; the first match
        /// in each pass wins.
        /// </summary>
        private readonly List<ResponseTransformer> responseTransformers = new List<ResponseTransformer>();
        /// <summary>
        /// Static, so every instance draws nonces from the same generator.
        /// </summary>
        protected static RandomNumberGenerator randomNumberGenerator = new RNGCryptoServiceProvider();
        private static readonly object logLock = new object();

        /// <summary>
        /// Only stores the configuration; its keys are not read until Init.
        /// </summary>
        protected AlvoNexIisModule(T configuration) {
            Conf = configuration;
        }

        protected T Conf { get; }

        /// <summary>
        /// Signs and verifies session tokens with Conf.SecretKey. It is null until Init runs.
        /// </summary>
        private SessionTokenGenerator sessionTokenGenerator;
        /// <summary>
        /// The request and response generators share the UTF-8 bytes of Conf.ApiKey. The first
        /// signs the token sent to the login iframe and the second verifies the token posted back.
        /// </summary>
        private RequestTokenGenerator requestTokenGenerator;
        private ResponseTokenGenerator responseTokenGenerator;
        
        public void Dispose() {}

        /// <summary>
        /// Builds the generators before registering the handlers, so no handler sees them null.
        /// </summary>
        public void Init(HttpApplication context) {
            sessionTokenGenerator = new SessionTokenGenerator(Conf.SecretKey);
            requestTokenGenerator = new RequestTokenGenerator(System.Text.Encoding.UTF8.GetBytes(Conf.ApiKey));
            responseTokenGenerator = new ResponseTokenGenerator(System.Text.Encoding.UTF8.GetBytes(Conf.ApiKey));

            // register events
            var postAuthorizeRequestHelper = new EventHandlerTaskAsyncHelper(PostAuthorizeRequest);
            // Runs after the host's authentication and authorization stages, so the challenge
            // logic only sees requests that have passed them.
            context.AddOnPostAuthorizeRequestAsync(postAuthorizeRequestHelper.BeginEventHandler, postAuthorizeRequestHelper.EndEventHandler);
            var endRequestHelper = new EventHandlerTaskAsyncHelper(Application_EndRequestTask);
            // EndRequest runs the transformer stored in Items once the handler's output has gone
            // into the filter.
            context.AddOnEndRequestAsync(endRequestHelper.BeginEventHandler, endRequestHelper.EndEventHandler);
        }

        /// <summary>
        /// Guards the challenge list state below. ShouldBypassUser holds it for the whole check, so
        /// file reloads and directory queries run one at a time across instances.
        /// </summary>
        private static readonly object challengeLock = new object();
        /// <summary>
        /// Time of the last list reload. MinValue forces a load on the first check.
        /// </summary>
        private static DateTime challengeLastUpdated = DateTime.MinValue;
        /// <summary>
        /// Starts true so that the first check finding the file missing logs it once and clears the
        /// set.
        /// </summary>
        private static bool challengeUsersEnabled = true;
        private static bool challengeGroupsEnabled = true;
        /// <summary>
        /// Lower-cased lines of UsersChallengeFile. The set is replaced whole, never edited, when
        /// the file changes.
        /// </summary>
        private static SortedSet<string> challengeUsersSet = new SortedSet<string>();
        private static SortedSet<string> challengeGroupsSet = new SortedSet<string>();

        /// <summary>
        /// Handles each request after authorization. Requests for /alvonex drive the login
        /// exchange; all others get transformer setup and the pass, deny or challenge decision.
        /// </summary>
        private async Task PostAuthorizeRequest(object sender, EventArgs e) {
            var application = (HttpApplication)sender;
            var context = application.Context;

            var uri = new Uri(context.Request.Url.AbsoluteUri);
            // Strips the application virtual path, so "/app/alvonex" becomes "/alvonex" and the
            // login path match is independent of where the portal is mounted, the site root too.
            var absolutePath = uri.AbsolutePath.Substring(context.Request.ApplicationPath.TrimEnd('/').Length);

            // Exact, case-sensitive comparison, so "/alvonex/" or "/AlvoNex" are handled as
            // ordinary requests.
            if (absolutePath.Equals("/alvonex")) {
                // An existing authenticated cookie means the login exchange is already done.
                var sessionToken = this.getSessionTokenFromCookie(context);

                if (sessionToken != null && sessionToken.Authenticated) {
                    // user is already authenticated, redirect
                    context.Response.Redirect(context.Request.ApplicationPath);
                    context.Response.End();
                    return;
                }

                // This is considered the "login page".

                var sessionTokenFromUri = this.getSessionTokenFromUri(context);

                // A missing session parameter, or a token the generator rejects (including one
                // older than SessionTimeoutMins), arrives here as null.
                if (sessionTokenFromUri == null) {
                    // Assume this request was navigated to by real humans. Redirect.
                    context.Response.Redirect(context.Request.ApplicationPath);
                    context.Response.End();
                    return;
                }

                // A token without a nonce or redirect target, or one already authenticated, was
                // not produced by the challenge redirect below.
                if (sessionTokenFromUri.Nonce == null || sessionTokenFromUri.Authenticated || sessionTokenFromUri.RedirectUri == null) {
                    // These are all unexpected. Redirect.
                    context.Response.Redirect(context.Request.ApplicationPath);
                    context.Response.End();
                    return;
                }

                // POST is the return leg: the login page submits the response token it got from
                // the iframe.
                if (context.Request.HttpMethod == HttpMethod.Post.Method) {
                    var response = context.Request.Form.Get(ResponseTokenKey);

                    try {
                        // The token is accepted only if it is at most five minutes old. Rejections
                        // throw JsonTokenGeneratorException, which is handled below.
                        var responseToken = responseTokenGenerator.Extract(response, DateTime.UtcNow, TimeSpan.FromMinutes(5));

                        // All three fields must match. Username and nonce tie the response to this
                        // challenge token, and the application id ties it to this configuration.
                        if (responseToken.Username.Equals(sessionTokenFromUri.Username)
                            && responseToken.ApplicationId.Equals(this.Conf.ApplicationId)
                            && responseToken.Nonce.Equals(sessionTokenFromUri.Nonce)
                        ) {
                            // Verified.
                            var redirectUri = sessionTokenFromUri.RedirectUri;
                            // Clearing the nonce and redirect target and setting Authenticated
                            // turns the challenge token into the session token that VerifySession
                            // accepts. Reusing the object carries the username over.
                            sessionTokenFromUri.RedirectUri = null;
                            sessionTokenFromUri.Nonce = null;
                            sessionTokenFromUri.Authenticated = true;
                            // The token is signed again with the current time, so its age limit
                            // restarts now.
                            this.SetSessionToken(context, sessionTokenFromUri);
                            Log("Successfully authenticated user " + sessionTokenFromUri.Username + ", redirecting to " + redirectUri);
                            // Sends the user back to the URL first requested, which was stored in
                            // the token when the challenge began.
                            context.Response.Redirect(redirectUri);
                        } else {
                            // This is unexpected and shouldn't happen.
                            Log("Unexpected response token, redirecting to application root", EventLogEntryType.Warning);
                            context.Response.Redirect(context.Request.ApplicationPath);
                            context.Response.End();
                        }
                    } catch (JsonTokenGeneratorException ex) {
                        // This is unexpected and shouldn't happen.
                        Log(string.Format("Unexpected response token ({0}), redirecting to application root", ex), EventLogEntryType.Warning);
                        context.Response.Redirect(context.Request.ApplicationPath);
                        context.Response.End();
                    }
                }
                else if (context.Request.HttpMethod == HttpMethod.Get.Method) {
                    // GET renders the login page: the configured HTML file, with its marker
                    // replaced by the embedded iframe snippet.
                    Log("Displaying AlvoNex login page for " + sessionTokenFromUri.Username);
                    // Build the page from the base file.
                    var requestToken = new RequestToken() { Nonce = sessionTokenFromUri.Nonce, Username = sessionTokenFromUri.Username, ApplicationId = this.Conf.ApplicationId };
                    // Signed with the API key and carrying the challenge nonce, username and
                    // application id.
                    var requestTokenString = this.requestTokenGenerator.Generate(requestToken, DateTime.UtcNow);
                    var assembly = Assembly.GetExecutingAssembly();
                    var asmName = assembly.GetName();
                    // Single quotes are escaped in the iframe URL, application id and logout path
                    // before they fill the placeholders; the request token goes in unchanged. The
                    // URL also carries the assembly's name and version.
                    var iframeSource = this.getIframeSource().Replace("{{IFRAME_URL}}", string.Format("https://{0}/iframe/u/{1}?source={2}&version={3}", this.Conf.ApiHost, this.Conf.ApplicationId, asmName.Name, asmName.Version).Replace("'", @"\'"))
                                                              .Replace("{{APPLICATION_ID}}", this.Conf.ApplicationId.Replace("'", @"\'"))
                                                              .Replace("{{LOGOUT_URL}}", Conf.LogoutPath.Replace("'", @"\'"))
                                                              .Replace("{{REQUEST_TOKEN}}", requestTokenString);

                    // The file is read from disk on every GET, so edits to it apply without a
                    // restart.
                    var output = File.ReadAllText(Conf.LoginFile);

                    context.Response.ContentType = "text/html";
                    // Every occurrence of the marker comment is replaced.
                    context.Response.Write(output.Replace("<!-- ALVONEX_IFRAME -->", iframeSource));
                    context.Response.End();
                }
            } else {
                // Iterate over the list of response transformers, setting up the
                // context for any registered transforms.
                foreach (var responseTransformer in this.responseTransformers) {
                    // First pass covers only transformers that need no authorization, so they
                    // apply even to requests that are later denied or redirected.
                    if (!responseTransformer.Flags.HasFlag(ResponseTransformerFlags.RequiresAuthorization)
                        && responseTransformer.Predicate(context.Request)) {
                        this.SetUpContextForTransformation(context, responseTransformer);
                        break;
                    }
                }

                // Logout requests skip the checks and expire the session cookie by dating it one
                // day back.
                if (this.IsResourceLogout(context)) {
                    context.Response.Cookies.Set(new HttpCookie(SessionCookieName) { Expires = DateTime.UtcNow.AddDays(-1) });
                } else {
                    // if IsAuthorized returns null, we fall back to the default authentication implementation (session cookie check)
                    var isAuthorized = await IsAuthorized(context);

                    // First, get the current user.
                    var user = this.GetCurrentUser(context);

                    // If the user passed the default AlvoNex authorization test
                    if (isAuthorized == true
                        // or the user wasn't explicitly approved or denied access
                        || (isAuthorized == null
                            // and there is no current user
                            && (user == null
                                // or they should bypass the challenge
                                || ShouldBypassUser(context, user, this)
                                // or they have a valid AlvoNex session)
                                || VerifySession(context)))) {
                        // Iterate over the list of response transformers, this
                        // time setting up the context for any registered
                        // transforms that require authorization.
                        foreach (var responseTransformer in this.responseTransformers) {
                            // Second pass covers transformers that need authorization. One that
                            // also needs a username is skipped when no user is known, and the next
                            // match is tried.
                            if (responseTransformer.Flags.HasFlag(ResponseTransformerFlags.RequiresAuthorization)
                                && responseTransformer.Predicate(context.Request)
                            ) {
                                if (user != null || !responseTransformer.Flags.HasFlag(ResponseTransformerFlags.RequiresUsername)) {
                                    this.SetUpContextForTransformation(context, responseTransformer);
                                    break;
                                }
                            }
                        }
                    } else {
                        // Reached when the subclass denied access, or gave no verdict for a known
                        // user who is neither bypassed nor holding a valid cookie. With no verdict
                        // and no user the request would already have passed.
                        if (isAuthorized == false) {
                            // AlvoNexAuthorize has denied access
                            context.Response.StatusCode = 403;
                            context.Response.End();
                        } else if (user != null) {
                            // Fresh nonce for this challenge; the response token must echo it for
                            // the POST to succeed.
                            var nonceBuffer = new byte[NonceSize];
                            randomNumberGenerator.GetBytes(nonceBuffer);
                            var nonce = Convert.ToBase64String(nonceBuffer);

                            // Unauthenticated token recording the user and the full URL to return
                            // to.
                            var sessionToken = new SessionToken(user, false, context.Request.Url.AbsoluteUri) { Nonce = nonce };
                            var sessionTokenString = this.sessionTokenGenerator.Generate(sessionToken, DateTime.UtcNow);
                            // The token is escaped because it goes into a query string. The prefix
                            // is built the same way it is stripped above, so "/" gives "/alvonex"
                            // and "/app" gives "/app/alvonex".
                            context.Response.Redirect(context.Request.ApplicationPath.TrimEnd('/') + "/alvonex?session=" + Uri.EscapeDataString(sessionTokenString));
                            context.Response.End();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Defaults the cookie expiry to SessionTimeoutMins from now; for example, 30 gives now
        /// plus 30 minutes. An override returning null sends the cookie without an expiry.
        /// </summary>
        protected virtual DateTime? GetSessionCookieExpirationDateTime() {
            return DateTime.UtcNow.AddMinutes(Conf.SessionTimeoutMins);
        }

        /// <summary>
        /// Call during setup, before requests arrive. The order of addition decides which matching
        /// transformer wins.
        /// </summary>
        protected void AddResponseTransformer(ResponseTransformer responseTransformer) {
            responseTransformers.Add(responseTransformer);
        }

        /// <summary>
        /// Signs the token with the current time and sends it as a Secure, HttpOnly cookie. The
        /// cookie expiry and the age limit in the Extract calls are separate checks.
        /// </summary>
        protected void SetSessionToken(HttpContext httpContext, SessionToken sessionToken) {
            var cookieValue = this.sessionTokenGenerator.Generate(sessionToken, DateTime.UtcNow);

            var cookie = new HttpCookie(SessionCookieName, cookieValue) { Secure = true, HttpOnly = true };

            var expiry = GetSessionCookieExpirationDateTime();
            if (expiry.HasValue) {
                cookie.Expires = expiry.Value;
            }

            httpContext.Response.SetCookie(cookie);
        }

        protected void Log(string message) {
            this.Log(message, EventLogEntryType.Information);
        }

        /// <summary>
        /// Opens a new EventLog with Conf.LogSource for each message and disposes it after the
        /// write.
        /// </summary>
        protected void Log(string message, EventLogEntryType type) {
            using (var eventLog = new EventLog{
                Log = "AlvoNex",
                Source = Conf.LogSource
            }) {
                eventLog.WriteEntry(message, type);
            }
        }

        /// <summary>
        /// Returns the user name, or null when there is none. ShouldBypassUser expects it in
        /// "domain\account" form for group lookups.
        /// </summary>
        protected abstract string GetCurrentUser(HttpContext context);
        /// <summary>
        /// True marks a logout request, which clears the session cookie.
        /// </summary>
        protected abstract bool IsResourceLogout(HttpContext context);
        /// <summary>
        /// true admits the request, false ends it with 403, and null defers to the bypass and
        /// cookie checks.
        /// </summary>
        protected abstract Task<bool?> IsAuthorized(HttpContext context);

        /// <summary>
        /// Not registered in Init, so only PostAuthorizeRequest handles requests. Unlike that
        /// handler, this one puts an unauthenticated, nonce-less token in the cookie and redirects
        /// to /alvonex without a session parameter.
        /// </summary>
        private async Task Application_PostAuthorizeRequestTask(object source, EventArgs args) {
            var context = HttpContext.Current;

            // Iterate over the list of response transformers, setting up the
            // context for any registered transforms.
            foreach (var responseTransformer in this.responseTransformers) {
                if (!responseTransformer.Flags.HasFlag(ResponseTransformerFlags.RequiresAuthorization)
                    && responseTransformer.Predicate(context.Request)) {
                    this.SetUpContextForTransformation(context, responseTransformer);
                    break;
                }
            }

            if (this.IsResourceLogout(context)) {
                context.Response.Cookies.Set(new HttpCookie(SessionCookieName) { Expires = DateTime.UtcNow.AddDays(-1) });
            } else {
                // if IsAuthorized returns null, we fall back to the default authentication implementation (session cookie check)
                var isAuthorized = await IsAuthorized(context);

                // First, get the current user.
                var user = this.GetCurrentUser(context);

                // If the user passed the default AlvoNex authorization test
                if (isAuthorized == true
                    // or the user wasn't explicitly approved or denied access
                    || (isAuthorized == null
                        // and there is no current user
                        && (user == null
                            // or they should bypass the challenge
                            || ShouldBypassUser(context, user, this)
                            // or they have a valid AlvoNex session)
                            || VerifySession(context)))) {
                    // Iterate over the list of response transformers, this
                    // time setting up the context for any registered
                    // transforms that require authorization.
                    foreach (var responseTransformer in this.responseTransformers) {
                        if (responseTransformer.Flags.HasFlag(ResponseTransformerFlags.RequiresAuthorization)
                            && responseTransformer.Predicate(context.Request)) {
                            if (user != null || !responseTransformer.Flags.HasFlag(ResponseTransformerFlags.RequiresUsername)) {
                                this.SetUpContextForTransformation(context, responseTransformer);
                                break;
                            }
                        }
                    }
                }
                else if (user != null) {
                    // No Session or invalid session, challenge
                    var sessionToken = new SessionToken(user, false, context.Request.Url.AbsoluteUri);
                    var sessionTokenString = this.sessionTokenGenerator.Generate(sessionToken, DateTime.UtcNow);
                    // This cookie expiry is fixed at SessionTimeoutMins and does not go through
                    // GetSessionCookieExpirationDateTime.
                    context.Response.SetCookie(new HttpCookie(SessionCookieName, sessionTokenString) { Secure = true, HttpOnly = true, Expires = DateTime.UtcNow.AddMinutes(Conf.SessionTimeoutMins) });
                    context.Response.Redirect(string.Format("{0}/alvonex", context.Request.ApplicationPath.TrimEnd('/')));
                    context.Response.End();
                }
            }
        }

        /// <summary>
        /// Prepares a request for body rewriting. Dropping Accept-Encoding asks for an uncompressed
        /// body, and dropping the conditional headers keeps a 304 with no body from being produced.
        /// </summary>
        private void SetUpContextForTransformation(HttpContext context, ResponseTransformer transformer) {
            // Remove unwanted headers
            context.Request.Headers.Remove("Accept-Encoding");
            context.Request.Headers.Remove("If-Modified-Since");
            context.Request.Headers.Remove("If-None-Match");

            // Create the filter if it hasn't been already
            if (context.Items[ResponseTransformerItemKey] == null) {
                context.Response.Filter = new RedirectedStream(context.Response.Filter);
            }

            // Save the registered response transformer
            context.Items[ResponseTransformerItemKey] = transformer;

            // Turn off caching
            context.Response.CacheControl = "no-cache";
            context.Response.Headers["Pragma"] = "no-cache";
        }

        /// <summary>
        /// Returns the raw cookie value, or null when the cookie is absent.
        /// </summary>
        private string GetCookieValueOrNull(HttpContext context) {
            if (context.Request.Cookies.AllKeys.Contains(SessionCookieName)) {
                var cookie = context.Request.Cookies.Get(SessionCookieName);
                if (cookie != null) {
                    return cookie.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs at EndRequest for every request and does nothing unless a transformer was stored.
        /// </summary>
        private async Task Application_EndRequestTask(object source, EventArgs args) {
            var context = HttpContext.Current;

            var transformer = context.Items[ResponseTransformerItemKey] as ResponseTransformer;

            if (transformer != null) {
                var filter = (RedirectedStream)context.Response.Filter;

                // The filter is detached before the transformer runs, and the filter and its
                // rewound stream are disposed after it.
                context.Response.Filter = null;

                using (filter)
                using (var bufferedResponse = filter.RewindedStream) {
                    await transformer.Transformer(context, bufferedResponse);
                }
            }
        }

        /// <summary>
        /// True only when a known user holds a cookie token that is signed with the secret key, no
        /// older than SessionTimeoutMins, marked authenticated, and carries the same user name
        /// (case-sensitive).
        /// </summary>
        protected bool VerifySession(HttpContext context) {
            var user = this.GetCurrentUser(context);

            if (user == null) {
                // Bad user.
                return false;
            }

            var cookie = this.GetCookieValueOrNull(context);
            if (cookie == null) {
                return false;
            }

            try {
                var session = sessionTokenGenerator.Extract(cookie, DateTime.UtcNow, TimeSpan.FromMinutes(Conf.SessionTimeoutMins));
                return session.Username.Equals(user) && session.Authenticated;
            } catch (JsonTokenGeneratorException) {
                return false;
            }
        }

        /// <summary>
        /// Returns true to let the user through without a challenge. An IP bypass wins first.
        /// Otherwise, with either list enabled, listed users and members of listed groups are
        /// challenged and everyone else passes. With neither list enabled, everyone is challenged.
        /// </summary>
        protected static bool ShouldBypassUser(HttpContext context, string user, AlvoNexIisModule<T> instance) {
            if (user == null) {
                return false;
            }

            lock(challengeLock) {
                if (ShouldBypassUserByIpAddress(context, user, instance)) {
                    return true;
                }

                // Refresh challenge user list file
                if ((DateTime.UtcNow - challengeLastUpdated).Duration() > TimeSpan.FromMinutes(1)) {
                    var usersChallengeFile = instance.Conf.UsersChallengeFile;
                    var groupsChallengeFile = instance.Conf.GroupsChallengeFile;

                    // Stamped before reading, so a failing read is retried a minute later rather
                    // than on every request.
                    challengeLastUpdated = DateTime.UtcNow;

                    if (File.Exists(usersChallengeFile)) {
                        try {
                            // Lines are lower-cased and blank ones dropped, but not trimmed, so a
                            // name with a trailing space will not match.
                            var file = File.ReadAllLines(usersChallengeFile).Select(u => u.ToLower()).Distinct().Where(u => !string.IsNullOrWhiteSpace(u));
                            // create a temporary sorted, case-insensitive set of users
                            var usersSet = new SortedSet<string>(file);

                            // Only a changed set is swapped in and logged, so the log stays quiet
                            // while the file is unchanged.
                            if (!usersSet.SetEquals(challengeUsersSet)) {
                                challengeUsersSet = usersSet;

                                instance.Log("Loaded challenge users list. The following users will be challenged with AlvoNex: " + string.Join(", ", challengeUsersSet.ToList()));
                            }

                            challengeUsersEnabled = true;
                        } catch (Exception e) {
                            // On a read error, the previous set and enabled flag stay in force.
                            instance.Log("Unable to read " + usersChallengeFile + " due to exception: " + e.Message, EventLogEntryType.Error);
                        }
                    } else {
                        // the file doesn't exist but this is the first time we run this check
                        if (challengeUsersEnabled) {
                            instance.Log("Challenge users file " + usersChallengeFile + " does not exist.");
                            challengeUsersSet.Clear();
                        }
                        challengeUsersEnabled = false;
                    }

                    if (File.Exists(groupsChallengeFile)) {
                        try {
                            var file = File.ReadAllLines(groupsChallengeFile).Select(u => u.ToLower()).Distinct().Where(u => !string.IsNullOrWhiteSpace(u));
                            // create a temporary sorted, case-insensitive set of groups
                            var groupsSet = new SortedSet<string>(file);

                            if (!groupsSet.SetEquals(challengeGroupsSet)) {
                                challengeGroupsSet = groupsSet;

                                instance.Log("Loaded challenge groups list. Members of the following groups will be challenged with AlvoNex: " + string.Join(", ", challengeGroupsSet.ToList()));
                            }

                            challengeGroupsEnabled = true;
                        } catch (Exception e) {
                            instance.Log("Unable to read " + groupsChallengeFile + " due to exception: " + e.Message, EventLogEntryType.Error);
                        }
                    } else {
                        // the file doesn't exist but this is the first time we run this check
                        if (challengeGroupsEnabled) {
                            instance.Log("Challenge groups file " + groupsChallengeFile + " does not exist.");
                            challengeGroupsSet.Clear();
                        }
                        challengeGroupsEnabled = false;
                    }

                }

                if (challengeUsersEnabled || challengeGroupsEnabled) {
                    // challenge the user if they match any of the listed usernames or belong to any of the listed groups
                    if (challengeUsersEnabled && challengeUsersSet.Contains(user.ToLower())) {
                        return false;
                    }
                    if (challengeGroupsEnabled) {
                        var groupsToQuery = challengeGroupsSet;
                        // The part before the backslash names the domain to bind and the part
                        // after is the account looked up. A name without a backslash throws on
                        // index 1, and the catch below turns that into a challenge.
                        var splitUsername = user.Split(new[] { '\\' });
                        try {
                            using (var principalContext = new PrincipalContext(ContextType.Domain, splitUsername[0]))
                            using (var userPrincipal = UserPrincipal.FindByIdentity(principalContext, splitUsername[1])) {
                                foreach (var groupName in groupsToQuery) {
                                    using (var groupPrincipal = GroupPrincipal.FindByIdentity(principalContext, groupName)) {
                                        // Group names that are not found are skipped.
                                        if (groupPrincipal != null && userPrincipal.IsMemberOf(groupPrincipal)) {
                                            return false;
                                        }
                                    }
                                }
                            }
                        } catch (Exception e) {
                            // Any directory failure is logged and the user is challenged.
                            instance.Log("Error querying directory for group membership: " + e.Message, EventLogEntryType.Error);
                            return false;
                        }
                    }
                    // Lists are enabled but none matched, so the user passes.
                    return true;
                }
                // No list is in force, so the user is challenged.
                return false;
            }

        }

        /// <summary>
        /// Reads the bypass file on every call, without caching, and returns true when the client
        /// address falls in a listed network. A missing or empty file, a missing header value or an
        /// unparsable address gives no bypass.
        /// </summary>
        protected static bool ShouldBypassUserByIpAddress(HttpContext context, string user, AlvoNexIisModule<T> instance) {
            var ipNetworkBypassFile = instance.Conf.IpNetworkBypassFile;

            if (!File.Exists(ipNetworkBypassFile)) {
                return false;
            }

            SortedSet<string> networks;
            try {
                var networklines = File.ReadAllLines(ipNetworkBypassFile).Select(i => i.Trim()).Distinct().Where(i => !string.IsNullOrWhiteSpace(i));
                networks = new SortedSet<string>(networklines);
            }
            catch (Exception e) {
                instance.Log("Unable to read " + ipNetworkBypassFile + ": " + e.Message, EventLogEntryType.Error);
                return false;
            }

            if (networks.Count == 0) {
                // if they passed an empty file, all users should be challenged
                return false;
            }

            var ipNetworks = new List<IPNetwork>();

            // Bad entries are logged and skipped, so one bad line does not disable the rest.
            foreach (var network in networks) {
                try {
                    ipNetworks.Add(IPNetwork.Parse(network));
                }
                catch (Exception e) {
                    instance.Log("Unable to parse IP address bypass list item: " + network + ". It will be ignored. Exception message: " + e.Message, EventLogEntryType.Error);
                    continue;
                }
            }

            string forwardedIpAddressHeaderName = null;
            // An optional file names a server variable holding a forwarded address list. Without
            // it, the direct peer address is used.
            var forwardedIpAddressHeaderNameFile = instance.Conf.ForwardedIpAddressHeaderNameFile;
            if (File.Exists(forwardedIpAddressHeaderNameFile)) {
                try {
                    // Trimmed, so a trailing newline in the file is not part of the ServerVariables
                    // key.
                    forwardedIpAddressHeaderName = File.ReadAllText(forwardedIpAddressHeaderNameFile).Trim();
                }
                catch (Exception e) {
                    instance.Log("Unable to read " + forwardedIpAddressHeaderNameFile + ": " + e.Message, EventLogEntryType.Error);
                }
            }

            string forwardedIpAddress;
            if (!string.IsNullOrWhiteSpace(forwardedIpAddressHeaderName)) {
                var forwardedIpAddressHeaderValue = context.Request.ServerVariables[forwardedIpAddressHeaderName];
                if (string.IsNullOrWhiteSpace(forwardedIpAddressHeaderValue)) {
                    instance.Log("No value found for request header with name " + forwardedIpAddressHeaderName + ".");
                    return false;
                }
                forwardedIpAddress = forwardedIpAddressHeaderValue.Split(new[] { ',' }).Last().Trim();
            } else {
                forwardedIpAddress = context.Request.UserHostAddress;
            }


            IPAddress ipAddress;
            try {
                ipAddress = IPAddress.Parse(forwardedIpAddress);
            } catch (Exception e) {
                instance.Log("Unable to parse request context IP address " + forwardedIpAddress + ": " + e.Message, EventLogEntryType.Error);
                return false;
            }

            // Networks are tried in the sorted string order of the file entries, and the first one
            // containing the address is reported.
            var ipNetwork = ipNetworks.Find(i => i.Contains(ipAddress));
            if (ipNetwork == default(IPNetwork)) {
                return false;
            }

            instance.Log(string.Format("User {0}'s ip address {1} belongs to the network {2} specified in the bypass list. Challenge will be bypassed.", user.ToLower(), ipAddress, ipNetwork));
            return true;

        }

        /// <summary>
        /// Produces the same kind of 32-byte Base64 nonce as the challenge redirect builds inline.
        /// </summary>
        protected static string GenerateNonce() {
            var nonceBuffer = new byte[NonceSize];
            randomNumberGenerator.GetBytes(nonceBuffer);
            return Convert.ToBase64String(nonceBuffer);
        }

        private string getIframeSource() {
            // Uses the assembly of the runtime type, so a subclass in another assembly must embed
            // the snippet under this resource name.
            using (var iframeSourceStream = this.GetType().Assembly.GetManifestResourceStream("AlvoNex.Resources.iframe.html")) {
                using (var reader = new StreamReader(iframeSourceStream)) {
                    return reader.ReadToEnd();
                }
            }
        }

        private SessionToken getSessionTokenFromUri(HttpContext context) {
            var uri = new Uri(context.Request.Url.AbsoluteUri);
            // ParseQueryString decodes the value, undoing the EscapeDataString applied in the
            // challenge redirect.
            var query = HttpUtility.ParseQueryString(uri.Query);

            var queryValue = query[SessionQueryParamKey];

            if (queryValue == null) {
                // No session query parameter.
                return null;
            }

            try {
                // Uses the same age limit as the cookie. A rejected token is treated the same as
                // an absent one.
                return this.sessionTokenGenerator.Extract(queryValue, DateTime.UtcNow, TimeSpan.FromMinutes(Conf.SessionTimeoutMins));
            } catch (JsonTokenGeneratorException) {
                return null;
            }

        }
        
        private SessionToken getSessionTokenFromCookie(HttpContext context) {
            string cookieValue = null;
            if (context.Request.Cookies.AllKeys.Contains(SessionCookieName)) {
                var cookie = context.Request.Cookies.Get(SessionCookieName);
                if (cookie != null) {
                    cookieValue = cookie.Value;
                }
            }

            if (cookieValue == null) {
                // No session cookie.
                return null;
            }

            try {
                // Same lookup as GetCookieValueOrNull, followed by verification; returns null when
                // the cookie is absent or rejected.
                return this.sessionTokenGenerator.Extract(cookieValue, DateTime.UtcNow, TimeSpan.FromMinutes(Conf.SessionTimeoutMins));
            } catch (JsonTokenGeneratorException) {
                return null;
            }
        }
    }
}
