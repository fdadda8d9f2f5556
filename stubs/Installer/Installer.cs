// Stand-in for the connector's installer: writes the settings that ConfigurationFactory.Make reads
// into the registry (Mono keeps HKLM in /etc/mono/registry), protecting the keys with DPAPI in
// machine scope, and copies the login page into the connector folder.
// Usage: AlvoNex.Installer.exe <API host> <application id> <API key> <secret> <session timeout
// minutes> <SSO on|off> <SSO host> <SSO certificate thumbprint> <SSO secret>
// <server-side rendering on|off> <alvonex.html> <connector folder>
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AlvoNex.Installer {
    static class Program {
        static void Main(string[] args) {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lannomex\AlvoNex RD Web Access Connector")) {
                key.SetValue("API Host", args[0]);
                key.SetValue("Application ID", args[1]);
                key.SetValue("Application API Key", Protect(args[2]));
                key.SetValue("Secret", Protect(args[3]));
                key.SetValue("Session Timeout", int.Parse(args[4]), RegistryValueKind.DWord);
                key.SetValue("Enable SSO", args[5] == "on" ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("SSO Host", args[6]);
                key.SetValue("SSO Certificate Thumbprint", args[7]);
                key.SetValue("SSO Secret", Protect(args[8]));
                key.SetValue("Server-Side Rendering", args[9] == "on" ? 1 : 0, RegistryValueKind.DWord);
            }
            Directory.CreateDirectory(args[11]);
            File.Copy(args[10], Path.Combine(args[11], "alvonex.html"), true);
        }

        static string Protect(string value) {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine));
        }
    }
}
