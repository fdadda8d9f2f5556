/*
 * Builds the RD Web Access connector's Configuration from fixed constants and from values under
 * one registry key. Make reads plain values and DPAPI-protected values through a shared
 * ConfigurationUtil. It builds the text and HTML file paths under a folder in Program Files, and
 * it reads the SSO values only when the Enable SSO flag is true. Nothing is cached, so each call
 * to Make reads the registry again.
 */
using System;

using AlvoNex.Iis;

namespace AlvoNex.Iis.RDWebAccessModule {
    class ConfigurationFactory {
        const string RegistryRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\Lannomex\AlvoNex RD Web Access Connector";
        const string LogSource = "AlvoNex RD Web Access Connector";
        const string AppPath = "/RDWeb";
        const string LogoutPath = @"/RDWeb/Pages/en-US/LogOff.aspx";
        /// <summary>
        /// Static fields are set once, when the class is first used. All file paths built in Make
        /// share this folder.
        /// </summary>
        static string fileRoot = $@"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}\Cyphercor\AlvoNex RD Web Access Connector";
        static ConfigurationUtil configurationUtil = new ConfigurationUtil(RegistryRoot);

        public static Configuration Make() {
            var userAgent = Util.UserAgent();
            var apiHost = (string)configurationUtil.GetRegistryValue("API Host");
            // The protected value is raw bytes after DPAPI, so it is decoded as UTF-8 to get the
            // key text.
            var apiKey = System.Text.Encoding.UTF8.GetString((byte[])configurationUtil.GetProtectedRegistryValue("Application API Key"));
            var applicationId = (string)configurationUtil.GetRegistryValue("Application ID");
            var secretKey = (byte[])configurationUtil.GetProtectedRegistryValue("Secret");
            var usersChallengeFile = $@"{fileRoot}\users.txt";
            var groupsChallengeFile = $@"{fileRoot}\groups.txt";
            var ipNetworkBypassFile = $@"{fileRoot}\ipaddresses.txt";
            var forwardedIpAddressHeaderNameFile = $@"{fileRoot}\forwarded-ipaddress-header-name.txt";
            var loginFile = $@"{fileRoot}\alvonex.html";
            // Convert.ToBoolean(null) returns false, so a missing Enable SSO value turns SSO off.
            // A DWORD value of 0 or 1 arrives boxed as an int.
            var ssoEnabled = Convert.ToBoolean(configurationUtil.GetRegistryValue("Enable SSO"));
            string ssoHost = null;
            string ssoCertificateThumbprint = null;
            byte[] ssoSecret = null;
            if (ssoEnabled) {
                ssoHost = (string)configurationUtil.GetRegistryValue("SSO Host");
                ssoCertificateThumbprint = (string)configurationUtil.GetRegistryValue("SSO Certificate Thumbprint");
                ssoSecret = configurationUtil.GetProtectedRegistryValue("SSO Secret");
            }

            // The unboxing cast needs a DWORD value. If the value is missing, the null result
            // makes this cast throw, so Make fails.
            var sessionTimeoutMins = (int)configurationUtil.GetRegistryValue("Session Timeout");
            // Server-Side Rendering falls back to 0 when it is absent, which makes the flag false.
            return new Configuration(LogSource, userAgent, AppPath, LogoutPath, apiHost, apiKey, applicationId, secretKey, usersChallengeFile, groupsChallengeFile, ipNetworkBypassFile, forwardedIpAddressHeaderNameFile, sessionTimeoutMins, loginFile) {
                ServerSideRendering = Convert.ToBoolean(configurationUtil.GetRegistryValue("Server-Side Rendering") ?? 0),
                SsoEnabled = ssoEnabled,
                SsoHost = ssoHost,
                SsoCertificateThumbprint = ssoCertificateThumbprint,
                SsoSecret = ssoSecret
            };
        }
    }
}
