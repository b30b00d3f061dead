/*
 * Command-line front end that parses flags into a server address, port, command and optional
 * configuration path. It then opens a Client and sends a fixed sequence of text commands for start
 * or stop. Parsing is a small state machine: a flag sets the mode, and the next non-empty argument
 * is taken as that flag's value. Every message is echoed to the console and appended to a log
 * file, which is opened only when arguments are given. Exceptions in the network phase are caught
 * and logged, so the session-end line is still written.
 */
using System;
using System.IO;

namespace WRTCli {
    class App {
        /// <summary>
        /// Says what the next argument supplies. Undefined means the next argument must be a flag.
        /// </summary>
        private enum WrtCliArgMode {
            Undefined = 0,
            Address,
            Command,
            Input,
            Port
        };
        /// <summary>
        /// Stays Undefined until -c receives start or stop, and Main refuses to connect while it is
        /// Undefined.
        /// </summary>
        private enum WrtCliCmd {
            Undefined = 0,
            Start,
            Stop
        };
        private const string WRTCLI_LOG_FILE = "wrtcli.log";
        private const string WRTCLI_USAGE = "wrtcli [-a|--address ADDR][-p|--port PORT] -c|--command [start [-i|--input CONFIG]|stop]";
        private const char WRTCLI_ARG_DELIMETER = '-';
        private const string WRTCLI_ARG_ADDRESS = "a";
        private const string WRTCLI_ARG_ADDRESS_LONG = "address";
        private const string WRTCLI_ARG_COMMAND = "c";
        private const string WRTCLI_ARG_COMMAND_LONG = "command";
        private const string WRTCLI_ARG_INPUT = "i";
        private const string WRTCLI_ARG_INPUT_LONG = "input";
        private const string WRTCLI_ARG_PORT = "p";
        private const string WRTCLI_ARG_PORT_LONG = "port";
        private const string WRTCLI_CMD_START = "start";
        private const string WRTCLI_CMD_STOP = "stop";
        /// <summary>
        /// Wire commands, each sent with a trailing newline. Start sends clear and then start; stop
        /// sends stop and then capture.
        /// </summary>
        private const string WRTCLI_NET_CMD_CAPTURE = "wrt capture_dump";
        private const string WRTCLI_NET_CMD_CLEAR = "wrt clear_buffer";
        private const string WRTCLI_NET_CMD_START = "bt fw_trace_start";
        private const string WRTCLI_NET_CMD_STOP = "wrt stop_collecting";

        /// <summary>
        /// hh is the 12-hour clock, so the tt designator is what separates morning from afternoon.
        /// The same line goes to both the console and the log.
        /// </summary>
        private static void LogToFile(StreamWriter stream, string message) {
            string log = "[" + string.Format("{0:yyyy-MM-dd_hh-mm-ss-tt}", DateTime.Now) + "] " + message;
            
            Console.WriteLine(log);
            stream.WriteLine(log);
        }

        /// <summary>
        /// Clear and start share one connection, and it is closed in finally even if a send throws.
        /// An exception from Connect itself propagates before the try is entered.
        /// </summary>
        private static void SendStart(StreamWriter logFile, Client client, string configuration) {
            string command = WRTCLI_NET_CMD_START;

            client.Connect();

            try {
                LogToFile(logFile, "Clearing old captures. Command: " + WRTCLI_NET_CMD_CLEAR);
                client.Send(WRTCLI_NET_CMD_CLEAR + "\n");

                // An empty configuration sends the bare start command. A path such as cfg.xml
                // gives 'bt fw_trace_start -config cfg.xml'.
                if (configuration.Length > 0) {
                    command += " -config " + configuration;
                }

                LogToFile(logFile, "Starting capture. Command: " + command);
                client.Send(command + "\n");
            } finally {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Stop is sent before capture over a single connection, which is closed in finally.
        /// </summary>
        private static void SendStop(StreamWriter logFile, Client client) {
            client.Connect();

            try {
                LogToFile(logFile, "Stopping capture. Command: " + WRTCLI_NET_CMD_STOP);
                client.Send(WRTCLI_NET_CMD_STOP + "\n");

                LogToFile(logFile, "Capturing dump. Command: " + WRTCLI_NET_CMD_CAPTURE);
                client.Send(WRTCLI_NET_CMD_CAPTURE + "\n");
            } finally {
                client.Disconnect();
            }
        }

        static void Main(string[] args) {
            string configuration = "";
            string address = Client.SERVER_ADDRESS_DEFAULT;
            string argument = "";
            ushort port = Client.SERVER_PORT_DEFAULT;
            WrtCliCmd command = WrtCliCmd.Undefined;
            WrtCliArgMode mode = WrtCliArgMode.Undefined;

            // With no arguments only the usage line is printed, and this happens before the log
            // file exists.
            if (args.Length == 0) {
                Console.WriteLine(WRTCLI_USAGE);
                return;
            }

            // true appends to wrtcli.log in the working directory. AutoFlush writes each line out
            // at once, so lines already logged reach the file even on the early returns below.
            var logFile = new StreamWriter(WRTCLI_LOG_FILE, true);

            logFile.AutoFlush = true;

            LogToFile(logFile, "WRTCli Session started");

            // A repeated flag simply overwrites its earlier value. For example, '-p 8080 --command
            // stop' sets Port, parses 8080, sets Command, then takes stop.
            foreach (string arg in args) {
                argument = arg;

                // Empty arguments are skipped without touching mode, so a flag's value may come
                // after an empty argument.
                if (argument.Length == 0) {
                    continue;
                }

                switch (mode) {
                    case WrtCliArgMode.Address: {
                        // Values are taken verbatim, even ones starting with '-'. The address is
                        // checked only later, by IPAddress.Parse inside the try.
                        address = argument;
                        mode = WrtCliArgMode.Undefined;

                        break;
                    }

                    case WrtCliArgMode.Command: {
                        // Only the exact lowercase words start and stop are accepted.
                        if (argument == WRTCLI_CMD_START) {
                            command = WrtCliCmd.Start;
                        } else if (argument == WRTCLI_CMD_STOP) {
                            command = WrtCliCmd.Stop;
                        } else {
                            Console.WriteLine(WRTCLI_USAGE);
                            LogToFile(logFile, "Invalid command: " + arg);

                            return;
                        }

                        mode = WrtCliArgMode.Undefined;

                        break;
                    }

                    case WrtCliArgMode.Input: {
                        configuration = argument;
                        mode = WrtCliArgMode.Undefined;

                        break;
                    }

                    case WrtCliArgMode.Port: {
                        // TryParse rejects anything non-numeric or outside 0 to 65535, such as
                        // 70000 or -1.
                        if (!ushort.TryParse(argument, out port)) {
                            Console.WriteLine(WRTCLI_USAGE);
                            LogToFile(logFile, "Invalid port: " + arg);

                            return;
                        }

                        mode = WrtCliArgMode.Undefined;

                        break;
                    }

                    default: {
                        // In Undefined mode the argument must be a flag: one dash for a single
                        // letter, two dashes for a long name.
                        if (argument[0] != WRTCLI_ARG_DELIMETER) {
                            Console.WriteLine(WRTCLI_USAGE);
                            LogToFile(logFile, "Invalid flag: " + arg);

                            return;
                        }

                        // Strips the first dash. A bare '-' leaves nothing and is rejected just
                        // below.
                        argument = argument.Substring(1);

                        if (argument.Length == 0) {
                            Console.WriteLine(WRTCLI_USAGE);
                            LogToFile(logFile, "Invalid flag: " + arg);

                            return;
                        }

                        // A second dash selects the long names. '-address' with one dash falls to
                        // the short branch and is unsupported, and '---port' keeps a dash and also
                        // fails.
                        if (argument[0] == WRTCLI_ARG_DELIMETER) {
                            argument = argument.Substring(1);

                            if (argument.Length == 0) {
                                Console.WriteLine(WRTCLI_USAGE);
                                LogToFile(logFile, "Invalid long flag: " + arg);

                                return;
                            }

                            if (argument == WRTCLI_ARG_ADDRESS_LONG) {
                                mode = WrtCliArgMode.Address;
                            } else if (argument == WRTCLI_ARG_COMMAND_LONG) {
                                mode = WrtCliArgMode.Command;
                            } else if (argument == WRTCLI_ARG_INPUT_LONG) {
                                mode = WrtCliArgMode.Input;
                            } else if (argument == WRTCLI_ARG_PORT_LONG) {
                                mode = WrtCliArgMode.Port;
                            } else {
                                Console.WriteLine(WRTCLI_USAGE);
                                LogToFile(logFile, "Unsupported long flag: " + arg);

                                return;
                            }
                        } else {
                            if (argument == WRTCLI_ARG_ADDRESS) {
                                mode = WrtCliArgMode.Address;
                            } else if (argument == WRTCLI_ARG_COMMAND) {
                                mode = WrtCliArgMode.Command;
                            } else if (argument == WRTCLI_ARG_INPUT) {
                                mode = WrtCliArgMode.Input;
                            } else if (argument == WRTCLI_ARG_PORT) {
                                mode = WrtCliArgMode.Port;
                            } else {
                                Console.WriteLine(WRTCLI_USAGE);
                                LogToFile(logFile, "Unsupported flag: " + arg);

                                return;
                            }
                        }

                        break;
                    }
                }
            }

            // A trailing flag with no value leaves mode set. argument then holds that flag with
            // its dashes stripped, so '-c start -p' logs 'p'.
            if (mode != WrtCliArgMode.Undefined) {
                Console.WriteLine(WRTCLI_USAGE);
                LogToFile(logFile, "Missing flag parameter: " + argument);

                return;
            }

            // Input without -c passes parsing but stops here. Input given with stop is parsed but
            // never used.
            if (command == WrtCliCmd.Undefined) {
                Console.WriteLine(WRTCLI_USAGE);
                LogToFile(logFile, "Missing command!");

                return;
            }

            // Failures from parsing the address, connecting, sending or receiving are logged with
            // a stack trace. Main still returns normally afterwards.
            try {
                LogToFile(
                    logFile, "Server: " + address + ":" + port + ", Command: " + command
                );

                var client = new Client(address, port);

                switch (command) {
                    case WrtCliCmd.Start: {
                        SendStart(logFile, client, configuration);

                        break;
                    }

                    case WrtCliCmd.Stop: {
                        SendStop(logFile, client);

                        break;
                    }

                    // After the Undefined check only Start and Stop reach this switch. Any other
                    // value is reported through the catch below.
                    default: {
                        throw new Exception("Unsupported command: " + command);
                    }
                }

                LogToFile(logFile, "Success!");
            } catch (Exception exception) {
                LogToFile(logFile, exception.ToString());
            }

            LogToFile(logFile, "WRTCli Session ended");
            // Closes the log only after the session-end line has been written.
            logFile.Close();
        }
    }
}
