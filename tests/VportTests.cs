/*
 * Drives Vport end to end over loopback TCP. For most tests, SetUp opens a listening server port
 * on a free port, connects a client to it and waits until the server reports being online;
 * TearDown closes both. Events and state changes come in asynchronously, so checks poll through
 * Within instead of asserting at once. Recorder ORs each event flag it receives into a bit mask,
 * so one test can check all seven events and detaching. The helpers turn strings into bytes and
 * back, and report a negative read result as its number in text.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NUnit.Framework;

using CoreLUCA;

namespace CoreLUCA.Tests
{
	/// <summary>
	/// Notes every event that reaches it.
	/// </summary>
	class Recorder : VportEventListener
	{
		public int Seen;

		public Recorder(Vport port) : base(port) {}

		public bool Saw(Vevents e)
		{
			// Polls until the event's bit shows up in Seen.
			return VportTests.Within(() => (Seen & (int)e) != 0);
		}
		/// <summary>
		/// The lock keeps two events that arrive at the same time from losing a bit when each does
		/// its read-modify-write.
		/// </summary>
		void Note(Vevents e) { lock(this) Seen |= (int)e; }
		protected override void OnCONNECT(Object sender, EventArgs e) { Note(Vevents.V_CONNECT); }
		protected override void OnCANREAD(Object sender, EventArgs e) { Note(Vevents.V_CANREAD); }
		protected override void OnCANWRITE(Object sender, EventArgs e) { Note(Vevents.V_CANWRITE); }
		protected override void OnDISCONNECT(Object sender, EventArgs e) { Note(Vevents.V_DISCONNECT); }
		protected override void OnERROR(Object sender, EventArgs e) { Note(Vevents.V_ERR); }
		protected override void OnNONSTD(Object sender, EventArgs e) { Note(Vevents.V_NONSTD); }
		protected override void OnPROTOCOL(Object sender, EventArgs e) { Note(Vevents.V_PROTOCOL); }
	}

	/// <summary>
	/// Two ports talking over loopback: server listens, client connects to it.
	/// </summary>
	[TestFixture]
	public class VportTests
	{
		Vport server, client;
		int tcp;

		public static bool Within(Func<bool> done)
		{
			// It checks up to 300 times, sleeping 10 ms between checks, so about three seconds.
			// The last call to done gives the final state even if the loop ran out.
			for(int i = 0; i < 300 && !done(); i++)
				Thread.Sleep(10);
			return done();
		}

		public static int FreePort()
		{
			// Port 0 lets the system choose a free port; stopping the listener frees it so that a
			// Vport can bind it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int free = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return free;
		}

		[SetUp]
		public void Connect()
		{
			tcp = FreePort();
			server = new Vport();
			client = new Vport();
			// An empty host between the colons makes this port listen. A successful open is
			// expected to return a positive value.
			Assert.Greater(server.Vopen("TCP::" + tcp), 0);
			Assert.Greater(client.Vopen("TCP:localhost:" + tcp), 0);
			Assert.IsTrue(Within(() => server.Vstat(Vactions.V_ONLINE) == 1));
		}

		[TearDown]
		public void Close()
		{
			server.Vclose();
			client.Vclose();
		}

		static string Read(Vport port)
		{
			byte[] buf = new byte[256];
			int n = port.Vread(buf, buf.Length);
			// A negative count comes back as its number in text, so tests can compare error codes
			// as strings, such as "-21006".
			return n < 0 ? n.ToString() : Encoding.ASCII.GetString(buf, 0, n);
		}

		static int Write(Vport port, string text)
		{
			// text.Length is the byte count here because ASCII gives one byte per character.
			return port.Vwrite(Encoding.ASCII.GetBytes(text), text.Length);
		}

		[Test]
		public void WriteReadAndClose()
		{
			Assert.AreEqual(5, Write(client, "hello"));
			Assert.AreEqual("hello", Read(server));
			Assert.AreEqual(0, client.Vclose());
			// After the peer closes, the server's read is expected to give a code rather than 0
			// bytes, and the client's own read after closing gives another code.
			Assert.AreEqual("-21006", Read(server));
			Assert.AreEqual(-10002, client.Vread(new byte[1], 1));
		}

		[Test]
		public void FailedOpensTellWhy()
		{
			Vport port = new Vport();
			string text;
			// The port was just released and nothing listens on it, so the connection is refused.
			// Verror then repeats the same code along with text.
			Assert.AreEqual(-21001, port.Vopen("TCP:localhost:" + FreePort()));
			Assert.AreEqual(-21001, port.Verror(out text));
			StringAssert.Contains("refused", text);
			Assert.AreEqual(-10010, port.Vopen(""));
			Assert.AreEqual(-20002, port.Vopen("X25:1"));
			Assert.AreEqual(-10013, port.Vopen("TCP:localhost"));
			// 99999 is above 65535, the highest TCP port, so it gets the same code as a link with
			// no port at all.
			Assert.AreEqual(-10013, port.Vopen("TCP::99999"));
		}

		[Test]
		public void SevenEventsReachTheListenerUntilDetach()
		{
			Vport port = new Vport();
			Recorder all = new Recorder(port);
			int free = FreePort();
			port.Vopen("TCP::" + free);
			Socket peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// A plain socket as the peer lets the test send out-of-band data and force a reset.
			peer.Connect("localhost", free);
			Assert.IsTrue(all.Saw(Vevents.V_CONNECT) && all.Saw(Vevents.V_CANWRITE));
			peer.Send(new byte[] { 1 });
			Assert.IsTrue(all.Saw(Vevents.V_CANREAD));
			// One byte sent out of band is expected to raise V_NONSTD rather than V_CANREAD.
			peer.Send(new byte[] { 2 }, SocketFlags.OutOfBand);
			Assert.IsTrue(all.Saw(Vevents.V_NONSTD));
			Assert.Greater(port.Vpush(port, "RAW"), 0);
			Assert.IsTrue(all.Saw(Vevents.V_PROTOCOL));

			all.Detach();
			Recorder late = new Recorder(port);
			// Lingering with a zero timeout makes Close reset the connection instead of closing it
			// normally. This test expects both V_ERR and V_DISCONNECT from that reset.
			peer.LingerState = new LingerOption(true, 0);
			peer.Close();
			Assert.IsTrue(late.Saw(Vevents.V_ERR) && late.Saw(Vevents.V_DISCONNECT));
			// The detached recorder must not have seen the disconnect that came after Detach.
			Assert.AreEqual(0, all.Seen & (int)Vevents.V_DISCONNECT);
			port.Vclose();
		}

		[Test]
		public void ParametersRoundTrip()
		{
			string val;
			Assert.AreEqual(0, server.Vsetpar("BAUD=9600"));
			// Setting the same name again replaces the value, so reading it back gives 19200.
			Assert.AreEqual(0, server.Vsetpar("BAUD=19200"));
			Assert.AreEqual(0, server.Vgetpar("BAUD", out val));
			Assert.AreEqual("19200", val);
			Assert.AreEqual(-10021, server.Vgetpar("PARITY", out val));
			Assert.AreEqual(-10010, server.Vsetpar("PARITY"));
			// "PARITY" without '=' and a 256-character value are rejected with different codes.
			Assert.AreEqual(-10014, server.Vsetpar("LONG=" + new string('x', 256)));
		}

		[Test]
		public void ControlAndStatus()
		{
			Assert.AreEqual(1000, server.Vstat(Vactions.V_RTIMEOUT));
			Assert.AreEqual(1000, server.Vstat(Vactions.V_WTIMEOUT));
			Assert.AreEqual(1000, server.Vstat(Vactions.V_PTIMEOUT));
			// With the read timeout cut from 1000 to 20, a read with nothing pending returns empty
			// quickly.
			Assert.AreEqual(0, server.Vctl(Vactions.V_RTIMEOUT, 20));
			Assert.AreEqual("", Read(server));

			Write(client, "abcde");
			Assert.IsTrue(Within(() => server.Vstat(Vactions.V_RBPENDING) == 5));
			Assert.AreEqual(0, server.Vstat(Vactions.V_REMPTY));
			Assert.AreEqual("abcde", Read(server));
			// RBTOTAL counts the bytes the server has received, and TCTOTAL counts the bytes the
			// client has sent; both are 5 here.
			Assert.AreEqual(5, server.Vstat(Vactions.V_RBTOTAL));
			Assert.AreEqual(5, client.Vstat(Vactions.V_TCTOTAL));
			Assert.AreEqual(0, client.Vctl(Vactions.V_DRAIN, 0));
			Assert.AreEqual(1, client.Vstat(Vactions.V_TEMPTY));

			Write(client, "dropped");
			Assert.IsTrue(Within(() => server.Vstat(Vactions.V_RBPENDING) == 7));
			// RFLUSH throws away the 7 pending bytes of "dropped" without reading them.
			Assert.AreEqual(0, server.Vctl(Vactions.V_RFLUSH, 0));
			Assert.AreEqual(1, server.Vstat(Vactions.V_REMPTY));

			// V_ONLINE can be read with Vstat but not set with Vctl, and an action code the port
			// does not know gets its own error.
			Assert.AreEqual(-10022, server.Vctl(Vactions.V_ONLINE, 0));
			Assert.AreEqual(-10021, server.Vctl((Vactions)0x201999, 0));
			Assert.AreEqual(0, client.Vctl(Vactions.V_ABORT, 0));
			Assert.AreEqual(0, client.Vstat(Vactions.V_ONLINE));
			Assert.IsTrue(Within(() => server.Vstat(Vactions.V_ONLINE) == 0));
		}

		[Test]
		public void PushCarriesTheData()
		{
			Vport upper = new Vport();
			Assert.AreEqual(-10001, upper.Vpush(-1, "RAW"));
			Assert.AreEqual(-20002, upper.Vpush(server, "X25"));
			// Once upper is pushed onto the server, data the client sends reaches upper. The
			// server then refuses reads and closes with -20006 for as long as upper sits on it.
			Assert.Greater(upper.Vpush(server, "RAW"), 0);
			Write(client, "through");
			Assert.AreEqual("through", Read(upper));
			Assert.AreEqual(-20006, server.Vread(new byte[1], 1));
			Assert.AreEqual(-20006, server.Vclose());
			Assert.AreEqual(0, upper.Vclose());
			// Closing upper ends the connection underneath, so the client sees the peer-closed
			// code.
			Assert.AreEqual("-21006", Read(client));
		}

		[Test]
		public void WaitReturnsTheUserValueOfThePortWithTheEvent()
		{
			server.Vctl(Vactions.V_UPTR, 42);
			Assert.AreEqual(0, Vport.Vwait((int)Vevents.V_CANREAD, 50));
			Write(client, "x");
			// Vwait is static and watches all ports. It returns the value set with V_UPTR, here
			// 42, for the port that has the event, and 0 on timeout. The third call shows that the
			// event is reported once.
			Assert.AreEqual(42, Vport.Vwait((int)Vevents.V_CANREAD, 3000));
			Assert.AreEqual(0, Vport.Vwait((int)Vevents.V_CANREAD, 50));
		}

		[Test]
		public void OpenOnAnOpenPortReturnsZero()
		{
			// Opening a port that is already open returns 0, and the existing connection still
			// works.
			Assert.AreEqual(0, server.Vopen("TCP::" + FreePort()));
			Write(client, "still");
			Assert.AreEqual("still", Read(server));
		}

		[Test]
		public void ControlReRaisesTheEventsAsItself()
		{
			VportCtrl ctrl = new VportCtrl();
			object connected = null, readable = null;
			ctrl.OnCONNECT += delegate(Object sender, EventArgs e) { connected = sender; };
			ctrl.OnCANREAD += delegate(Object sender, EventArgs e) { readable = sender; };
			int free = FreePort();
			Assert.Greater(ctrl.Vopen("TCP::" + free), 0);
			Vport peer = new Vport();
			peer.Vopen("TCP:localhost:" + free);
			// The control raises the events with itself as sender, not the port inside it.
			Assert.IsTrue(Within(() => connected == ctrl));
			Write(peer, "to the control");
			Assert.IsTrue(Within(() => readable == ctrl));
			byte[] data = new byte[256];
			Assert.AreEqual(14, ctrl.Vread(ref data, data.Length));
			Assert.AreEqual("to the control", Encoding.ASCII.GetString(data, 0, 14));
			ctrl.Dispose();
			// Disposing the control closes its connection, and the peer's read then gives the
			// peer-closed code.
			Assert.IsTrue(Within(() => peer.Vread(data, 1) == -21006));
			peer.Vclose();
		}
	}
}
