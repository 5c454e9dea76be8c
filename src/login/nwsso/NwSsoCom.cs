/*
 * Detects an installed secure login client and starts it with --login, blocking until it exits.
 * The executable path comes from a machine-level environment variable, or else from an install
 * directory found in HKLM. The version comes from an HKLM string, and both values are read through
 * the wrapped registry helper. IsNwSsoInstalled caches the path in ExePath and requires the
 * version to reach the minimum. While isUnitTest is set, the path and version getters return the
 * static ExePath and CurrentVersion fields instead of reading the machine.
 */
namespace com.sap.nw.nwbc.httpruntime.login.nwsso {
    using System;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.Win32;
    using com.sap.nw.nwbc.util;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Text;

    using com.sap.nw.nwbc.util.trace;

    public class NwSsoCom {
        internal const string Exename = "sbus.exe";
        internal const string Subpath = "bin";
        private const string Arguments = "--login";
        private const int NwSsoMinVersion = 2001; // Murcia = 2001

        internal static string ExePath;
        internal static int CurrentVersion;
        internal static bool isUnitTest = false;


        public static bool IsNwSsoInstalled {
            get {
                // The path is looked up only while ExePath is unset and is reused after that, but
                // the version is read again on every call.
                if (!ExePath.IsSet()) ExePath = NwSsoExePath;
                return ExePath.IsSet() && NwSsoCurVersion >= NwSsoMinVersion;
            }
        }

        public static void StartAndWaitForNwSsoProcess() {
            try {
                using (new Footprint<com.sap.nw.nwbc.util.trace.ambit.Ambits.HttpRuntime>()) {
                    // If the client is not installed, nothing runs and nothing is logged.
                    if (IsNwSsoInstalled) {
                        Log.Verbose("NW SSO is activated by user setting and is correctly installed on this machine. Start process " + ExePath+ " with argument --login and wait until process is exited.");
                        var psi = new ProcessStartInfo(ExePath, Arguments);
                        using (var proc = Process.Start(psi))
                            proc.WaitForExit();
                        Log.Verbose("NW SSO process is finished.");
                    }
                }
            } catch (Exception e) {
                Log.LogException(e, "Starting NW SSO process failed: " + NwSsoExePath + " --login");
            }
        }

        internal static string NwSsoExePath {
            get {
                if(isUnitTest) return ExePath;
   
                string exePath = null;

                // #1 search environment variable
                string nwssoComEnv = Environment.GetEnvironmentVariable("NWSSO_COM", EnvironmentVariableTarget.Machine);
                if (nwssoComEnv.IsSet()) {
                    exePath = nwssoComEnv;
                    if(exePath.IsSet()) Log.Verbose("Found value of environment variable to start NW SSO: ", nwssoComEnv);
                }

                // The environment variable takes precedence and is used as the full executable
                // path. Only when it is unset is the registry consulted, and sbus.exe is then
                // appended to the directory found there.
                if (!exePath.IsSet()) {
                    // #2 search HKLM
                    exePath = NwSsoDir;
                    if (exePath.IsSet()) {
                        exePath = System.IO.Path.Combine(exePath, Exename);
                        Log.Verbose("Found NW SSO path from HKLM: ", exePath);
                    }
                }

                return exePath;
            }
        }

        internal static string NwSsoDir {
            get {
                var registry = new com.sap.nw.nwbc.util.Registry(Microsoft.Win32.Registry.LocalMachine, true);

                // check 64bit
                string dir = registry.GetString(@"SOFTWARE\SAP\SecureLogin", @"InstallPath32");

                //check 32bit
                if (!dir.IsSet()) dir = registry.GetString(@"SOFTWARE\Wow6432Node\SAP\SecureLogin", @"InstallPath32");

                // The bin subfolder is appended, with a backslash added only when one is missing,
                // so "C:\SL" and "C:\SL\" both become "C:\SL\bin".
                if (dir.IsSet()) {

                    int lastIndex = dir.Length - 1;       
                    if (dir[lastIndex] == '\\') dir += Subpath;
                    else {
                        dir += @"\" + Subpath;
                    }
                }

                return dir;
            }
        }

        internal static int NwSsoCurVersion {
            get {
                if (isUnitTest) return CurrentVersion;

	            var registry = new com.sap.nw.nwbc.util.Registry(Microsoft.Win32.Registry.LocalMachine, true);

                // check 64bit
                string ver = registry.GetString(@"SOFTWARE\SAP\SecureLogin", @"CurrentVersion");

                //check 32bit
                if (!ver.IsSet()) ver = registry.GetString(@"SOFTWARE\Wow6432Node\SAP\SecureLogin", @"CurrentVersion");

                return ConvertHklmVersionToInt32(ver);
            }
        }

        /// <summary>
        /// Cuts the string at the last dot, removes the remaining dots and parses, so "2.0.0.1.57"
        /// becomes "2001"; null, unset or unparsable input yields 0, which fails the minimum check.
        /// </summary>
        internal static int ConvertHklmVersionToInt32(string strVersion) {
            int iVersion = 0;
            if (!string.IsNullOrEmpty(strVersion) && strVersion.IsSet()) {
                int index = strVersion.LastIndexOf(".");
                if (index >= 0) strVersion = strVersion.Substring(0, index);
                strVersion = strVersion.Replace(".", "");
                try {
                    iVersion = Convert.ToInt32(strVersion);
                } catch (Exception e) {
                    Log.LogException(e, "trying to convert NWSSO version from string to integer: " + strVersion);
                }
            }

            return iVersion;
        }
    }
}
