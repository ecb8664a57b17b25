using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using AutoLoader;
using Peer;
using Xunit;

namespace Tests
{
	/// <summary>
	/// A session on this machine with the session certificate seeded (Mono can't make one) and a
	/// peer stand-in pairing with it over 127.0.0.1.
	/// </summary>
	public class SessionFixture : IDisposable
	{
		public ALSession Session = new ALSession("_almigration._tcp");
		public bool Accept = true;
		public ManualResetEvent Active = new ManualResetEvent(false);
		public ManualResetEvent Interrupted = new ManualResetEvent(false);
		public ManualResetEvent Mismatch = new ManualResetEvent(false);
		public List<ALStream> Streams = new List<ALStream>();
		public Action<ALStream> OnStream = s => { };

		static SessionFixture()
		{
			typeof(ALSSLProvider).GetField("sSessionCert", BindingFlags.NonPublic | BindingFlags.Static)
				.SetValue(null, PeerClient.NewCertificate());
		}

		public SessionFixture()
		{
			Session.ALSessionShouldAcceptPeerCertificatesEvent += (s, l, p) => Accept;
			Session.ALSessionIsActiveEvent += s => Active.Set();
			Session.ALSessionInterruptedEvent += s => Interrupted.Set();
			Session.ALSessionAuthenticationVersionMismatchEvent += s => Mismatch.Set();
			Session.ALSessionNewIncomingStreamEvent += (s, stream) => { Streams.Add(stream); new Thread(() => OnStream(stream)).Start(); };
			Session.ALSessionStreamClosingEvent += (s, stream) => { };
			Session.StartServer();
		}

		public int Port { get { return (int)typeof(ALSession).GetField("_port", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Session); } }

		public PeerClient NewPeer() { return new PeerClient("127.0.0.1", PeerClient.NewCertificate()); }

		public void Dispose() { Session.StopServer(); }
	}

	public class NetworkTests
	{
		[Fact]
		public void PairedPeerGetsHandshakeAndRunsStreamsBothWays()
		{
			using (var f = new SessionFixture()) {
				// Echo each incoming request back on its stream.
				f.OnStream = stream => {
					byte[] length = stream.ReadDataOfLength(4);
					byte[] body = stream.ReadDataOfLength(BitConverter.ToInt32(length, 0));
					stream.WriteData(ref length);
					stream.WriteData(ref body);
				};
				var peer = f.NewPeer();
				Assert.True(peer.Connect(f.Port));
				Assert.Equal(1L, peer.HandshakeInfo["RemoteInterfaceType"]);
				Assert.True(f.Active.WaitOne(5000));
				Assert.True(f.Session.HasEverBeenConnected);

				peer.SendCommand(PeerClient.Password, Encoding.UTF8.GetBytes("pw"));
				peer.StartPinging();
				peer.SendCommand(PeerClient.Benchmark, new byte[] { 7, 8, 9 });
				Assert.True(peer.OpenPayload());

				var reply = (Dictionary<string, object>)PeerClient.ReadReply(peer.SendRock(23, "x"));
				Assert.Equal(23L, reply["r"]);
				Assert.Equal("x", reply["p"]);
				Assert.Equal(new byte[] { 7, 8, 9 }, peer.BenchmarkEcho);

				// A stream the server opens reaches the peer, and closing it here closes it there.
				ALStream outgoing = f.Session.NewStreamWithName("outgoing");
				byte[] hello = Encoding.ASCII.GetBytes("hello");
				outgoing.WriteData(ref hello);
				ALStream atPeer = peer.WaitForIncomingStream(5000);
				Assert.NotNull(atPeer);
				Assert.Equal("hello", Encoding.ASCII.GetString(atPeer.ReadDataOfLength(5)));
				f.Session.CloseStream(outgoing);
				Assert.True(peer.WaitForClosedStream(atPeer._StreamID, 5000));
				peer.Close();
				// the session sees the peer go, and republishes (after telling us) before it is stopped
				Assert.True(f.Interrupted.WaitOne(5000));
				Thread.Sleep(1000);
			}
		}
	
		[Fact]
		public void RefusedCertificateEndsPairing()
		{
			using (var f = new SessionFixture()) {
				f.Accept = false;
				Assert.False(f.NewPeer().Connect(f.Port));
				Assert.False(f.Active.WaitOne(500));
			}
		}

		[Fact]
		public void CommandBeforePasswordIsAVersionMismatch()
		{
			using (var f = new SessionFixture()) {
				var peer = f.NewPeer();
				Assert.True(peer.Connect(f.Port));
				peer.SendCommand(PeerClient.OpenPayloadChannel, null);
				Assert.True(f.Mismatch.WaitOne(5000));
				Assert.True(peer.WaitForControlClosed(5000));
			}
		}

		[Fact]
		public void WrongValidationStringIsRefused()
		{
			using (var f = new SessionFixture()) {
				var peer = f.NewPeer();
				Assert.True(peer.Connect(f.Port));
				peer.SendCommand(PeerClient.Password, null);
				Assert.False(peer.OpenPayload("not the validation string"));
			}
		}

		[Fact]
		public void SilentPeerTimesOutAndTheSessionTakesTheNextPeer()
		{
			using (var f = new SessionFixture()) {
				var silent = f.NewPeer();
				Assert.True(silent.Connect(f.Port));
				Assert.True(f.Interrupted.WaitOne(30000));
				Assert.True(silent.WaitForControlClosed(5000));
				Assert.True(f.NewPeer().Connect(f.Port));
			}
		}
	}
}
