using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.sapgui_com.api;
using System.IO;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.config.ServiceLandscape;
using System.Collections.Generic;
using System.Diagnostics;
using System;

namespace com.sap.nw.nwbc.httpruntime.util
{
    /// <summary>
    /// Checks whether a back-end host answers by running niping.exe, which sits next to the SAP GUI
    /// server executable, and remembers hosts that answered.
    /// </summary>
    public class NiPing
    {
        /// <summary>
        /// One Process instance is shared by every call, so two checks running at once would both
        /// drive the same object.
        /// </summary>
        private static Process process = new Process();
        
        private static bool IsNiPingInstalled
        {
            get
            {
                // Both conditions are needed: the path is derived from the SAP GUI location, and
                // the file may still not be there.
                return NiPingExePath.IsSet() && File.Exists(NiPingExePath);
            }
        }

        private static string NiPingExePath
        {
            get
            {
                string niPingHomePath = Path.GetDirectoryName(SapguiEnvironment.SapguiServerExePath);
                // Always ends in "\niping.exe"; when the server path has no directory part, the
                // result is just that relative name.
                return niPingHomePath + @"\niping.exe";
            }
        }

        /// <summary>
        /// Contains cached(like single entry) destinations to get rid double verification for the same destination;
        /// </summary>
        private static Dictionary<string, string> CachedDestinations = new Dictionary<string, string>();

        /// <summary>
        /// Try to connect to the given target via Diag layer or to the target backend host/port, if connection via diag layer is not possible.
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public static bool TryToConnect(string target)
        {
            try
            {
                // Stays false unless the landscape knows the system ID, so the configured message
                // server is only tried when it matches the URL.
                var hostPortEquals = false;                
                SapguiUrl targetUrl = new SapguiUrl(target);
                var targetHost = RuntimeUtil.GetUrlParameterValue(target, "sap-rfc-host");
                
                Log.Verbose("Target is : " + target);

                var connectString = targetUrl.ConnectString;
                string host;
                string port;

                // Some apps defines sapRfcHost directly in the URL which then needs to be used to detect the destination host.
                if (targetHost.IsSet()) // found host directly in target URL
                {
                    Log.Verbose("Target contains sapRfcHost("+ targetHost + "), that is why use it as host for connectivity check ");
                    host = targetHost;
                    port = targetUrl.Service.IsSet() ? targetUrl.Service : targetUrl.Port;
                }
                else if (connectString.IsSet())
                {
                    Log.Verbose("Target contains connect string("+ connectString + "), that is why use it as host for connectivity check ");
                   host = connectString;
                   port = targetUrl.Service.IsSet() ? targetUrl.Service : targetUrl.Port;
                }
                else if (targetUrl.MessageServer.IsSet())
                {
                    host = targetUrl.MessageServer;
                    port = targetUrl.Service.IsSet() ? targetUrl.Service : targetUrl.Port;
                }
                else
                {
                    host = targetUrl.Host;
                    port = targetUrl.Service.IsSet() ? targetUrl.Service : targetUrl.Port;
                }

                
                
                // With no system ID the landscape cannot be asked, so only the host and port taken
                // from the URL are tried.
                if (targetUrl.SystemId == null)
                {   //no landscape support, similar to old approach
                    return TryToConnect(host, port);
                }
                // landscape support
                var messageServer = Landscape.Instance.GetMessageServerByName(targetUrl.SystemId);
                if (targetUrl.SystemId.IsSet() && messageServer != null)
                {
                    // Only the configured message server with the same host and port counts.
                    hostPortEquals = messageServer.Host.Equals(host) && messageServer.Port.Equals(port);
                }

                // Try that connection exist for configured message server
                if (hostPortEquals && TryToConnect(messageServer.Host, messageServer.Port))
                {
                    return true;
                }

                // Try that connection exist for message server defined inside the target url
                return TryToConnect(host, port);
            }
            catch (Exception e)
            {
                // Any failure, such as a URL that cannot be parsed, counts as not reachable
                // instead of being thrown.
                Log.LogException(e, "Not possible to connect via diag layer to target: " + target);
            }
            return false;
        }

        /// <summary>
        /// Default timeout is "1", passed to niping as -I; the options read "-c -H host -S port -X
        /// 9 -I 1".
        /// </summary>
        public static bool TryToConnect(string host, string port, string timeOutSeconds = "1")
        {
            string niPingArgs = "-c -H " + host + " -S " + port + " -X 9 -I " + timeOutSeconds;
            bool processStarted = false;

            // Whitespace or a quote would split or escape the command line and change the
            // arguments niping receives.
            if (!IsSafeArgument(host) || !IsSafeArgument(port) || !IsSafeArgument(timeOutSeconds))
            {
                Log.Verbose("Connectivity check by niping skipped, destination contains invalid characters");
                return false;
            }
            
            try
            {
                using (new Footprint<Ambits.HttpRuntime>())
                {
                    
                    // The cache keeps one port for each host, so a successful check on a second
                    // port replaces the first one.
                    if(CachedDestinations.ContainsKey(host) && CachedDestinations[host].Equals(port))
                    {
                        Log.Verbose("Connectivity check by niping was already done successfully, cached and not needed anymore");
                        return true;
                    }

                    if (IsNiPingInstalled)
                    {
                        Log.Verbose("NW SSO is activated by user setting and is correctly installed on this machine. Start process " + NiPingExePath +
                            " with argument " + niPingArgs + " and wait until process is exited.");

                        ProcessStartInfo startInfo = new ProcessStartInfo(NiPingExePath, niPingArgs)
                        {
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true
                        };
                        process.StartInfo = startInfo;
                        // The output is read to the end before it is examined, so this call waits
                        // until niping closes its output.
                        process.Start();
                        processStarted = true;
                        // Synchronously read the standard output of the spawned process.
                        string output = process.StandardOutput.ReadToEnd();

                        // Success is decided only by this text in the output; the exit code is
                        // never read.
                        if (output.Contains("connect to server o.k."))
                        {
                            // the result comes from the output; finally waits for the process to exit.
                            Log.Verbose("Ping was done successfully, output returns : " + output);
                            // Only successful checks are cached; a failed host is probed again on
                            // every call.
                            CachedDestinations[host] = port;
                            return true;
                        }

                        Log.Verbose("Ping by niping failed, output returns : " + output);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "Starting NiPing process failed: " + NiPingExePath + " " + niPingArgs);
            }
            finally
            {
                if(processStarted)
                {
                    Log.Verbose("NiPing process is finished.");
                    // Its output is read to the end, so it is waited for to exit; then its handle
                    // is released.
                    process.WaitForExit();
                    process.Close();
                }
                
            }
            // Also reached when niping is not installed, which makes the check report not
            // reachable.
            return false;            
        }

        private static bool IsSafeArgument(string value)
        {
            if (value == null)
            {
                return false;
            }

            foreach (char c in value)
            {
                // A null or an empty string is handled here: null is rejected, and an empty string
                // passes.
                if (char.IsWhiteSpace(c) || c == '"')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
