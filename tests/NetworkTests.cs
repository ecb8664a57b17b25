using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AutoLoader;
using Peer;
using SMSlingShot;
using SMSlingShot.Rocks;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The server as the start joins it, on this machine, and peer stand-ins pairing with it over
	/// 127.0.0.1.
	/// </summary>
	public class ServerFixture : IDisposable
	{
		public AutoLoaderServer Server = new AutoLoaderServer();
		/// <summary>
		/// This is read on every passcode event, so a test can flip it between pairings.
		/// </summary>
		public bool Accept = true;
		public List<string> Passcodes = new List<string>();
		public ManualResetEvent Reconnecting = new ManualResetEvent(false);
		public ManualResetEvent Mismatch = new ManualResetEvent(false);
		public ManualResetEvent Unknown = new ManualResetEvent(false);
		public List<Dictionary<string, object>> Statuses = new List<Dictionary<string, object>>();
		public List<Rock> Completed = new List<Rock>();

		public ServerFixture()
		{
			Server.AutoLoaderPasscodeEvent += (s, passcode) => {
				// The list is locked because the event arrives on a server thread while the test
				// reads it.
				lock (Passcodes) Passcodes.Add(passcode);
				// The passcode is answered inside the event, so pairing never waits for input.
				if (Accept) Server.UserAcceptedPasscode(passcode); else Server.UserRejectedPasscode();
			};
			Server.AutoLoaderReconnectingEvent += s => Reconnecting.Set();
			Server.AutoLoaderVersionMismatchEvent += s => Mismatch.Set();
			Server.AutoLoaderUnknownRockEvent += s => Unknown.Set();
			// PulseAll wakes a test blocked in Monitor.Wait on Statuses.
			Server.AutoLoaderStatusUpdateEvent += (s, status) => { lock (Statuses) { Statuses.Add(status); Monitor.PulseAll(Statuses); } };
			Server.AutoLoaderCompletedRequestEvent += (s, rock, incoming, outgoing) => { lock (Completed) Completed.Add(rock); };
			// Start runs after every handler is attached, so no early event is missed.
			Server.Start();
		}

		/// <summary>
		/// The session and its listening port are private, so they are read through reflection.
		/// </summary>
		public ALSession Session { get { return (ALSession)typeof(AutoLoaderServer).GetField("_session", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Server); } }

		public int Port { get { return (int)typeof(ALSession).GetField("_port", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Session); } }

		public PeerClient NewPeer() { return new PeerClient("127.0.0.1", PeerClient.NewCertificate()); }

		/// <summary>
		/// A peer paired, authorized and pinging, with its payload channel open.
		/// </summary>
		public PeerClient Paired(PeerClient peer = null)
		{
			peer = peer ?? NewPeer();
			Assert.True(peer.Connect(Port));
			peer.SendCommand(PeerClient.Password, Encoding.UTF8.GetBytes("pw"));
			// Pinging keeps the server from dropping the peer as silent.
			peer.StartPinging();
			Assert.True(peer.OpenPayload());
			return peer;
		}

		/// <summary>
		/// Closes the peer and waits until the server has noticed and published again.
		/// </summary>
		public void Drop(PeerClient peer)
		{
			// Reset happens before Close, so a Reconnecting signal left over from earlier can't
			// satisfy the wait.
			Reconnecting.Reset();
			peer.Close();
			Assert.True(Reconnecting.WaitOne(10000));
			Thread.Sleep(1000);
		}

		public void Dispose() { Server.Stop(); }
	}

	public class NetworkTests
	{
		[Fact]
		public void PairedPeerSeesTheSamePasscodeAndItsRocksAreAnswered()
		{
			using (var f = new ServerFixture()) {
				var peer = f.Paired();
				// The server raised exactly the code the peer shows, and only once.
				Assert.Equal(new[] { peer.Passcode }, f.Passcodes);
				Assert.Equal(1L, peer.HandshakeInfo["RemoteInterfaceType"]);

				Assert.Equal(1L, ((Dictionary<string, object>)PeerClient.ReadReply(peer.SendRock(PasscodeRock.ClassRockID(), null)))["result"]);
				var wireless = (Dictionary<string, object>)PeerClient.ReadReply(peer.SendRock(SMWirelessInfoAction.ClassRockID(), null));
				Assert.Equal(3L, wireless["SWAPMechanism"]);
				Assert.Empty((object[])wireless["SupportedChannels"]);
				var test = (Dictionary<string, object>)PeerClient.ReadReply(peer.SendRock(TestRock.ClassRockID(), "ping"));
				Assert.Equal("ping", test["echo"]);

				// A status update goes to the observer, and nothing comes back.
				peer.SendRock(DelegateRock.ClassRockID(), new Dictionary<string, object> { { "progress", 50 } });
				lock (f.Statuses) {
					// It waits only if the status hasn't arrived yet, for at most 5 s.
					if (f.Statuses.Count == 0) Monitor.Wait(f.Statuses, 5000);
					Assert.Equal(50L, f.Statuses[0]["progress"]);
				}
				Assert.Contains(f.Completed, r => r is TestRock);
				Assert.True(f.Server.HasEverBeenConnected);

				peer.SendCommand(PeerClient.Benchmark, new byte[] { 7, 8, 9 });
				// The echo is polled up to 50 × 100 ms, 5 s in all.
				for (int i = 0; i < 50 && peer.BenchmarkEcho == null; i++) Thread.Sleep(100);
				Assert.Equal(new byte[] { 7, 8, 9 }, peer.BenchmarkEcho);

				// A stream the server opens reaches the peer, and closing it here closes it there.
				ALStream outgoing = f.Session.NewStreamWithName("outgoing");
				byte[] hello = Encoding.ASCII.GetBytes("hello");
				outgoing.WriteData(ref hello);
				ALStream atPeer = peer.WaitForIncomingStream(5000);
				Assert.Equal("hello", Encoding.ASCII.GetString(atPeer.ReadDataOfLength(5)));
				f.Session.CloseStream(outgoing);
				Assert.True(peer.WaitForClosedStream(atPeer._StreamID, 5000));
				f.Drop(peer);
			}
		}

		[Fact]
		public void RejectedPasscodeRefusesThePeer()
		{
			using (var f = new ServerFixture()) {
				f.Accept = false;
				// A rejected passcode makes Connect fail, but the passcode is still raised once.
				Assert.False(f.NewPeer().Connect(f.Port));
				Assert.Single(f.Passcodes);
				Assert.False(f.Server.HasEverBeenConnected);

				// A peer without a certificate is refused too, and the server takes the next peer.
				using (var client = new TcpClient("127.0.0.1", f.Port) { ReceiveTimeout = 10000 })
				using (var ssl = new SslStream(client.GetStream(), false, (s, c, ch, e) => true))
					Assert.ThrowsAny<Exception>(() => { ssl.AuthenticateAsClient("AL", null, SslProtocols.Tls, false); ssl.ReadByte(); });
				f.Accept = true;
				// It runs on a task so a hang fails after 60 s instead of blocking the test.
				Assert.True(Task.Run(() => f.Paired()).Wait(60000));
			}
		}

		[Fact]
		public void ReconnectionWithTheStoredPasscodeSkipsThePromptAndAnotherKeyIsRefused()
		{
			using (var f = new ServerFixture()) {
				var certificate = PeerClient.NewCertificate();
				// The second pairing with the same certificate raises no new passcode.
				f.Drop(f.Paired(new PeerClient("127.0.0.1", certificate)));
				f.Drop(f.Paired(new PeerClient("127.0.0.1", certificate)));
				Assert.Single(f.Passcodes);
				// A peer with a new certificate is refused without being prompted for.
				Assert.False(f.NewPeer().Connect(f.Port));
				Assert.Single(f.Passcodes);
			}
		}

		[Fact]
		public void CommandBeforePasswordIsAVersionMismatch()
		{
			using (var f = new ServerFixture()) {
				var peer = f.NewPeer();
				Assert.True(peer.Connect(f.Port));
				// A command before Password counts as a version mismatch and closes the control
				// channel.
				peer.SendCommand(PeerClient.OpenPayloadChannel, null);
				Assert.True(f.Mismatch.WaitOne(5000));
				Assert.True(peer.WaitForControlClosed(5000));
			}
		}

		[Fact]
		public void WrongValidationStringIsRefused()
		{
			using (var f = new ServerFixture()) {
				var peer = f.NewPeer();
				Assert.True(peer.Connect(f.Port));
				// A Password command with no bytes still lets the peer go on.
				peer.SendCommand(PeerClient.Password, null);
				peer.StartPinging();
				Assert.False(peer.OpenPayload("not the validation string"));
				// A length beyond the string's is refused unread; the right string, split, opens it.
				Assert.False(peer.OpenPayload(null, ulong.MaxValue));
				Assert.True(peer.OpenPayload());
			}
		}

		[Fact]
		public void SilentPeerTimesOutAndTheServerTakesTheNextPeer()
		{
			using (var f = new ServerFixture()) {
				var certificate = PeerClient.NewCertificate();
				var silent = new PeerClient("127.0.0.1", certificate);
				Assert.True(silent.Connect(f.Port));
				// The peer never pings, so the server drops it within 30 s and raises
				// Reconnecting.
				Assert.True(f.Reconnecting.WaitOne(30000));
				Assert.True(silent.WaitForControlClosed(5000));
				Thread.Sleep(1000);
				// After the drop the TXT record advertises reconnect as "1".
				Assert.Equal("1", f.Session.TxtRecord["reconnect"]);
				f.Paired(new PeerClient("127.0.0.1", certificate));
			}
		}

		[Fact]
		public void UnknownRockIsAnsweredAndStopsTheServer()
		{
			using (var f = new ServerFixture()) {
				var peer = f.Paired();
				// Rock 9999 is not known: the reply's result is -1, then the server stops and
				// closes the control channel.
				var reply = (Dictionary<string, object>)PeerClient.ReadReply(peer.SendRock(9999, null));
				Assert.Equal(-1L, reply["result"]);
				Assert.True(f.Unknown.WaitOne(5000));
				Assert.True(peer.WaitForControlClosed(5000));
			}
		}
	}
}
