/*
 * Bridges one serial port and any number of TCP clients. Lines received from a TCP client are
 * pushed onto the serial client's input queue, and its write thread sends them to the port. Text
 * read from the port goes onto the output queue, and ServerCore's sender thread broadcasts it to
 * every live connection. The two queues are shared across threads, and each thread locks the queue
 * object itself around each access. The Rs232Client must be built first, because ServerCore and
 * each Connection take their running flag and queues from it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Collections;
using System.Configuration;
using System.IO.Ports;

namespace SolnoBex {
	/// <summary>
	/// Main program for the socket server. It opens the RS232 port client and
	/// runs the server until the serial client stops.
	/// </summary>
	class Program {
        /// <summary>
        /// Polls every ten seconds and returns once the serial client's running flag is false;
        /// every server loop ends on that same flag.
        /// </summary>
        public static void Main() {
            ServerCore serverCore = new ServerCore(Rs232Client.CreateInstance());
            while (serverCore.Running) {
                Thread.Sleep(10000);
            }
        }
	}
	
	/// <summary>
	/// The main RS232 port client. Read thread and Write thread runs as a separated thread.
	/// This is because writing and reading from RS232 port client is blocking.
	/// </summary>
	class Rs232Client {
		/// <summary>
		/// These millisecond defaults are overwritten in the constructor from app settings, and a
		/// missing or non-numeric key makes int.Parse throw, so construction fails.
		/// </summary>
		protected  int readTimeout=500;
		protected  int writeTimeout=500;
		protected  int readDelay=1000;
		protected  int writeDelay=200;
		protected  SerialPort serialPort;
		/// <summary>
		/// Input holds text waiting to be written to the port, and output holds text read from it;
		/// both are shared with ServerCore and Connection.
		/// </summary>
		protected  Queue input;
		protected  Queue output;
		protected  Thread readThread;
		protected  Thread writeThread;
		protected  bool running;

        public Rs232Client() : this(new SerialPort(), new Queue(), new Queue()) { }
        public Rs232Client(SerialPort serialPort) : this(serialPort, new Queue(), new Queue()) { }
		/// <summary>
		/// Settings are loaded before the timeouts are applied to the port, and Connect runs last,
		/// so a constructed client already has the port open and both threads started.
		/// </summary>
		public Rs232Client(SerialPort serialPort, Queue input, Queue output) {
			Rs232ClientSettings();
			this.serialPort = serialPort;
			this.serialPort.ReadTimeout = readTimeout;
			this.serialPort.WriteTimeout = writeTimeout;
			this.input = input;
			this.output = output;
			Connect();
		}
	
	   protected void Rs232ClientSettings() {
			 readTimeout = int.Parse(ConfigurationSettings.AppSettings.Get("ReadTimeout"));
			writeTimeout = int.Parse(ConfigurationSettings.AppSettings.Get("WriteTimeout"));
			   readDelay = int.Parse(ConfigurationSettings.AppSettings.Get("ReadDelay"));
			  writeDelay = int.Parse(ConfigurationSettings.AppSettings.Get("WriteDelay"));
		}

		/// <summary>
		/// The running flag is set before the threads start, since each loop exits at once if it
		/// sees false; if Open throws, neither thread is started.
		/// </summary>
		public void Connect() {
			readThread = new Thread(new ThreadStart(Read));
			writeThread = new Thread(new ThreadStart(Write));
			serialPort.Open();
			running = true;
			readThread.Start();
			writeThread.Start();
		}
		
		/// <summary>
		/// The port is closed only after both threads have finished, so neither loop touches a
		/// closed port.
		/// </summary>
		public void Disconnect() {
			running = false;
			readThread.Join();
			writeThread.Join();
			serialPort.Close();
		}

		protected void Write() {
			try {
				// Sends a bare line terminator first; a timeout on it is ignored.
				serialPort.WriteLine("");
			} catch (TimeoutException) {
			}
			while (running) {
				try {
					Thread.Sleep(writeDelay);
					if (input == null) break;
					lock (input) {
						while (input.Count > 0) {
							// Peek before Dequeue keeps a message at the head if WriteLine times
							// out, so it is retried on the next pass. The lock is held across the
							// writes, so producers block until the queue is drained.
							object message = input.Peek();
							serialPort.WriteLine(message.ToString());
							input.Dequeue();
						}
					}
				} catch (TimeoutException) {
					continue;
				}
			}
			Console.WriteLine(serialPort.PortName + ": Write thread closed!");
		}
		
		/// <summary>
		/// ReadExisting returns whatever is buffered without waiting for a newline, so one queued
		/// chunk may hold part of a line or several lines.
		/// </summary>
		protected void Read() {
			while (running) {
				try {
					if (output == null) break;
					String message = serialPort.ReadExisting();
					// Empty or whitespace-only reads are dropped, and the thread sleeps readDelay
					// before trying again.
					if (message.Trim().Length < 1) {
						Thread.Sleep(readDelay);
						continue;
					}
					lock(output) {
						output.Enqueue(message);
					}
				} catch (TimeoutException) {
					continue;
				}
			}
			Console.WriteLine(serialPort.PortName + ": Read thread closed!");
		}

        /// <summary>
        /// Starts from SerialPort's default settings and replaces each one only where the config
        /// supplies a non-blank value.
        /// </summary>
        public static Rs232Client CreateInstance() {
            SerialPort serialPort = new SerialPort();
            serialPort.PortName = GetPortName(serialPort);
            serialPort.BaudRate = GetBaudRate(serialPort);
            serialPort.DataBits = GetDataBits(serialPort);
            serialPort.StopBits = GetStopBits(serialPort);
            serialPort.Parity = GetParity(serialPort);
            serialPort.Handshake = GetHandshake(serialPort);

            return new Rs232Client(serialPort);
        }

        protected static String GetPortName(SerialPort serialPort) {
            String portName = serialPort.PortName;
            String portNameS = ConfigurationSettings.AppSettings.Get("PortName");
            if (portNameS==null || portNameS.Trim().Equals(""))
                return portName;
            return portNameS;
        }

        protected static int GetBaudRate(SerialPort serialPort) {
            int baudRate = serialPort.BaudRate;
            String baudRateS = ConfigurationSettings.AppSettings.Get("BaudRate");
            if (baudRateS==null || baudRateS.Trim().Equals(""))
                return baudRate;
            return int.Parse(baudRateS);
        }

        protected static int GetDataBits(SerialPort serialPort) {
            int dataBits = serialPort.DataBits;
            String dataBitsS = ConfigurationSettings.AppSettings.Get("DataBits");
            if (dataBitsS==null || dataBitsS.Trim().Equals(""))
                return dataBits;
            return int.Parse(dataBitsS);
        }

        protected static StopBits GetStopBits(SerialPort serialPort) {
            StopBits stopBits = serialPort.StopBits;
            String stopBitsS = ConfigurationSettings.AppSettings.Get("StopBits");
            if (stopBitsS==null || stopBitsS.Trim().Equals(""))
                return stopBits;
            // Parsing ignores case, so "one" yields StopBits.One; an unknown name throws
            // ArgumentException.
            return (StopBits)Enum.Parse(typeof(StopBits), stopBitsS, true);
        }

        protected static Parity GetParity(SerialPort serialPort) {
            Parity parity = serialPort.Parity;
            String parityS = ConfigurationSettings.AppSettings.Get("Parity");
            if (parityS==null || parityS.Trim().Equals(""))
                return parity;
            return (Parity)Enum.Parse(typeof(Parity), parityS, true);
        }

        protected static Handshake GetHandshake(SerialPort serialPort) {
            Handshake handshake = serialPort.Handshake;
            String handshakeS = ConfigurationSettings.AppSettings.Get("Handshake");
            if (handshakeS==null || handshakeS.Trim().Equals(""))
                return handshake;
            return (Handshake)Enum.Parse(typeof(Handshake), handshakeS, true);
        }

		public int ReadTimeout {
			get { return readTimeout; }
		}

		public int WriteTimeout {
			get { return writeTimeout; }
		}

		public bool Running {
			get { return running; }
		}

		public Queue Input {
			get { return input; }
		}

		public Queue Output {
			get { return output; }
		}
	}
	
	
	/// <summary>
	/// ServerCore listens to the incoming client. Whenever a connection occurs,
	/// it creates a Connection object.
	/// </summary>
    class ServerCore {
        /// <summary>
        /// These defaults are replaced from app settings in the constructor, with the same
        /// int.Parse failure on missing keys as in Rs232Client.
        /// </summary>
        protected int portNumber = 5656;
        protected int backLogSize = 20;
        protected int clientWriteFlushDelay = 200;
        protected int clientDisconnectDelay = 1000;
        protected Rs232Client serial;
        protected ArrayList connections;
        protected Socket socket;
        protected Thread addConnectionThread;
        protected Thread removeConnectionThread;
        protected Thread messageSenderThread;

        /// <summary>
        /// Listens on every IPv4 interface, and the three worker threads start only after Listen
        /// succeeds.
        /// </summary>
        public ServerCore(Rs232Client serial) {
            ServerCoreSettings();
            this.serial = serial;
            connections = new ArrayList();
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Any, portNumber));
            socket.Listen(backLogSize);
            addConnectionThread = new Thread(new ThreadStart(AddConnectionLoop));
            removeConnectionThread = new Thread(new ThreadStart(RemoveConnectionLoop));
            messageSenderThread = new Thread(new ThreadStart(MessageSender));
            addConnectionThread.Start();
            removeConnectionThread.Start();
            messageSenderThread.Start();
            Console.WriteLine("PortServer 0.1 (SolnoBex)");
        }

        protected void ServerCoreSettings() {
            portNumber = int.Parse(ConfigurationSettings.AppSettings.Get("PortNumber"));
            backLogSize = int.Parse(ConfigurationSettings.AppSettings.Get("BackLogSize"));
            clientWriteFlushDelay = int.Parse(ConfigurationSettings.AppSettings.Get("ClientWriteFlushDelay"));
            clientDisconnectDelay = int.Parse(ConfigurationSettings.AppSettings.Get("ClientDisconnectDelay"));
        }

        /// <summary>
        /// Accept blocks, so Running is rechecked only after a client arrives. The Connection is
        /// built outside the lock, and its constructor already sends the greeting.
        /// </summary>
        protected void AddConnectionLoop() {
            while (Running) {
                Socket acceptSocket = socket.Accept();
                Connection connection = new Connection(acceptSocket, this);
                Console.WriteLine("{0} is connected!", connection.ToString());
                lock (connections) {
                    AddConnection(connection);
                }
            }
        }

        /// <summary>
        /// Removes at most one dead connection per pass. The break is required because changing an
        /// ArrayList while enumerating it makes the enumerator throw. With three dead connections
        /// and a 1000 ms delay, cleanup takes about three seconds.
        /// </summary>
        protected void RemoveConnectionLoop() {
            while (Running) {
                Thread.Sleep(clientDisconnectDelay);
                lock (connections) {
                    foreach (Connection connection in connections) {
                        if (!connection.Running) {
                            Console.WriteLine("{0} is disconnected!", connection.ToString());
                            RemoveConnection(connection);
                            break;
                        }
                    }
                }
            }
        }
        protected void AddConnection(Connection connection) {
            connections.Add(connection);
        }

        protected void RemoveConnection(Connection connection) {
            connections.Remove(connection);
        }

        /// <summary>
        /// Dequeues one chunk per delay, so a 200 ms delay caps the broadcast at five chunks a
        /// second. The continue inside the lock still releases it. The output lock is dropped
        /// before the socket writes, so the serial read thread is not held up by slow clients.
        /// </summary>
        protected void MessageSender() {
            while (Running) {
                Thread.Sleep(clientWriteFlushDelay);
                object message;
                lock (Output) {
                    if (Output.Count < 1)
                        continue;
                    message = Output.Dequeue();
                }
                lock (connections) {
                    foreach (Connection connection in connections) {
                        if (connection.Running) {
                            connection.Write(message.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// These pass-throughs hand the serial client's queues to connections and the sender, so
        /// all threads lock the same objects.
        /// </summary>
        public Queue Input {
            get { return serial.Input; }
        }

        public Queue Output {
            get { return serial.Output; }
        }

        public bool Running {
            get { return serial.Running; }
        }
    }
	

	/// <summary>
	/// For each incoming connection, this class runs a read thread.
	/// </summary>
	class Connection {
		protected string info;
		/// <summary>
		/// Starts as the server's running state, then tracks only this socket's read loop.
		/// </summary>
		protected bool running;
		protected StreamReader reader;
		protected StreamWriter writer;
		protected Socket socket;
		protected Queue input;
		protected Thread readThread;
		
		public Connection(Socket socket, ServerCore serverCore) {
			this.socket = socket;
			info = socket.RemoteEndPoint.ToString();
			running = serverCore.Running;
			input = serverCore.Input;
			reader = GetSocketReader();
            writer = GetSocketWriter();
			readThread = new Thread(new ThreadStart(Read));
			readThread.Start();
            Write("PortServer 0.1 (SolnoBex)");
		}

		/// <summary>
		/// The reader's stream does not own the socket, but the writer's does, so closing the
		/// writer also closes the socket.
		/// </summary>
		protected StreamReader GetSocketReader() {
			return new StreamReader(new NetworkStream(socket,false));
		}

		protected StreamWriter GetSocketWriter() {
            return new StreamWriter(new NetworkStream(socket, true));
		}

		/// <summary>
		/// A null from ReadLine means the stream ended, and an IOException is handled the same way.
		/// The finally clears running, so the cleanup loop drops this connection and the sender
		/// skips it. It also nulls the writer, which makes Write a no-op.
		/// </summary>
		protected void Read() {
			try {
				while (running) {
					string message = null;
					try {
						message = reader.ReadLine();
					} catch (IOException) {
						message = null;
					}
					if (message==null) break;
					message = removeHandshake(message);
					lock(input) {
						input.Enqueue(message);
					}
				}
			} finally {
				running = false;
				writer.Close();
				writer = null;
				reader = null;
			}
		}

		/// <summary>
		/// While the text starts with two '?' bytes and has more than two bytes, its first three
		/// characters are cut off. For example, "??x??yhi" becomes "??yhi", then "hi", and "???"
		/// becomes "". Encoding.ASCII turns non-ASCII characters into '?', so those characters
		/// count as '?' here.
		/// </summary>
		protected string removeHandshake(string message) {
			byte[] bytes = Encoding.ASCII.GetBytes(message);
			while (bytes.Length > 2 && (bytes[0]=='?' && bytes[1]=='?')) {
				message = (message.Length>3) ? message.Substring(3) : "";
				bytes = Encoding.ASCII.GetBytes(message);
			}
			return message;
		}

		public void Write(string message) {
			// The field is copied to a local so that Read's finally nulling it cannot cause a null
			// dereference between the check and the write.
			StreamWriter writer = this.writer;
			if (writer == null) return;
			try {
				writer.WriteLine(message);
				writer.Flush();
			} catch (IOException) {
			} catch (ObjectDisposedException) {
			}
		}
		
		public void Announce(string message) {
			Write("Server Announcement: " + message);
		}

		public bool Running {
			get { return running; }
		}

        /// <summary>
        /// Returns the remote endpoint text captured at construction, which stays available after
        /// the socket is closed.
        /// </summary>
        public override string ToString() {
            return info;
        }
	}
}
