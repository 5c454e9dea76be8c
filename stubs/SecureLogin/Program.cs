// Stand-in for the secure-login (sign-in) client that the runtime starts with --login before a
// logon and waits for. It records that it ran (one line appended to the file named by the
// environment variable HTTPRUNTIME_SECURELOGIN_LOG, else sbus.log beside it) and exits 0.
// `sbus.exe --install [VERSION]` does the installer's part: it registers the install path (the
// folder above its own bin folder) and the version under HKLM SOFTWARE\SAP\SecureLogin.
using System;
using System.IO;

namespace SecureLoginStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string exe = typeof(Program).Assembly.Location;
            if (args.Length > 0 && args[0] == "--install")
            {
                string installPath = Path.GetDirectoryName(Path.GetDirectoryName(exe));
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SAP\SecureLogin"))
                {
                    key.SetValue("InstallPath32", installPath);
                    key.SetValue("CurrentVersion", args.Length > 1 ? args[1] : "3.0.0.0.0");
                }
                Console.WriteLine("registered " + installPath);
                return 0;
            }
            string log = Environment.GetEnvironmentVariable("HTTPRUNTIME_SECURELOGIN_LOG") ?? Path.Combine(Path.GetDirectoryName(exe), "sbus.log");
            File.AppendAllText(log, DateTime.Now.ToString("s") + " sbus " + string.Join(" ", args) + Environment.NewLine);
            Console.WriteLine("[secure login] signed in (" + string.Join(" ", args) + ")");
            return 0;
        }
    }
}
