/*
 * These xUnit tests run a real server over a socat pair of pseudo-terminals. The server's
 * Rs232Client opens one end as its serial port, and the tests read and write the other end as a
 * plain file, acting as the device. One ServerFixture is shared by every test in the "server"
 * collection. It sends Console.Out into a StringWriter, so tests can poll Printed with Until for
 * the server's messages. TCP clients connect on loopback and read the greeting, then check that
 * lines travel from client to device and from device to every client. Some tests build their own
 * Connection, or an Rs232Client on a second cable, to test it alone.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolnoBex {
	/// <summary>
	/// One server for all tests, built as Program.Main builds it, on a socat cable
	/// whose device end the tests open as a file. The console is kept in Log.
	/// </summary>
	public class ServerFixture : IDisposable {
		/// <summary>
		/// int.Parse throws on a missing or non-numeric setting, so the fixture's type
		/// initialization fails before any test runs.
		/// </summary>
		public static readonly string PortName = ConfigurationSettings.AppSettings.Get("PortName");
		public static readonly int PortNumber = int.Parse(ConfigurationSettings.AppSettings.Get("PortNumber"));
		public readonly StringWriter Log = new StringWriter();
		public readonly StreamReader Device;
		public readonly StreamWriter DeviceWriter;
		internal readonly ServerCore Server;
		internal Rs232Client serial;
		protected Process cable;

		public ServerFixture() {
			// Console is redirected before the server is made, so the greeting and connect
			// messages it prints land in Log.
			Console.SetOut(Log);
			cable = Cable(PortName);
			// Both handles open the same device link, and FileShare.ReadWrite is what lets the
			// second open succeed while the first is held.
			Device = new StreamReader(new FileStream(PortName + ".device", FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
			DeviceWriter = new StreamWriter(new FileStream(PortName + ".device", FileMode.Open, FileAccess.Write, FileShare.ReadWrite));
			// Without AutoFlush, WriteLine output would stay buffered and the clients waiting in
			// Line would time out.
			DeviceWriter.AutoFlush = true;
			serial = Rs232Client.CreateInstance();
			Server = new ServerCore(serial);
		}

		/// <summary>Starts socat with a pty at end and the other at end + ".device".</summary>
		public static Process Cable(string end) {
			// Deleting first also makes the Until below wait for links from the new socat rather
			// than stale ones.
			File.Delete(end); // links a killed socat left behind
			File.Delete(end + ".device");
			// raw,echo=0 passes bytes through unchanged and sends nothing written back to the
			// writer.
			Process socat = Process.Start("socat", "pty,link=" + end + ",raw,echo=0 pty,link=" + end + ".device,raw,echo=0");
			Until(() => File.Exists(end) && File.Exists(end + ".device"));
			return socat;
		}

		/// <summary>
		/// Polls up to 100 times at 50 ms, about five seconds, then asserts once more, so a
		/// condition that turns true at the end still passes.
		/// </summary>
		public static void Until(Func<bool> condition) {
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(50);
			Assert.True(condition());
		}

		/// <summary>The next line that is not empty, or a failure after five seconds.</summary>
		public static string Line(TextReader reader) {
			string line;
			do {
				// Wait bounds a read that would otherwise block forever. On timeout the assert
				// fails and the read is left pending.
				Task<string> read = reader.ReadLineAsync();
				Assert.True(read.Wait(5000), "no line came");
				line = read.Result;
			} while (line == "");
			return line;
		}

		/// <summary>What the server printed; Console.Out locks itself while it writes.</summary>
		public string Printed() {
			lock (Console.Out) return Log.ToString();
		}

		public void Dispose() {
			// The port is closed before socat is killed, so the client's threads stop on a live
			// pty.
			serial.Disconnect();
			cable.Kill();
		}
	}

	/// <summary>
	/// xUnit creates one ServerFixture for the collection and runs its tests one after another, not
	/// in parallel.
	/// </summary>
	[CollectionDefinition("server")]
	public class ServerCollection : ICollectionFixture<ServerFixture> { }

	[Collection("server")]
	public class PortServerTests {
		protected ServerFixture fixture;

		public PortServerTests(ServerFixture fixture) {
			this.fixture = fixture;
		}

		/// <summary>Reads the greeting that the client got, and returns its reader.</summary>
		protected static StreamReader Greeted(TcpClient client) {
			StreamReader reader = new StreamReader(client.GetStream());
			Assert.Equal("PortServer 0.1 (SolnoBex)", ServerFixture.Line(reader));
			return reader;
		}

		protected static TcpClient Connect() {
			TcpClient client = new TcpClient(AddressFamily.InterNetwork);
			client.Connect(IPAddress.Loopback, ServerFixture.PortNumber);
			return client;
		}

		[Fact]
		public void StartedServerGreetsAConnectingClient() {
			using TcpClient client = Connect();
			Greeted(client);
			Assert.Contains("PortServer 0.1 (SolnoBex)", fixture.Printed());
			// The connect message may be printed after the greeting arrives, hence the polling.
			ServerFixture.Until(() => fixture.Printed().Contains(client.Client.LocalEndPoint + " is connected!"));
		}

		[Fact]
		public void ClientLinesGoOutOnTheSerialPortWithoutTelnetNegotiation() {
			using TcpClient client = Connect();
			Greeted(client);
			// The first three bytes are a negotiation triplet the server must strip. Both "\r\n"
			// and "\n" end a line on the device.
			client.Client.Send(new byte[] { 0xFF, 0xFB, 0x18, (byte)'a', (byte)'t', (byte)'z', (byte)'\r', (byte)'\n', (byte)'o', (byte)'k', (byte)'\n' });
			Assert.Equal("atz", ServerFixture.Line(fixture.Device));
			Assert.Equal("ok", ServerFixture.Line(fixture.Device));
		}

		[Fact]
		public void DeviceDataReachesEveryClient() {
			using TcpClient first = Connect(), second = Connect();
			StreamReader firstReader = Greeted(first), secondReader = Greeted(second);
			fixture.DeviceWriter.WriteLine("temperature 21");
			Assert.Equal("temperature 21", ServerFixture.Line(firstReader));
			Assert.Equal("temperature 21", ServerFixture.Line(secondReader));
		}

		[Fact]
		public void ClientThatLeftIsDroppedAndTheOtherStillGetsData() {
			using TcpClient leaving = Connect(), staying = Connect();
			Greeted(leaving);
			StreamReader reader = Greeted(staying);
			string leaver = leaving.Client.LocalEndPoint.ToString();
			leaving.Close();
			ServerFixture.Until(() => fixture.Printed().Contains(leaver + " is disconnected!"));
			fixture.DeviceWriter.WriteLine("still here");
			Assert.Equal("still here", ServerFixture.Line(reader));
		}

		[Fact]
		public void ClientThatResetsIsNeitherGreetedNorWrittenToWithAnException() {
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
			// A zero linger makes Close send a reset, so the server side accepts an already reset
			// socket. The test passes if neither the constructor nor Write throws.
			client.LingerState = new LingerOption(true, 0);
			client.Close();
			Connection connection = new Connection(listener.AcceptSocket(), fixture.Server);
			listener.Stop();
			ServerFixture.Until(() => !connection.Running);
			connection.Write("temperature 21");
		}

		[Fact]
		public void AnnounceSendsTheAnnouncementToItsClient() {
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
			Connection connection = new Connection(listener.AcceptSocket(), fixture.Server);
			listener.Stop();
			// Announce is called before the greeting is read, and the greeting still arrives
			// first.
			connection.Announce("back at noon");
			StreamReader reader = Greeted(client);
			Assert.Equal("Server Announcement: back at noon", ServerFixture.Line(reader));
		}

		[Fact]
		public void DisconnectEndsBothThreadsAndClosesThePort() {
			// A second cable keeps the shared fixture's port untouched.
			string end = ServerFixture.PortName + ".2";
			Process cable = ServerFixture.Cable(end);
			try {
				SerialPort port = new SerialPort(end);
				Rs232Client serial = new Rs232Client(port);
				Assert.True(serial.Running);
				// Disconnect runs on a task with a five-second limit, so a hang fails the test
				// instead of stalling the run.
				Assert.True(Task.Run(serial.Disconnect).Wait(5000), "Disconnect did not end");
				Assert.False(serial.Running);
				Assert.False(port.IsOpen);
			} finally {
				cable.Kill();
			}
		}

		[Fact]
		public void LinesWaitForADeviceThatStopsTakingDataAndNoneIsLost() {
			string end = ServerFixture.PortName + ".2";
			Process cable = ServerFixture.Cable(end);
			Rs232Client serial = new Rs232Client(new SerialPort(end));
			try {
				lock (serial.Input) {
					// 2000 lines of 105 to 108 bytes, over 200 KB, are queued while no one reads
					// the device.
					for (int i = 0; i < 2000; i++) serial.Input.Enqueue(new string('x', 100) + " " + i);
					serial.Input.Enqueue("end");
				}
				// The device is opened only after three write timeouts have passed. The loop then
				// checks that every line arrives in order with none lost.
				Thread.Sleep(3 * serial.WriteTimeout);
				using StreamReader device = new StreamReader(new FileStream(end + ".device", FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
				string line;
				int lines = 0;
				while ((line = ServerFixture.Line(device)) != "end")
					Assert.Equal(new string('x', 100) + " " + lines++, line);
				Assert.Equal(2000, lines);
			} finally {
				serial.Disconnect();
				cable.Kill();
			}
		}

		[Fact]
		public void RemoveHandshakeStripsTripletsInARowAndLeavesShortLines() {
			using TcpClient client = Connect();
			Greeted(client);
			client.Client.Send(new byte[] { 0xFF, 0xFB, 0x18, 0xFF, 0xFD, 0x03, 0xFF, 0xFB, 0x1F, (byte)'g', (byte)'o', (byte)'\n' });
			Assert.Equal("go", ServerFixture.Line(fixture.Device));
			// A line shorter than a triplet is passed on, and its two bytes reach the device as
			// "??".
			client.Client.Send(new byte[] { 0xFF, 0xFB, (byte)'\n' });
			Assert.Equal("??", ServerFixture.Line(fixture.Device));
		}

		[Fact]
		public void DeviceReadsOfOnlyWhiteSpaceAreNotPassedOn() {
			using TcpClient client = Connect();
			StreamReader reader = Greeted(client);
			fixture.DeviceWriter.Write(" \t \r\n");
			// If " \t " were passed on, Line would return it instead of "data" and the assert
			// would fail.
			Thread.Sleep(1500);
			fixture.DeviceWriter.WriteLine("data");
			Assert.Equal("data", ServerFixture.Line(reader));
		}
	}
}
