using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AlvoNex.IisModuleLib.Tokens;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvoNex.Tests {
    /// <summary>
    /// The connector as stubs/start runs it: Mono's ASP.NET behind nginx on https://localhost:8443,
    /// with the settings the installer stand-in writes.
    /// </summary>
    static class Host {
        public const string Url = "https://localhost:8443";
        public const string Pages = Url + "/RDWeb/Pages";
        /// <summary>The Pages application mounted again at the site root.</summary>
        public const string Root = "https://localhost:8444";
        public const string Connector = "/Cyphercor/AlvoNex RD Web Access Connector";
        public static readonly byte[] Secret = Encoding.UTF8.GetBytes("demo-secret");
        public static readonly byte[] ApiKey = Encoding.UTF8.GetBytes("demo-api-key");
        public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
        static readonly string[] AdministratorFiles = { "users.txt", "groups.txt", "ipaddresses.txt", "forwarded-ipaddress-header-name.txt" };
        static string running;

        static string FindRepo(string dir) => File.Exists(Path.Combine(dir, "stubs", "start")) ? dir : FindRepo(Path.GetDirectoryName(dir));

        /// <summary>
        /// Restarts the connector unless it already runs with these settings and challenge lists
        /// (the connector reads the lists once a minute at most).
        /// </summary>
        public static void Start(string sso = "on", string ssr = "off", params string[] lists) {
            var settings = string.Join("|", new[] { sso, ssr }.Concat(lists));
            if (settings == running) {
                return;
            }
            Directory.CreateDirectory(Connector);
            foreach (var file in AdministratorFiles) {
                File.Delete(Path.Combine(Connector, file));
            }
            for (var i = 0; i < lists.Length; i += 2) {
                File.WriteAllText(Path.Combine(Connector, lists[i]), lists[i + 1]);
            }
            var start = new ProcessStartInfo("bash", Path.Combine(Repo, "stubs", "start")) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["SSO"] = sso;
            start.EnvironmentVariables["SSR"] = ssr;
            using (var process = Process.Start(start)) {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            running = settings;
        }

        /// <summary>
        /// Writes an administrator file for one test; Dispose removes it.
        /// </summary>
        public static IDisposable AdministratorFile(string name, string text) {
            File.WriteAllText(Path.Combine(Connector, name), text);
            return new Removal(Path.Combine(Connector, name));
        }

        sealed class Removal : IDisposable {
            readonly string path;
            public Removal(string path) { this.path = path; }
            public void Dispose() => File.Delete(path);
        }

        public static HttpClient Client(CookieContainer cookies) =>
            new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies }) { BaseAddress = new Uri(Url) };

        /// <summary>
        /// Signs in to the RD Web stand-in's login page, as a browser does.
        /// </summary>
        public static async Task<CookieContainer> SignIn(string user, CookieContainer cookies = null, string pages = Pages) {
            cookies = cookies ?? new CookieContainer();
            var response = await Client(cookies).PostAsync(pages + "/en-US/login.aspx",
                new FormUrlEncodedContent(new[] { Pair("DomainUserName", user), Pair("UserPass", "password") }));
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            return cookies;
        }

        /// <summary>
        /// A client that signs in with Basic authentication, as the feed applications take it.
        /// </summary>
        public static HttpClient BasicClient(string user, CookieContainer cookies) {
            var client = Client(cookies);
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":password")));
            return client;
        }

        /// <summary>
        /// Adds an authenticated session cookie as the connector issues it after a login.
        /// </summary>
        public static CookieContainer WithSession(this CookieContainer cookies, string user, DateTime? issued = null) {
            var token = new SessionTokenGenerator(Secret).Generate(new SessionToken(user, true, null), issued ?? DateTime.UtcNow);
            cookies.Add(new Uri(Url), new Cookie("ALVONEX_SESSION", token));
            return cookies;
        }

        public static System.Collections.Generic.KeyValuePair<string, string> Pair(string key, string value) =>
            new System.Collections.Generic.KeyValuePair<string, string>(key, value);

        /// <summary>
        /// All entries of the AlvoNex event log, as Mono's local event log files keep them.
        /// </summary>
        public static string EventLog() =>
            string.Join("\n", Directory.GetFiles(Path.Combine(Repo, ".host", "eventlog", "AlvoNex"), "*.log").Select(File.ReadAllText));

        public static string Location(this HttpResponseMessage response) => response.Headers.Location?.ToString();
    }
}
