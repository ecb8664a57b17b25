// Stand-in for the peer: the command line of the client in Peer.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AutoLoader;
using SMUtilities;

namespace Peer
{
	public static class Program
	{
		/// <summary>
		/// peer HOST PORT ROCK-ID [key=value ...]: pairs, sends the rock with the pairs as its
		/// payload dictionary (true/false, integers, a|b lists ("a|" for one), else strings) and
		/// prints the reply.
		/// The environment variable PEER_CERTIFICATE keeps the peer's certificate in a file.
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length < 3) {
				Console.Error.WriteLine("usage: peer HOST PORT ROCK-ID [key=value ...]");
				return 2;
			}
			// PEER_CERTIFICATE names a PKCS#12 file kept between runs, so this peer stays the one
			// the server paired with; it is made there the first time.
			string certificatePath = Environment.GetEnvironmentVariable("PEER_CERTIFICATE");
			if (certificatePath != null && !File.Exists(certificatePath))
				File.WriteAllBytes(certificatePath, PeerClient.NewPkcs12());
			PeerClient peer = new PeerClient(args[0], certificatePath != null
				? new X509Certificate2(certificatePath, "peer", X509KeyStorageFlags.Exportable) : PeerClient.NewCertificate());
			if (!peer.Connect(int.Parse(args[1])))
				return 1;
			peer.SendCommand(PeerClient.Password, Encoding.UTF8.GetBytes("password"));
			peer.StartPinging();
			if (!peer.OpenPayload()) {
				Console.Error.WriteLine("The payload channel did not open");
				return 1;
			}
			Dictionary<string, object> payload = null;
			for (int i = 3; i < args.Length; i++) {
				if (payload == null) payload = new Dictionary<string, object>();
				int equals = args[i].IndexOf('=');
				payload[args[i].Substring(0, equals)] = ParseValue(args[i].Substring(equals + 1));
			}
			ALStream stream = peer.SendRock(long.Parse(args[2]), payload);
			Print(PeerClient.ReadReply(stream));
			peer.Close();
			return 0;
		}

		private static object ParseValue(string text)
		{
			long number;
			if (text == "true" || text == "false") return text == "true";
			if (long.TryParse(text, out number)) return number;
			if (text.Contains("|")) return text.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
			return text;
		}

		private static void Print(object reply)
		{
			var archive = reply as List<KeyValuePair<Dictionary<string, object>, byte[]>>;
			if (archive != null) {
				foreach (var file in archive.GetRange(1, archive.Count - 1))
					Console.WriteLine("{0}\t{1}", file.Key["archiveURL"], file.Value.Length);
			} else if (reply != null) {
				Console.WriteLine(Encoding.UTF8.GetString(PListSerialization.SerializeToBytes(reply, true)));
			} else {
				Console.WriteLine("(no reply)");
			}
		}
	}
}
