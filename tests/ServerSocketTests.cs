/*
 * Starts a TLS server on a loopback port and connects a client that accepts any server certificate
 * and presents its own. It then checks that each length-prefixed plist frame sent is handed to the
 * frame handler, whose rock answers on the same stream with a result of 1. ReadFrame and Read take
 * one reply off the stream: a four-byte length, then exactly that many bytes.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Peer;
using SMSlingShot.Rocks;
using SMUtilities;
using SMSlingShot;
using Xunit;

namespace Tests
{
	public class ServerSocketTests
	{
		[Fact]
		public void EachFrameReachesTheObserverWhichAnswersOnItsStream()
		{
			// Port 0 lets the system pick a free port, which the client reads back from
			// LocalEndpoint after Start.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			var server = new ServerSocket(listener, PeerClient.NewCertificate(), false, "test");
			// The handler returns true only when the remote certificate is non-null, so the client
			// must present one.
			server.SocketAuthenticatingEvent += (local, remote) => remote != null;
			server.SocketReceivedFrameEvent += (stream, frame) => Rock.RockWithIncomingData(frame).SendResultOnStream(stream);
			server.Start();
			try {
				var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port) { ReceiveTimeout = 10000 };
				X509Certificate2 certificate = PeerClient.NewCertificate();
				// The client accepts any server certificate and always offers its own freshly made
				// one.
				var ssl = new SslStream(client.GetStream(), false, (s, c, ch, e) => true, (s, t, l, r, a) => certificate);
				ssl.AuthenticateAsClient("server", new X509CertificateCollection { certificate }, SslProtocols.Tls12, false);
				// Each rock's answer is framed the same way.
				foreach (int rock in new[] { PasscodeRock.ClassRockID(), TestRock.ClassRockID() }) {
					byte[] frame = PListSerialization.SerializeToBytes(new Dictionary<string, object> { { "r", rock } }, false);
					// BitConverter writes the length in the machine's byte order, which matches
					// how ReadFrame decodes the reply's length.
					ssl.Write(BitConverter.GetBytes(frame.Length), 0, 4);
					ssl.Write(frame, 0, frame.Length);
					var reply = (Dictionary<string, object>)PListDeserialization.Deserialize(ReadFrame(ssl));
					Assert.Equal(1L, reply["result"]);
				}
			} finally {
				server.Stop();
			}
		}

		static byte[] ReadFrame(SslStream ssl)
		{
			byte[] length = Read(ssl, 4);
			return Read(ssl, BitConverter.ToInt32(length, 0));
		}

		static byte[] Read(SslStream ssl, int count)
		{
			byte[] data = new byte[count];
			// A single Read may return fewer bytes than asked, so the loop keeps going until count
			// bytes are in; a return of zero or less means the stream ended early.
			for (int read = 0, n; read < count; read += n)
				if ((n = ssl.Read(data, read, count - read)) <= 0) throw new System.IO.IOException("closed");
			return data;
		}
	}
}
