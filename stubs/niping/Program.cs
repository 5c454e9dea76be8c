// Stand-in for the GUI client's network ping tool (niping), which the runtime runs beside the GUI
// client's server executable: with -c -H HOST -S PORT it opens a TCP connection to HOST:PORT and
// prints "connect to server o.k." on success, an error line otherwise. Other options are ignored.
using System;
using System.Net.Sockets;

namespace NiPingStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string host = null, port = null;
            bool client = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-c") client = true;
                else if (args[i] == "-H" && i + 1 < args.Length) host = args[++i];
                else if (args[i] == "-S" && i + 1 < args.Length) port = args[++i];
            }
            if (!client || host == null || !int.TryParse(port, out int number))
            {
                Console.WriteLine("*** ERROR => usage: niping -c -H host -S port");
                return 2;
            }
            try
            {
                using (var tcp = new TcpClient())
                {
                    if (!tcp.ConnectAsync(host, number).Wait(5000)) throw new TimeoutException("timeout");
                    Console.WriteLine("connect to server o.k.");
                    return 0;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("*** ERROR => NiPConnect: connect to " + host + ":" + number + " failed: " + (e.GetBaseException().Message));
                return 1;
            }
        }
    }
}
