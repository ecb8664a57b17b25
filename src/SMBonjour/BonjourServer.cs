using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using SMUtilities;

namespace SMBonjour
{
	/// <summary>
	/// Publishes one service through the dns_sd C API. When the daemon can't be reached the error
	/// is logged and the caller goes on unpublished.
	/// </summary>
	public class BonjourServer
	{
		private delegate void DNSServiceRegisterReply(IntPtr sdRef, uint flags, int errorCode,
			string name, string regtype, string domain, IntPtr context);

		[DllImport("dnssd")]
		private static extern int DNSServiceRegister(out IntPtr sdRef, uint flags, uint interfaceIndex,
			string name, string regtype, string domain, string host, ushort port, ushort txtLen,
			byte[] txtRecord, DNSServiceRegisterReply callBack, IntPtr context);

		[DllImport("dnssd")]
		private static extern int DNSServiceUpdateRecord(IntPtr sdRef, IntPtr recordRef, uint flags,
			ushort rdlen, byte[] rdata, uint ttl);

		[DllImport("dnssd")]
		private static extern void DNSServiceRefDeallocate(IntPtr sdRef);

		private string _type;
		private byte[] _txtRecord;
		private IntPtr _service = IntPtr.Zero;
		// Kept so the collector doesn't take the callback while the library holds it.
		private DNSServiceRegisterReply _reply;

		public BonjourServer(string type, Dictionary<string, object> txtRecord)
		{
			_type = type;
			_txtRecord = TXTRecordData(txtRecord);
			_reply = new DNSServiceRegisterReply(_DidRegister);
		}

		public bool Publish(string name, int port)
		{
			try {
				int error = DNSServiceRegister(out _service, 0, 0, name, _type, null, null,
					(ushort)IPAddress.HostToNetworkOrder((short)port), (ushort)_txtRecord.Length,
					_txtRecord, _reply, IntPtr.Zero);
				if (error != 0) {
					SMLogging.Log("Bonjour: failed to publish {0} ({1}): error {2}", name, _type, error);
					_service = IntPtr.Zero;
					return false;
				}
				return true;
			} catch (Exception e) {
				SMLogging.Log("Bonjour: failed to publish {0} ({1}): {2}", name, _type, e.Message);
				_service = IntPtr.Zero;
				return false;
			}
		}

		/// <summary>
		/// The session may stop publishing from its own thread and from a connection's at once;
		/// the service is given back once.
		/// </summary>
		public void StopPublishing()
		{
			lock (this) {
				if (_service != IntPtr.Zero) {
					DNSServiceRefDeallocate(_service);
					_service = IntPtr.Zero;
				}
			}
		}

		public bool UpdateTXTRecord(Dictionary<string, object> txtRecord)
		{
			_txtRecord = TXTRecordData(txtRecord);
			int error;
			lock (this) {
				if (_service == IntPtr.Zero)
					return false;
				error = DNSServiceUpdateRecord(_service, IntPtr.Zero, 0, (ushort)_txtRecord.Length, _txtRecord, 0);
			}
			if (error != 0)
				SMLogging.Log("Bonjour: failed to update the TXT record: error {0}", error);
			return error == 0;
		}

		private void _DidRegister(IntPtr sdRef, uint flags, int errorCode, string name, string regtype, string domain, IntPtr context)
		{
			SMLogging.Log("Bonjour: registered {0}.{1}{2}: {3}", name, regtype, domain, errorCode);
		}

		/// <summary>
		/// Each entry is a length byte and "key=value"; values are strings (UTF-8) or byte arrays.
		/// </summary>
		private static byte[] TXTRecordData(Dictionary<string, object> txtRecord)
		{
			MemoryStream data = new MemoryStream();
			foreach (KeyValuePair<string, object> entry in txtRecord) {
				byte[] value = (entry.Value is byte[]) ? (byte[])entry.Value : Encoding.UTF8.GetBytes(entry.Value.ToString());
				byte[] key = Encoding.UTF8.GetBytes(entry.Key + "=");
				data.WriteByte((byte)(key.Length + value.Length));
				data.Write(key, 0, key.Length);
				data.Write(value, 0, value.Length);
			}
			return data.ToArray();
		}
	}
}
