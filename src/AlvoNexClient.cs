namespace AlvoNex
{
    using JsonObject = System.Collections.Generic.Dictionary<string, object>;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;

    /// <summary>
    /// Client for integrating with AlvoNex.
    /// </summary>
    public class AlvoNexClient
    {
        private const int HttpTimeoutMillis = 10000;
        private const string DefaultContentType = "application/vnd.alvonex.v1+json";

        private string apiKey;
        private readonly HttpClient httpClient;
        private readonly JavaScriptSerializer jsSerializer;

        /// <summary>
        /// Creates a new <see cref="AlvoNexClient" /> with an optional user agent to
        /// include in the AlvoNex API requests.
        /// </summary>
        /// <param name="host">AlvoNex API host.</param>
        /// <param name="apiKey">AlvoNex API key.</param>
        /// <param name="userAgent">User agent.</param>
        public AlvoNexClient(string host, string apiKey, string userAgent = null)
        {
            this.apiKey = apiKey;

            // The 10-second timeout applies to each API call, including each poll in the approval
            // loop.
            httpClient = new HttpClient(new WinHttpHandler())
            {
                Timeout = TimeSpan.FromMilliseconds(HttpTimeoutMillis),
                BaseAddress = new Uri("https://" + host + "/")
            };

            // Sent as Authorization: AlvoNex key="<apiKey>". The key is inserted unescaped, so a
            // quote in it breaks the header.
            string userKey = string.Format("key=\"{0}\"", apiKey);

            httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("AlvoNex", userKey);
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue(DefaultContentType));
            if (userAgent != null)
            {
                // Add validates the value, so a malformed user agent string throws here, in the
                // constructor.
                httpClient.DefaultRequestHeaders.UserAgent.Clear();
                httpClient.DefaultRequestHeaders.Add("User-Agent", userAgent);
            }

            jsSerializer = new JavaScriptSerializer();
        }

        /// <summary>
        /// Exception thrown for errors in AlvoNex.
        /// </summary>
        public class AlvoNexException : Exception
        {
            public AlvoNexException()
            {
            }

            public AlvoNexException(string message) : base(message)
            {
            }

            public AlvoNexException(string message, Exception inner) : base(message, inner)
            {
            }
        }

        /// <summary>
        /// Exception thrown for unknown AlvoNex users.
        /// </summary>
        public class UnknownUserAlvoNexException : AlvoNexException
        {
            public UnknownUserAlvoNexException()
            {
            }

            public UnknownUserAlvoNexException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Exception thrown for AlvoNex users who doesn't have a token.
        /// </summary>
        public class NoTokenAlvoNexException : AlvoNexException
        {
            public NoTokenAlvoNexException()
            {
            }

            public NoTokenAlvoNexException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Exception thrown for invalid bypass codes.
        /// </summary>
        public class InvalidBypassCodeAlvoNexException : AlvoNexException
        {
            public InvalidBypassCodeAlvoNexException()
            {
            }

            public InvalidBypassCodeAlvoNexException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Exception thrown for invalid OTP codes.
        /// </summary>
        public class InvalidOtpAlvoNexException : AlvoNexException
        {
            public InvalidOtpAlvoNexException()
            {
            }

            public InvalidOtpAlvoNexException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Object representing a session in AlvoNex.
        /// </summary>
        public class Session
        {
            /// <summary>
            /// State of a AlvoNex session.
            /// </summary>
            public enum State
            {
                Unknown,
                Pending,
                Approved,
                Denied
            }

            public static State StateFromString(string state)
            {
                // Matching ignores case, and any unrecognized state maps to Unknown, which callers
                // treat as still undecided. A null state throws.
                switch (state.ToLower())
                {
                    case "pending":
                        return State.Pending;
                    case "approved":
                        return State.Approved;
                    case "denied":
                        return State.Denied;
                    default:
                        return State.Unknown;
                }
            }

            public static string StringFromState(State state)
            {
                switch (state)
                {
                    case State.Pending:
                        return "pending";
                    case State.Approved:
                        return "approved";
                    case State.Denied:
                        return "denied";
                    default:
                        return "unknown";
                }
            }

            public State CurrentState;
            public string Id;
        }

        /// <summary>
        /// Convenience class for dealing with the JSON serialization of AlvoNex
        /// sessions as they come in at this time.
        /// </summary>
        public class SessionJson
        {
            public string id { get; set; }
            public string state { get; set; }

            public Session ToSession()
            {
                return new Session {
                    Id = id,
                    CurrentState = Session.StateFromString(state)
                };
            }
        }

        /// <summary>
        /// Convenience class for dealing with the JSON serialization of AlvoNex
        /// errors as they come in at this time.
        /// </summary>
        private class ErrorsJson
        {
            public class ErrorJson
            {
                public string code { get; set; }
                public string message { get; set; }
            };

            public List<ErrorJson> errors;

            public ErrorsJson()
            {
                errors = new List<ErrorJson>();
            }
        };

        /// <summary>
        /// Creates a new authentication request in AlvoNex. If the
        /// <paramref name="username" /> isn't known in this application, a
        /// <see cref="UnknownUserAlvoNexException" /> will be thrown.
        /// </summary>
        /// <param name="applicationId">AlvoNex application ID.</param>
        /// <param name="username">Username.</param>
        /// <param name="bypassCode">Optional bypass code.</param>
        /// <param name="otp">Optional OTP.</param>
        /// <returns>AlvoNex session.</returns>
        /// <exception cref="UnknownUserAlvoNexException">The user was unknown.</exception>
        /// <exception cref="AlvoNexException">A generic AlvoNex error happened.</exception>
        /// <exception cref="Exception">A non-AlvoNex error happened while processing.</exception>
        public async Task<Session> CreateSession(string applicationId, string username, string bypassCode, string otp)
        {
            string requestPath = string.Format("api/applications/{0}/sessions", applicationId);

            JsonObject jsonDict = null;
            // Bypass code wins over OTP; if both are null, only the user object is sent.
            if (bypassCode != null)
            {
                jsonDict = new JsonObject()
                {
                    { "user", new Dictionary<string, string>() { { "username", username } } },
                    { "bypasscode", bypassCode }
                };
            }
            else if (otp != null)
            {
                jsonDict = new JsonObject()
                {
                    { "user", new Dictionary<string, string>() { { "username", username } } },
                    { "otp", otp }
                };
            }
            else
            {
                jsonDict = new JsonObject()
                {
                    { "user", new Dictionary<string, string>() { { "username", username } } }
                };
            }

            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, requestPath)
            {
                Content = new StringContent(jsSerializer.Serialize(jsonDict), Encoding.UTF8, DefaultContentType)
            };

            HttpResponseMessage resp = await httpClient.SendAsync(req);

            // Only 201 Created counts as success. Any other status is turned into a typed
            // exception from the error body.
            if (resp.StatusCode != HttpStatusCode.Created)
            {
                throw await createException(resp);
            }
            string content = await resp.Content.ReadAsStringAsync();
            return jsSerializer.Deserialize<SessionJson>(content).ToSession();
        }

        /// <summary>
        /// Gets the current state of a AlvoNex session.
        /// </summary>
        /// <param name="applicationId">AlvoNex application ID.</param>
        /// <param name="sessionId">AlvoNex session ID.</param>
        /// <returns>Current AlvoNex session</returns>
        /// <exception cref="AlvoNexException">A generic AlvoNex error happened.</exception>
        /// <exception cref="Exception">A non-AlvoNex error happened while processing.</exception>
        public async Task<Session> GetSession(string applicationId, string sessionId)
        {
            string requestPath = string.Format("api/applications/{0}/sessions/{1}", applicationId, sessionId);

            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, requestPath);

            HttpResponseMessage resp = await httpClient.SendAsync(req);

            if (resp.StatusCode != HttpStatusCode.OK)
            {
                // Unlike CreateSession, a failed poll carries no error detail.
                throw new AlvoNexException();
            }
            string content = await resp.Content.ReadAsStringAsync();
            return jsSerializer.Deserialize<SessionJson>(content).ToSession();
        }

        private async Task<AlvoNexException> createException(HttpResponseMessage response)
        {
            string respContent = await response.Content.ReadAsStringAsync();
            try
            {
                // Only the first error is looked at. An empty errors list throws, and the catch
                // below turns that into a generic exception with the raw body.
                ErrorsJson.ErrorJson err = jsSerializer.Deserialize<ErrorsJson>(
                    respContent).errors[0];
                if (err != null)
                {
                    switch (err.code)
                    {
                        case "api.error.notfound.token":
                            return new NoTokenAlvoNexException(err.code + ": " + err.message);
                        case "api.error.notfound.domain.user":
                            return new UnknownUserAlvoNexException(err.code + ": " + err.message);
                        case "api.error.bypasscodes.invalid":
                            return new InvalidBypassCodeAlvoNexException(err.code + ": " + err.message);
                        case "api.error.hardware.token.invalid":
                            return new InvalidOtpAlvoNexException(err.code + ": " + err.message);
                    }
                }
                else
                {
                    return new AlvoNexException("empty");
                }

                // Error codes not listed above become a generic exception carrying the raw
                // response body.
                return new AlvoNexException(respContent);
            }
            catch (Exception e)
            {
                return new AlvoNexException(respContent, e);
            }
        }
    }
}
