// Stand-in for a LAN test instrument with a SCPI socket (such as port 5025): listens on 127.0.0.1 at the port given on
// the command line (0 picks a free one), answers *IDN? with its identity, echoes every other query (a line ending
// in '?') and accepts commands silently. One line is one message. Prints "Listening on 127.0.0.1:<port>" when ready.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Instrument
{
    internal static class Program
    {
        private const string Identity = "Stand-in,SCPI Instrument,0,1.0";

        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port) || port < 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: Instrument <port>");
                return 2;
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\n", AutoFlush = true })
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string message = line.Trim();
                        if (message.Equals("*IDN?", StringComparison.OrdinalIgnoreCase))
                            writer.WriteLine(Identity);
                        else if (message.EndsWith("?"))
                            writer.WriteLine(message);
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
