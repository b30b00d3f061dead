/*
 * Wraps one IPv4 TCP connection to a command server. The constructor and the two-argument Connect
 * both go through Configure, which builds a new socket and endpoint from an address string and
 * port. Connect opens the socket, Send writes one command and then waits for the reply, and
 * Disconnect closes the socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WRTCli {
    class Client {
        /// <summary>
        /// Size of the receive buffer, so Send reads at most 512 bytes of each reply.
        /// </summary>
        private const uint CLIENT_BUFFER_LENGTH = 512;
        public const string SERVER_ADDRESS_DEFAULT = "127.0.0.1";
        public const ushort SERVER_PORT_DEFAULT = 555;

        private string ServerAddress;
        private IPEndPoint ServerEndpoint;
        private ushort ServerPort;
        private Socket ServerSocket;

        public Client(
            string address = SERVER_ADDRESS_DEFAULT,
            ushort port = SERVER_PORT_DEFAULT
        ) {
            Configure(address, port);
        }

        /// <summary>
        /// IPAddress.Parse needs a literal IP address, so a host name throws here with no DNS
        /// lookup. The socket is created as InterNetwork, which means IPv4.
        /// </summary>
        private void Configure(string address, ushort port) {
            this.ServerAddress = address;
            this.ServerPort = port;

            this.ServerSocket = new Socket(
                AddressFamily.InterNetwork,
                SocketType.Stream,
                ProtocolType.Tcp
            );

            this.ServerEndpoint = new IPEndPoint(
                IPAddress.Parse(this.ServerAddress),
                port
            );
        }

        public void Connect() {
            this.ServerSocket.Connect(this.ServerEndpoint);
        }

        public void Connect(string address, ushort port) {
            Configure(address, port);
            this.ServerSocket.Connect(this.ServerEndpoint);
        }

        public void Disconnect() {
            this.ServerSocket.Close();
        }

        public void Send(string command) {
            byte[] buffer = null;

            // Encoding.Default is used, so the bytes sent depend on the runtime's default
            // encoding.
            buffer = Encoding.Default.GetBytes(command);

            this.ServerSocket.Send(buffer);

            buffer = new byte[CLIENT_BUFFER_LENGTH];

            // Blocks until the server sends data or closes the connection. Only the first chunk is
            // read, and it is not handed back to the caller.
            this.ServerSocket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
        }
    };
}
