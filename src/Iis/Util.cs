/*
 * Builds a diagnostic user-agent string. It gives the executing assembly's name and version,
 * followed by the OS version, the runtime version and the .NET Framework 4 release number read
 * from the registry.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace AlvoNex.Iis {
    class Util {
        const string NdpRegistryKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

        public static string EnvironmentInfo() {
            return $"{Environment.OSVersion}; {Environment.Version}; {GetDotNetReleaseKey()}";
        }

        public static string UserAgent() {
            var name = Assembly.GetExecutingAssembly().GetName();
            return $"{name.Name}/{name.Version} ({EnvironmentInfo()})";
        }

        static string GetDotNetReleaseKey() {
            // The 32-bit registry view is opened explicitly, so the same key is read whether the
            // process is 32-bit or 64-bit. A missing key or Release value gives "Unknown".
            using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(NdpRegistryKey)) {
                if (ndpKey != null && ndpKey.GetValue("Release") != null) {
                    // The unboxing cast assumes Release is stored as a DWORD.
                    var releaseKey = (int)ndpKey.GetValue("Release");
                    return releaseKey.ToString();
                }
                return "Unknown";
            }
        }
    }
}
