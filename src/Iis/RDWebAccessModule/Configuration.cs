/*
 * Extends the shared configuration with single sign-on and rendering settings. The base values are
 * fixed when the object is constructed. These five properties have public setters and are filled
 * afterwards, which ConfigurationFactory does with an object initializer.
 */
using AlvoNex.Iis;

namespace AlvoNex.Iis.RDWebAccessModule {
    public class Configuration : AlvoNex.Iis.Configuration {
        public Configuration(string logSource, string userAgent, string appPath, string logoutPath, string apiHost, string apiKey, string applicationId, byte[] secretKey, string usersChallengeFile, string groupsChallengeFile, string ipNetworkBypassFile, string forwardedIpAddressHeaderNameFile, int sessionTimeoutMins, string loginFile) : base(logSource, userAgent, appPath, logoutPath, apiHost, apiKey, applicationId, secretKey, usersChallengeFile, groupsChallengeFile, ipNetworkBypassFile, forwardedIpAddressHeaderNameFile, sessionTimeoutMins, loginFile) {}
        public bool SsoEnabled { get; set; }
        public bool ServerSideRendering { get; set; }
        public string SsoCertificateThumbprint { get; set; }
        public string SsoHost { get; set; }
        /// <summary>
        /// The factory leaves this null, along with the SSO host and thumbprint, whenever SSO is
        /// disabled.
        /// </summary>
        public byte[] SsoSecret { get; set; }
    }
}
