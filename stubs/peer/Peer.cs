// Stand-in for the peer (the other computer's program, which this machine lacks): pairs with the
// server over TLS with its own client certificate, answers the control stream, opens the payload
// channel, plays the muxer's slave side and sends rocks on streams.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using AutoLoader;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Security;
using SMNativeUtils;
using SMUtilities;

namespace Peer
{
	public class PeerClient
	{
		public const uint Ping = 1, Benchmark = 2, OpenPayloadChannel = 3, RSVPPayloadChannel = 4, Handshake = 5, Password = 6;

		public string Passcode;
		public Dictionary<string, object> HandshakeInfo;
		public byte[] BenchmarkEcho;
		public bool ControlClosed;

		private string _host;
		private X509Certificate2 _certificate;
		private TcpClient _control;
		private ALStream _controlStream;
		private readonly object _writeLock = new object();
		private Dictionary<string, object> _rsvp;
		private ALStreamMuxer _muxer;
		private readonly object _events = new object();

		public PeerClient(string host, X509Certificate2 certificate)
		{
			_host = host;
			_certificate = certificate;
		}

		/// <summary>
		/// A new self-signed certificate with its key, as PKCS#12 (3DES, SHA-1 MAC) so Mono's TLS
		/// takes it.
		/// </summary>
		public static X509Certificate2 NewCertificate()
		{
			return new X509Certificate2(NewPkcs12(), "peer", X509KeyStorageFlags.Exportable);
		}

		/// <summary>
		/// A new certificate and key as PKCS#12 bytes, password "peer".
		/// </summary>
		public static byte[] NewPkcs12()
		{
			SMCertificateData data = SMNativeUtilities.GeneratedCertificate();
			var cert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(data.X509Bytes);
			var key = DotNetUtilities.GetRsaKeyPair(data.KeyParams).Private;
			Pkcs12Store store = new Pkcs12StoreBuilder()
				.SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
				.SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
			store.SetKeyEntry("key", new AsymmetricKeyEntry(key), new[] { new X509CertificateEntry(cert) });
			MemoryStream p12 = new MemoryStream();
			store.Save(p12, "peer".ToCharArray(), new SecureRandom());
			return p12.ToArray();
		}

		/// <summary>
		/// The code both sides show: SHA-1 over the server's key then the peer's, as the server does.
		/// </summary>
		public static string ComputePasscode(byte[] serverKey, byte[] peerKey)
		{
			byte[] keys = new byte[serverKey.Length + peerKey.Length];
			Buffer.BlockCopy(serverKey, 0, keys, 0, serverKey.Length);
			Buffer.BlockCopy(peerKey, 0, keys, serverKey.Length, peerKey.Length);
			byte[] hash = new SHA1Managed().ComputeHash(keys);
			for (int i = 1; i < 300000; i++) {
				SHA1 sha1 = new SHA1Managed();
				sha1.TransformBlock(keys, 0, keys.Length, keys, 0);
				sha1.TransformFinalBlock(hash, 0, hash.Length);
				hash = sha1.Hash;
			}
			return (BitConverter.ToUInt32(hash, 0) % 999999).ToString("D6");
		}

		// TLS as the client, with our certificate, then the application acknowledgements.
		private SslStream _Secure(Stream stream, bool computePasscode)
		{
			SslStream ssl = new SslStream(stream, false, (s, c, ch, e) => true, (s, t, l, r, a) => _certificate);
			ssl.AuthenticateAsClient("AL", new X509CertificateCollection { _certificate }, SslProtocols.Tls, false);
			if (computePasscode) {
				Passcode = ComputePasscode(ssl.RemoteCertificate.GetPublicKey(), _certificate.GetPublicKey());
				Console.WriteLine("Passcode: {0}", Passcode);
			}
			byte[] ack = new byte[4];
			for (int read = 0, n; read < 4; read += n)
				if ((n = ssl.Read(ack, read, 4 - read)) <= 0) throw new IOException("No acknowledgement");
			if (BitConverter.ToUInt32(ack, 0) != 0xBEEFFEED) throw new IOException("Bad acknowledgement");
			ssl.Write(ack, 0, 4);
			return ssl;
		}

		/// <summary>
		/// Pairs and waits for the server's handshake; false when the server refuses.
		/// </summary>
		public bool Connect(int port)
		{
			_control = new TcpClient(_host, port);
			try {
				_controlStream = new ALStream(0, "peer control", _Secure(_control.GetStream(), true));
			} catch (Exception e) {
				Console.WriteLine("Pairing refused: {0}", e.Message);
				return false;
			}
			new Thread(_ReadControl) { IsBackground = true }.Start();
			lock (_events) {
				while (HandshakeInfo == null && !ControlClosed)
					Monitor.Wait(_events, 10000);
			}
			return HandshakeInfo != null;
		}

		public bool SendCommand(uint command, byte[] payload)
		{
			byte[] packet = new byte[8];
			Buffer.BlockCopy(BitConverter.GetBytes(command), 0, packet, 0, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(payload == null ? 0 : payload.Length), 0, packet, 4, 4);
			lock (_writeLock) {
				return _controlStream.WriteData(ref packet, 0, 8, false)
					&& (payload == null || _controlStream.WriteData(ref payload, 0, payload.Length, false));
			}
		}

		public void StartPinging()
		{
			new Thread(() => { while (!ControlClosed && SendCommand(Ping, null)) Thread.Sleep(3000); }) { IsBackground = true }.Start();
		}

		private void _ReadControl()
		{
			byte[] packet;
			while ((packet = _controlStream.ReadDataOfLength(8)) != null) {
				uint command = BitConverter.ToUInt32(packet, 0);
				int length = BitConverter.ToInt32(packet, 4);
				byte[] payload = length > 0 ? _controlStream.ReadDataOfLength(length) : null;
				lock (_events) {
					if (command == Handshake) HandshakeInfo = (Dictionary<string, object>)PListDeserialization.Deserialize(payload);
					if (command == RSVPPayloadChannel) _rsvp = (Dictionary<string, object>)PListDeserialization.Deserialize(payload);
					if (command == Benchmark) BenchmarkEcho = payload;
					Monitor.PulseAll(_events);
				}
			}
			lock (_events) {
				ControlClosed = true;
				Monitor.PulseAll(_events);
			}
		}

		/// <summary>
		/// Blocks until the control stream ends.
		/// </summary>
		public bool WaitForControlClosed(int milliseconds)
		{
			lock (_events) {
				if (!ControlClosed) Monitor.Wait(_events, milliseconds);
				while (!ControlClosed && Monitor.Wait(_events, milliseconds)) { }
				return ControlClosed;
			}
		}

		/// <summary>
		/// Asks for the payload channel and connects it with the validation string from the RSVP
		/// (or the one given, after the length given), sent in two parts as TCP may deliver it;
		/// false when the muxer doesn't start.
		/// </summary>
		public bool OpenPayload(string validationOverride = null, ulong lengthOverride = 0)
		{
			lock (_events) _rsvp = null;
			SendCommand(OpenPayloadChannel, null);
			lock (_events) {
				while (_rsvp == null && !ControlClosed)
					Monitor.Wait(_events, 10000);
			}
			if (_rsvp == null) return false;
			TcpClient payload = new TcpClient(_host, (int)(long)_rsvp["Port"]) { ReceiveTimeout = 10000, NoDelay = true };
			byte[] validation = Encoding.UTF8.GetBytes(validationOverride ?? (string)_rsvp["Validate"]);
			try {
				payload.GetStream().Write(BitConverter.GetBytes(lengthOverride > 0 ? lengthOverride : (ulong)validation.Length), 0, 8);
				payload.GetStream().Write(validation, 0, validation.Length / 2);
				Thread.Sleep(200);
				payload.GetStream().Write(validation, validation.Length / 2, validation.Length - validation.Length / 2);
				SslStream ssl = _Secure(payload.GetStream(), false);
				ALNoSecurityProvider provider = new ALNoSecurityProvider();
				provider.InitializeSecurityOnStream(ssl, ALSecurityRole.ALSecurityRoleClient);
				_muxer = new ALStreamMuxer(provider);
				_muxer.ALStreamMuxerNewIncomingStreamEvent += (m, s) => { lock (_events) { IncomingStreams.Add(s); Monitor.PulseAll(_events); } };
				_muxer.ALStreamMuxerStreamClosingEvent += (m, s) => { lock (_events) { ClosedStreams.Add(s._StreamID); Monitor.PulseAll(_events); } };
				return _muxer.StartAsMaster(false);
			} catch (Exception e) {
				Console.WriteLine("Payload channel refused: {0}", e.Message);
				return false;
			}
		}

		public List<ALStream> IncomingStreams = new List<ALStream>();
		public List<uint> ClosedStreams = new List<uint>();

		/// <summary>
		/// Waits until the server opens a stream of its own, or gives null.
		/// </summary>
		public ALStream WaitForIncomingStream(int milliseconds)
		{
			lock (_events) {
				DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
				while (IncomingStreams.Count == 0 && DateTime.Now < end) Monitor.Wait(_events, 100);
				return IncomingStreams.Count > 0 ? IncomingStreams[0] : null;
			}
		}

		public bool WaitForClosedStream(uint id, int milliseconds)
		{
			lock (_events) {
				DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
				while (!ClosedStreams.Contains(id) && DateTime.Now < end) Monitor.Wait(_events, 100);
				return ClosedStreams.Contains(id);
			}
		}

		/// <summary>
		/// Sends rock id with its payload on a new stream and gives back the stream for the reply.
		/// </summary>
		public ALStream SendRock(long id, object payload)
		{
			var rock = new Dictionary<string, object> { { "r", id } };
			if (payload != null) rock["p"] = payload;
			byte[] data = PListSerialization.SerializeToBytes(rock, false);
			byte[] length = BitConverter.GetBytes((uint)data.Length);
			ALStream stream = _muxer.NewStreamWithName("rock");
			stream.WriteData(ref length);
			stream.WriteData(ref data);
			return stream;
		}

		/// <summary>
		/// A reply: a length and a property list, or an archive (it begins with its magic).
		/// </summary>
		public static object ReadReply(ALStream stream)
		{
			byte[] head = stream.ReadDataOfLength(4);
			if (head == null) return null;
			if (Encoding.ASCII.GetString(head) == SMArchives.ArchiveWriter.Magic)
				return ReadArchive(stream);
			return PListDeserialization.Deserialize(stream.ReadDataOfLength(BitConverter.ToInt32(head, 0)));
		}

		/// <summary>
		/// The archive after its magic: a header, then each file's attributes and bytes, then a
		/// zero length. Gives the archive's header and a list of (attributes, bytes).
		/// </summary>
		public static List<KeyValuePair<Dictionary<string, object>, byte[]>> ReadArchive(ALStream stream)
		{
			var files = new List<KeyValuePair<Dictionary<string, object>, byte[]>>();
			Dictionary<string, object> record;
			bool header = true;
			while ((record = _ReadRecord(stream)) != null) {
				byte[] data = new byte[0];
				if (!header && record.ContainsKey("length") && !(record.ContainsKey("isDir") && (bool)record["isDir"]))
					data = (long)record["length"] > 0 ? stream.ReadDataOfLength((int)(long)record["length"]) : data;
				files.Add(new KeyValuePair<Dictionary<string, object>, byte[]>(record, data));
				header = false;
			}
			return files;
		}

		private static Dictionary<string, object> _ReadRecord(ALStream stream)
		{
			byte[] head = stream.ReadDataOfLength(4);
			if (head == null || BitConverter.ToUInt32(head, 0) == 0) return null;
			return (Dictionary<string, object>)PListDeserialization.Deserialize(stream.ReadDataOfLength((int)BitConverter.ToUInt32(head, 0)));
		}

		public void Close()
		{
			if (_muxer != null) _muxer._SelfDestruct();
			_control.Close();
		}
	}
}
