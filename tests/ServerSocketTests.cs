using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Peer;
using SMSlingShot;
using Xunit;

namespace Tests
{
	public class ServerSocketTests
	{
		[Fact]
		public void EachFrameReachesTheObserverWhichAnswersOnItsStream()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			var server = new ServerSocket(listener, PeerClient.NewCertificate(), false, "test");
			server.SocketAuthenticatingEvent += (local, remote) => remote != null;
			server.SocketReceivedFrameEvent += (stream, frame) => {
				byte[] reply = Encoding.ASCII.GetBytes("got " + Encoding.ASCII.GetString(frame));
				stream.Write(BitConverter.GetBytes(reply.Length), 0, 4);
				stream.Write(reply, 0, reply.Length);
			};
			server.Start();
			try {
				var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
				X509Certificate2 certificate = PeerClient.NewCertificate();
				var ssl = new SslStream(client.GetStream(), false, (s, c, ch, e) => true, (s, t, l, r, a) => certificate);
				ssl.AuthenticateAsClient("server", new X509CertificateCollection { certificate }, SslProtocols.Tls12, false);
				foreach (string text in new[] { "one", "two" }) {
					byte[] frame = Encoding.ASCII.GetBytes(text);
					ssl.Write(BitConverter.GetBytes(frame.Length), 0, 4);
					ssl.Write(frame, 0, frame.Length);
					Assert.Equal("got " + text, Encoding.ASCII.GetString(ReadFrame(ssl)));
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
			for (int read = 0, n; read < count; read += n)
				if ((n = ssl.Read(data, read, count - read)) <= 0) throw new System.IO.IOException("closed");
			return data;
		}
	}
}
