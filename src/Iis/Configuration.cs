/*
 * Reads connector settings from a single registry key and holds them in a settings object.
 * ConfigurationUtil looks up named values under the root path given to its constructor. Its
 * protected variant expects a Base64 string and unprotects it with machine-scoped DPAPI, so it can
 * only recover data that was protected on the same machine. Configuration takes every value once,
 * in its constructor, and exposes most of them as get-only properties.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace AlvoNex.Iis {
    public class ConfigurationUtil {
        public ConfigurationUtil(string registryRoot) {
            this.registryRoot = registryRoot;
        }
        public object GetRegistryValue(string key) {
            // Passing null as the default means a missing value comes back as null rather than
            // throwing. Callers cast the boxed result to the type they expect.
            return Registry.GetValue(registryRoot, key, null);
        }
        public byte[] GetProtectedRegistryValue(string key) {
            var registryValue = (string)Registry.GetValue(registryRoot, key, null);
            // A missing value fails here with the full registry path in the message, instead of
            // failing later inside the Base64 decode or DPAPI call.
            if (registryValue == null) {
                throw new InvalidOperationException($"Registry value {registryRoot}\\{key} is null");
            }
            // No extra entropy is passed, so only the machine-scope protection guards the value.
            // Text that is not valid Base64 throws a FormatException before DPAPI runs.
            return ProtectedData.Unprotect(Convert.FromBase64String(registryValue), null, DataProtectionScope.LocalMachine);
        }
        string registryRoot;
    }

    public abstract class Configuration {
        public Configuration(string logSource, string userAgent, string appPath, string logoutPath, string apiHost, string apiKey, string applicationId, byte[] secretKey, string usersChallengeFile, string groupsChallengeFile, string ipNetworkBypassFile, string forwardedIpAddressHeaderNameFile, int sessionTimeoutMins, string loginFile) {
            LogSource = logSource;
            UserAgent = userAgent;
            AppPath = appPath;
            LogoutPath = logoutPath;
            ApiHost = apiHost;
            ApiKey = apiKey;
            ApplicationId = applicationId;
            SecretKey = secretKey;
            UsersChallengeFile = usersChallengeFile;
            GroupsChallengeFile = groupsChallengeFile;
            IpNetworkBypassFile = ipNetworkBypassFile;
            ForwardedIpAddressHeaderNameFile = forwardedIpAddressHeaderNameFile;
            SessionTimeoutMins = sessionTimeoutMins;
            LoginFile = loginFile;
        }

        public string LogSource { get; }
        public string UserAgent { get; }
        public string AppPath { get; }
        public string LogoutPath{ get; }
        public string ApiHost { get; }
        public string ApiKey { get; }
        public string ApplicationId { get; }
        public byte[] SecretKey { get; }
        public string UsersChallengeFile { get; }
        public string GroupsChallengeFile { get; }
        /// <summary>
        /// These two are public fields rather than get-only properties, so unlike their neighbours
        /// they can be reassigned after construction.
        /// </summary>
        public string IpNetworkBypassFile;
        public string ForwardedIpAddressHeaderNameFile;
        public int SessionTimeoutMins { get; }
        public string LoginFile { get; }
    }
}
