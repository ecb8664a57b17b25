/*
 * Publishes a TCP service over Bonjour and accepts one peer at a time. It wraps each peer in an
 * ALConnection with a fresh ALSSLProvider, then relays that connection's events to the session's
 * own events. StartServer opens the listener and publishes; ClientAccepted runs on the accept
 * callback; StopServer tears everything down. All three share _networkServerShouldBeUp, which
 * tells callbacks arriving after a stop to do nothing. Every forwarding handler throws when no
 * observer is attached, so subscribe before calling StartServer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using AutoLoader;
using SMUtilities;
using SMBonjour;

namespace AutoLoader {

	public class ALSession {
		#region Events
		public delegate bool
		ALSessionShouldAcceptPeerCertificatesHandler(ALSession session,
													 X509Certificate[] localCertificates,
													 X509Certificate[] peerCertificates);
		public event ALSessionShouldAcceptPeerCertificatesHandler
		ALSessionShouldAcceptPeerCertificatesEvent;
		
		public delegate void
		ALSessionIsActiveHandler(ALSession session);
		public event ALSessionIsActiveHandler
		ALSessionIsActiveEvent;
		
		public delegate void
		ALSessionNewIncomingStreamHandler(ALSession session, ALStream stream);
		public event ALSessionNewIncomingStreamHandler
		ALSessionNewIncomingStreamEvent;
		
		public delegate void
		ALSessionStreamClosingHandler(ALSession session, ALStream stream);
		public event ALSessionStreamClosingHandler
		ALSessionStreamClosingEvent;
		
		public delegate void
		ALSessionInterruptedHandler(ALSession session);
		public event ALSessionInterruptedHandler
		ALSessionInterruptedEvent;
		
		public delegate void
		ALSessionAuthenticationVersionMismatchHandler(ALSession session);
		public event ALSessionAuthenticationVersionMismatchHandler
		ALSessionAuthenticationVersionMismatchEvent;
		
		#endregion
		
		#region Constants
		
		/// <summary>
		/// Advertised to peers as the "version" TXT entry, here "2".
		/// </summary>
		private const int ALNetworkProtocolCurrentVersion = 2;
		
		#endregion

		public ALSession(string type) {
			_type = type;
			// Next's upper bound is exclusive, so the suffix is always eight digits, for example
			// "AL-12345678".
			_name = string.Format("AL-{0}", new Random().Next(10000000, 99999999));
		}
		
		#region Properties

		// set
		public string Type { get { return _type; }	}
		/// <summary>
		/// Read only when publishing, so a new name takes effect at the next StartServer.
		/// </summary>
		public string Name { get { return _name; } set { _name = value; } }

		public Dictionary<string, object> TxtRecord {
			get { return _txtRecord; }
			// Pushes the record to the live publication if one exists; otherwise it is used by the
			// next StartServer. Setting null makes StartServer regenerate the default record.
			set {
				_txtRecord = value;
				if (_bonjourServer != null)
					_bonjourServer.UpdateTXTRecord(_txtRecord);
			}
		}

		// get
		public bool HasEverBeenConnected { get { return _hasEverBeenConnected; } }
		
		#endregion
		
		#region Methods
		
		// This is a fix to make sure that the computer doesn't disappear
		// in iTunes when we try to do stuff below 1.0.1.
		public void _JoinOnBigSSLV3BufferReversion() {
			// Does nothing until a peer has been accepted, because the provider is only assigned
			// in ClientAccepted.
			if (_securityProvider != null)
				_securityProvider._JoinOnBigSSLV3BufferReversion();
		}
		
		public bool StartServer() {
			SMLogging.LogV("{0}: Starting server...", this);
			
			// Start Bonjour daemon and publish our service
			if (_txtRecord == null)
				_txtRecord = _GenerateTxtRecord();
			
			// Ensures only one publication is live; StartServer is also re-entered from the
			// interruption handler.
			if (_bonjourServer != null) {
				_bonjourServer.StopPublishing();
				_bonjourServer = null;
			}
			
			// Set before arming the accept so ClientAccepted does not discard the peer.
			_networkServerShouldBeUp = true;
			
			if (_tcpListener == null) {
				// Port 0 lets the OS pick a free port. The listener is kept across restarts, so
				// later publications reuse the same port.
				_tcpListener = new TcpListener(IPAddress.Any, 0);
				_tcpListener.Start();
			}

			// Wait for clients
			_tcpListener.BeginAcceptTcpClient(new AsyncCallback(ClientAccepted),
											  _tcpListener);
			_bonjourServer = new BonjourServer(_type, _txtRecord);
			// The real port is known only after Start, so it is read back here for Bonjour.
			_port = ((IPEndPoint)_tcpListener.LocalEndpoint).Port;
			_bonjourServer.Publish(_name, _port);
			
			SMLogging.Log("Publishing {0} on port {1}...", _name, _port);
			SMLogging.Log("TXT Record: {0}", _txtRecord);
			
			// Always true; failures surface as exceptions instead.
			return true;
		}
		
		public void StopServer() {
			// Makes repeated calls no-ops. The flag is cleared first so a pending ClientAccepted
			// sees it and returns.
			if (_networkServerShouldBeUp) {
				_networkServerShouldBeUp = false;
				
				if (_bonjourServer != null) {
					_bonjourServer.StopPublishing();
					_bonjourServer = null;
				}
				
				if (_tcpListener != null) {
					// Stopping the listener completes the pending accept; its callback returns
					// early because the flag is already false.
					_tcpListener.Stop();
					_tcpListener = null;
				}
				
				if (_activeConnection != null) {
					_activeConnection.Destroy();
					_activeConnection = null;
				}
			}
		}
		#endregion

		#region Internal Session stuff
		
		private Dictionary<string, object> _GenerateTxtRecord() {
			Dictionary<string, object> txtRecord = new Dictionary<string, object>() {
				{"version", string.Format("{0}", ALNetworkProtocolCurrentVersion)},
				{"pc", "1"},
				{"os-version", string.Format("{0}", Environment.OSVersion.Version.Major)},
				{"client-version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()},
				{"model", "public.generic-pc"},
				{"name", Environment.MachineName},
				{"capabilities", BitConverter.GetBytes((ulong)0)}};
		      
			// The session certificate's public key is split into public-key-N entries and merged
			// into the record.
			byte[] publicKeyData = ALSSLProvider.SessionCertificate().GetPublicKey();
			Dictionary<string, object> keyTxtRecord = _TxtRecordPublicKeyValuesWithData(publicKeyData);
			foreach (string key in keyTxtRecord.Keys)
				txtRecord[key] = keyTxtRecord[key];
			
			return txtRecord;
		}
		
		/// <summary>
		/// Splits data into chunks of at most 128 bytes. For example, 270 bytes gives public-key-0
		/// (128), public-key-1 (128) and public-key-2 (14). Empty data yields an empty dictionary.
		/// </summary>
		private Dictionary<string, object> _TxtRecordPublicKeyValuesWithData(byte[] data) {
			int chunkMaxSize	= 128;
			Dictionary<string, object> keys = new Dictionary<string, object>();
			
			int offset = 0;
			int pkIndex = 0;
			
			while (offset < data.Length) {
				int remainingSize = data.Length - offset;
				int chunkSize = (remainingSize > chunkMaxSize) ? chunkMaxSize : remainingSize;
				byte[] chunk = new byte[chunkSize];
				Buffer.BlockCopy(data, offset, chunk, 0, chunkSize);
				
				string key = string.Format("public-key-{0}", pkIndex);
				keys[key] = chunk;
				
				++pkIndex;
				offset += chunkSize;
			}
			
			return keys;
		}
		
		/// <summary>
		/// A new accept is requested only after a peer fails to connect, so no further peers are
		/// taken while one is active.
		/// </summary>
		private void ClientAccepted(IAsyncResult result) {
			
			// Love, racecondition
			if (!_networkServerShouldBeUp)
				return;
			
			// Any failure below, including the observer checks, lands in the catch, which stops
			// the server and reports an interruption.
			try {
				TcpListener listener	= (TcpListener)result.AsyncState;
				TcpClient client		= listener.EndAcceptTcpClient(result);
				
				IPEndPoint ipe			= (IPEndPoint)client.Client.RemoteEndPoint;
				string addressString	= string.Format("{0}:{1}", ipe.Address, ipe.Port);
				
				SMLogging.Log("{0}: TCP client accepted: {1}", this, addressString);
				
				// Replaces the previous provider with a new one per peer;
				// _JoinOnBigSSLV3BufferReversion acts on this latest one.
				_securityProvider = (ALSSLProvider)InstantiateSecurityProvider();
				ALConnection connection	= new ALConnection(client.GetStream(), this,
														   _securityProvider,
														   true, addressString);
				// Attached before StartWithTimeout so the handler is in place if the mismatch is
				// raised while starting.
				connection.ALConnectionAuthenticationVersionMismatchEvent +=
				      new ALConnection.ALConnectionAuthenticationVersionMismatchHandler(
				     session_ALConnectionAuthenticationVersionMismatchEvent);
				// On failure the session keeps no connection and waits for the next peer.
				if (!connection.StartWithTimeout(_hasEverBeenConnected)) {
					SMLogging.Log(
					   "{0}: Failed to start ALConnection!", this);
					// Re-arms the accept so the next peer can try.
					listener.BeginAcceptTcpClient(new AsyncCallback(ClientAccepted), listener);
					return;
				} else if (!_networkServerShouldBeUp) {
					// Stopped while the connection was starting
					connection.Destroy();
				} else {
					// No new accept is issued on success, so the listener stays idle until an
					// interruption calls StartServer again.
					_activeConnection = connection;
					
					_activeConnection.ALConnectionInterruptedEvent +=
						new ALConnection.ALConnectionInterruptedHandler(
						session_ALConnectionInterruptedEvent);
					_activeConnection.ALConnectionNewIncomingStreamEvent +=
						new ALConnection.ALConnectionNewIncomingStreamHandler(
						session_ALConnectionNewIncomingStreamEvent);
					_activeConnection.ALConnectionStreamClosingEvent +=
						new ALConnection.ALConnectionStreamClosingHandler(
						session_ALConnectionStreamClosingEvent);
					
					// Passed to StartWithTimeout for every later peer.
					_hasEverBeenConnected = true;
					
					// If nobody observes, the throw is caught below, which stops the server and
					// raises ALSessionInterruptedEvent.
					if (ALSessionIsActiveEvent != null)
						ALSessionIsActiveEvent(this);
					else
						throw new Exception("ALSession has no is active observer");
				}
			} catch (Exception e) {
				// After a stop, exceptions are dropped silently. If there is no interruption
				// observer, the throw escapes the callback.
				if (_networkServerShouldBeUp) {
					SMLogging.Log("*** Exception in ClientAccepted:\n\n{0}", e);
					StopServer();
					
					if (ALSessionInterruptedEvent != null)
						ALSessionInterruptedEvent(this);
					else
						throw new Exception("ALSession has no interruption observers");
				}
			}
		}
		#endregion
		
		
		#region Stream Stuff
		
		/// <summary>
		/// Each call builds an independent provider whose certificate decision is routed to this
		/// session.
		/// </summary>
		public ISecurityProvider InstantiateSecurityProvider() {
			ALSSLProvider sslProvider = new ALSSLProvider();
			
			sslProvider.ALSSLProviderShouldAcceptPeerCertificatesEvent +=
				new ALSSLProvider.ALSSLProviderShouldAcceptPeerCertificatesHandler(
					session_ALSSLProviderShouldAcceptPeerCertificatesEvent);
			
			return sslProvider;
		}
		
		public ALStream NewStreamWithName(string name) {
			// Needs an active connection; _activeConnection is null before the first peer and
			// after an interruption or StopServer.
			return _activeConnection.NewStreamWithName(name);
		}
		
		public void CloseStream(ALStream stream) {
			_activeConnection.CloseStream(stream);
		}
		
		#endregion
		
		#region Event Handlers
		
		private bool session_ALSSLProviderShouldAcceptPeerCertificatesEvent(ALSSLProvider sslProvider,
																			X509Certificate[] localCerts,
																			X509Certificate[] peerCerts) {
			// The accept-or-reject decision for peer certificates rests entirely with the
			// session's observer.
			if (ALSessionShouldAcceptPeerCertificatesEvent != null)
				return
				    ALSessionShouldAcceptPeerCertificatesEvent(this, localCerts, peerCerts);
			else
				throw new Exception("ALSession has no cert acceptance observers");
		}
		
		private void session_ALConnectionNewIncomingStreamEvent(ALConnection connection,
																ALStream stream) {
			if (ALSessionNewIncomingStreamEvent != null)
				ALSessionNewIncomingStreamEvent(this, stream);
			else
				throw new Exception("ALSession has no new stream observers");
		}
		
		private void session_ALConnectionStreamClosingEvent(ALConnection connection, ALStream stream) {
			if (ALSessionStreamClosingEvent != null)
				ALSessionStreamClosingEvent(this, stream);
			else
				throw new Exception("ALSession has no stream closing observers");
		}
		
		private void session_ALConnectionInterruptedEvent(ALConnection connection) {
			SMLogging.Log("ALSession: interrupted");
			
			// Observers hear of the interruption before the restart. If one calls StopServer, the
			// flag is false and no restart happens.
			if (ALSessionInterruptedEvent != null)
				ALSessionInterruptedEvent(this);
			else
				throw new Exception("ALSession has no interruption observers");
			
			if (_networkServerShouldBeUp) {
				// Dropping the connection and calling StartServer republishes on the same listener
				// and re-arms the accept.
				_activeConnection = null;
				StartServer();
			}
		}
		
		private void session_ALConnectionAuthenticationVersionMismatchEvent(ALConnection connection) {
			if (ALSessionAuthenticationVersionMismatchEvent != null)
				ALSessionAuthenticationVersionMismatchEvent(this);
			else
				throw new Exception(
					"ALSession has no authentication version mismatch observers");
		}
		
		#endregion

		#region Fields

		private string _name;
		private string _type;
		private BonjourServer _bonjourServer;
		private Dictionary<string, object> _txtRecord;
		private ALConnection _activeConnection;
		/// <summary>
		/// The provider of the most recently accepted peer.
		/// </summary>
		private ALSSLProvider _securityProvider;
		private TcpListener _tcpListener;
		/// <summary>
		/// The listener's port, as published over Bonjour.
		/// </summary>
		private int _port;
		/// <summary>
		/// Becomes true after the first successful connection and is never reset.
		/// </summary>
		private bool _hasEverBeenConnected	 = false;
		/// <summary>
		/// True from StartServer until StopServer; checked by callbacks to ignore work arriving
		/// after a stop.
		/// </summary>
		private bool _networkServerShouldBeUp = false;
		
		#endregion
		
	}
}
