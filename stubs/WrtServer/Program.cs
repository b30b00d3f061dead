// Stand-in for the WRT capture server, which drives a device's firmware tracing
// and is not available here. It only prints each command it receives and answers
// it with one line naming that command: no capture logic, no dump files.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace WrtServer {
    class Server {
        private const string SERVER_ADDRESS_DEFAULT = "127.0.0.1";
        private const ushort SERVER_PORT_DEFAULT = 555;

        static void Main(string[] args) {
            string address = SERVER_ADDRESS_DEFAULT;
            ushort port = SERVER_PORT_DEFAULT;

            for (int i = 0; i + 1 < args.Length; i += 2) {
                if (args[i] == "-a" || args[i] == "--address") {
                    address = args[i + 1];
                } else if (args[i] == "-p" || args[i] == "--port") {
                    port = ushort.Parse(args[i + 1]);
                }
            }

            var listener = new TcpListener(IPAddress.Parse(address), port);

            listener.Start();
            Console.WriteLine("WRT server stand-in listening on " + listener.LocalEndpoint);

            while (true) {
                using (TcpClient client = listener.AcceptTcpClient()) {
                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream);
                    var writer = new StreamWriter(stream);
                    string command;

                    writer.AutoFlush = true;

                    while ((command = reader.ReadLine()) != null) {
                        Console.WriteLine("Received: " + command);
                        writer.Write("OK " + command + "\n");
                    }
                }
            }
        }
    }
}
