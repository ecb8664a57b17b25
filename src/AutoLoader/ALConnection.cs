/*
 * Runs one authenticated link to a peer over a stream secured by a security provider. The link is
 * a control channel plus an optional multiplexed payload channel. StartWithTimeout secures the
 * stream and then starts three threads over the control stream: a pinger, a monitor that reads and
 * dispatches command packets, and a watchdog that destroys the link after a long silence. An
 * open-payload command makes the monitor start a thread that listens on a TCP port. That thread
 * sends the port and a one-time string back over control, checks the string the peer sends back,
 * and runs a muxer whose stream events are forwarded to this object's events. The threads share
 * _controlStream, _lastTickle and _sampling; Destroy nulls _controlStream and the loops stop once
 * they see null. _hasDisconnected, checked under lock(this), lets only one of the watchdog and the
 * muxer interruption path destroy the link and notify.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text;
using SMUtilities;
using System.Collections.Generic;

namespace AutoLoader
{
	public class ALConnection
	{
		#region Control Communications Specifics
		
		/// <summary>
		/// Stream ID handed to the control ALStream; it is reserved for the control channel.
		/// </summary>
		private const uint ALConnectionControlStreamID = 0;
		
		/// <summary>
		/// Wire values come from declaration order: ping is 1, benchmark 2, open 3, RSVP 4,
		/// handshake 5, password 6, so reordering members changes the protocol.
		/// </summary>
		private enum ALStreamControlCommand : int
		{
			ALStreamControlPingCommand = 1,
			ALStreamControlBenchmarkCommand,
			ALStreamControlOpenPayloadChannelCommand,
			ALStreamControlRSVPPayloadChannelCommand,
			ALStreamControlHandshakeCommand,
			ALStreamControlPasswordCommand
		}
		
		/// <summary>
		/// Header of every control message: two uints, which Marshal.SizeOf reports as 8 bytes,
		/// sent in native byte order. It is followed by commandPayloadSize bytes of payload, or
		/// nothing when that is zero.
		/// </summary>
		private struct ALStreamControlPacket
		{
			// ALStreamControlCommand
			public uint controlCommandID;
			public uint commandPayloadSize;
		}
		
		/// <summary>
		/// Seconds between outgoing pings.
		/// </summary>
		private const int ALPingInterval = 3;
		/// <summary>
		/// Seconds of silence after which the watchdog destroys the link, a span covering several
		/// ping intervals.
		/// </summary>
		private const int ALPingTimeout = 20;
		private const string ALControlHandshakeRemoteInterfaceTypeKey = "RemoteInterfaceType";
		private const string ALControlHandshakeInterfaceMapKey = "InterfaceMap";
		private const string ALControlPayloadBringupPortKey = "Port";
		private const string ALControlPayloadBringupValidateKey = "Validate";
		
		#endregion
		/// <summary>
		/// Backing delegates for the events below; their accessors are Synchronized, so they lock
		/// this instance, the same monitor the disconnect paths take with lock(this).
		/// </summary>
		private ALConnectionNewIncomingStreamHandler _newIncomingStreamHandler;
		private ALConnectionStreamClosingHandler _streamClosingHandler;
		private ALConnectionInterruptedHandler _interruptedHandler;
		private ALConnectionAuthenticationVersionMismatchHandler _authenticationVersionMismatchHandler;
		
		public event ALConnectionNewIncomingStreamHandler ALConnectionNewIncomingStreamEvent {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_newIncomingStreamHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_newIncomingStreamHandler -= value;
			}
		}
		
		public event ALConnectionStreamClosingHandler ALConnectionStreamClosingEvent {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_streamClosingHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_streamClosingHandler -= value;
			}
		}
		
		public event ALConnectionInterruptedHandler ALConnectionInterruptedEvent {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_interruptedHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_interruptedHandler -= value;
			}
		}
		
		public event ALConnectionAuthenticationVersionMismatchHandler ALConnectionAuthenticationVersionMismatchEvent {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_authenticationVersionMismatchHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_authenticationVersionMismatchHandler -= value;
			}
		}
		
		public delegate void ALConnectionNewIncomingStreamHandler(ALConnection connection, ALStream stream);
		public delegate void ALConnectionStreamClosingHandler(ALConnection connection, ALStream stream);
		public delegate void ALConnectionInterruptedHandler(ALConnection connection);
		public delegate void ALConnectionAuthenticationVersionMismatchHandler(ALConnection connection);
		
		private bool _isServer;
		private ALSession _session;
		private ISecurityProvider _securityProvider;
		private ALStreamMuxer _muxer;
		private Stream _connectionStream;
		private string _logDescription;
		private ALStream _controlStream;
		/// <summary>
		/// Set once, under lock(this), by whichever of the watchdog or the muxer interruption
		/// handler first tears the link down.
		/// </summary>
		private bool _hasDisconnected;
		/// <summary>
		/// Time of the last received ping or benchmark; the watchdog measures idleness from here.
		/// </summary>
		private DateTime _lastTickle;
		/// <summary>
		/// True from a benchmark header's arrival until its echo is sent, and the watchdog skips
		/// its timeout check meanwhile.
		/// </summary>
		private bool _sampling;
		/// <summary>
		/// Throughput of the last benchmark payload, in megabytes per second.
		/// </summary>
		private double _sample;
		/// <summary>
		/// Stays false until a password command arrives; before that the monitor accepts only ping
		/// and password.
		/// </summary>
		private bool _connectionAuthorized = false;
		/// <summary>
		/// Auto-reset event used as a mutex so the ping thread and the monitor never interleave one
		/// packet's header and payload.
		/// </summary>
		private EventWaitHandle _controlWriteLock;
		
		private TcpListener _payloadChannelTcpListener;
		private ISecurityProvider _payloadSecurityProvider;
		/// <summary>
		/// One-time GUID string that the peer must send back on the new payload socket.
		/// </summary>
		private string _payloadConnectionValidation;
		
		
		
		/// <summary>
		/// Only stores its arguments; no I/O or threads start until StartWithTimeout.
		/// </summary>
		public ALConnection(Stream stream, ALSession session, ISecurityProvider securityProvider, bool asServer, string logDescription)
		{
			this._connectionStream = stream;
			this._session = session;
			this._securityProvider = securityProvider;
			this._isServer = asServer;
			this._logDescription = logDescription;
		}
		
		
		#region Connection Timeout wrapper methods
		
		/// <summary>
		/// If security setup fails, it closes the stream and returns false. Otherwise it starts the
		/// control threads and returns true without waiting for any reply from the peer.
		/// </summary>
		public bool StartWithTimeout(bool timeout)
		{
			SMLogging.Log("ALConnection: starting");
			
			// Initialize secure connection
			if (this._securityProvider.InitializeSecurityOnStream(this._connectionStream, (this._isServer == true) ? ALSecurityRole.ALSecurityRoleServer : ALSecurityRole.ALSecurityRoleClient) == false)
			{
				SMLogging.Log("Security provider {0} did not initialize", this._securityProvider);
				this._connectionStream.Close();
				return false;
			}
			
			this.InitializeControlStream();
			
			return true;
		}
		#endregion
		
		#region Control Stream Management and Communication Methods
		
		/// <summary>
		/// The order matters. The write lock must exist before the ping thread writes.
		/// _RegisterActivity must run before the watchdog starts, because _lastTickle otherwise
		/// holds DateTime.MinValue and the first check would see an idle time of centuries and time
		/// out at once.
		/// </summary>
		private void InitializeControlStream()
		{
			// If we don't have a control stream yet, create one
			if (this._controlStream == null)
			{
				string controlStreamName = String.Format("{0}-ControlStream", this._logDescription);
				this._controlStream = new ALStream(ALConnectionControlStreamID, controlStreamName, this._securityProvider._Stream());
				this._controlStream.Mode = ALStreamMode.ALStreamModeDirect;
				
				SMLogging.Log("{0}: Initializing control stream: {1}", this, this._controlStream);
				
				// Unnamed, so each connection has its own lock
				this._controlWriteLock = new EventWaitHandle(false, EventResetMode.AutoReset);
				this._controlWriteLock.Set();
			}
			
			// Set up control stream bookkeeping
			this._RegisterActivity();
			
			// Start sending control socket pings
			this._StartControlPing();
			
			// Start monitoring control socket pings
			this._StartControlMonitor();
			
			// Start the control stream watchdog
			this._StartControlWatchdog();
			
			// Kick off control handshake
			this._RespondToHandshake();
		}
		
		private void _RegisterActivity()
		{
			this._lastTickle = DateTime.Now;
		}
		
		#region Control Ping
		
		private void _StartControlPing()
		{
			Thread pingThread = new Thread(this._ControlPing);
			pingThread.Name = String.Format("Ping {0}", this);
			pingThread.Start(this._controlStream);
		}
		
		/// <summary>
		/// Loops until Destroy nulls _controlStream, checking only between 3 second sleeps. A
		/// failed send is logged but not fatal; the link is torn down only by the watchdog or the
		/// muxer.
		/// </summary>
		private void _ControlPing(object obj)
		{
			while (this._controlStream != null)
			{
				bool retVal = this._WriteCommandToControl(ALStreamControlCommand.ALStreamControlPingCommand, null);
				if (retVal == true)
				{
					SMLogging.LogV("Ping...");
				}
				else
				{
					SMLogging.Log("Failed to send ping!");
				}
				Thread.Sleep(ALPingInterval * 1000);
			}
			SMLogging.Log("Control ping exiting...");
		}
		
		/// <summary>
		/// Builds the 8-byte header, then writes it and any payload while holding the write lock.
		/// _controlStream is copied to a local so that Destroy nulling it midway yields false
		/// instead of a null dereference. A ping, for example, writes header {1, 0} and no payload.
		/// The payload is skipped if the header write fails.
		/// </summary>
		private bool _WriteCommandToControl(ALStreamControlCommand command, byte[] payload)
		{
			bool retVal = false;
			
			ALStreamControlPacket packet = new ALStreamControlPacket();
			packet.controlCommandID = (uint)command;
			if (payload != null)
			{
				packet.commandPayloadSize = (uint)payload.Length;
			}
			else {
				packet.commandPayloadSize = 0;
			}
			
			// Blocks until the event is signaled, and the auto-reset clears it so only this thread
			// proceeds until Set below.
			this._controlWriteLock.WaitOne();
			
			ALStream controlStream = this._controlStream;
			byte[] packetData = this._ControlPacketToByteArray(packet);
			retVal = controlStream != null && controlStream.WriteData(ref packetData, 0, packetData.Length, false);
			if (retVal == true && packet.commandPayloadSize > 0)
			{
				retVal = controlStream.WriteData(ref payload, 0, payload.Length, false);
			}
			
			this._controlWriteLock.Set();
			
			return retVal;
		}
		
		#endregion
		
		#region Control Monitoring
		
		
		private void _StartControlMonitor()
		{
			Thread monThread = new Thread(this._ControlMonitor);
			monThread.Name = String.Format("Control Monitor {0}", this);
			monThread.Start(this._controlStream);
		}
		
		/// <summary>
		/// Reads packets until a read fails or a disconnect is reported. Any command other than
		/// ping or password, arriving before password, destroys the link and raises the mismatch
		/// event; if nobody observes that event it throws on this thread.
		/// </summary>
		private void _ControlMonitor(object obj)
		{
			ALStreamControlCommand command;
			byte[] commandPayload;
			
			while (this._ReadCommandFromControl(out command, out commandPayload))
			{
				if (this._connectionAuthorized == false && command != ALStreamControlCommand.ALStreamControlPingCommand && command != ALStreamControlCommand.ALStreamControlPasswordCommand)
				{
					SMLogging.Log("{0} - Received control command when the connection hasn't been authorized", this);
					this.Destroy();
					if (this._authenticationVersionMismatchHandler != null)
					{
						this._authenticationVersionMismatchHandler(this);
						break;
					}
					else {
						throw new Exception("ALConnection has no authentication version mismatch observers");
					}
				}
				
				// Decide what to do with the command
				switch (command)
				{
				case ALStreamControlCommand.ALStreamControlPingCommand:
					SMLogging.Log("{0} - Pong on {1}", this, this._controlStream);
					// Update last activity
					this._RegisterActivity();
					break;
					
				// Echoes the payload so the peer can time the round trip, refreshes activity and
				// clears _sampling so the watchdog's timeout check resumes.
				case ALStreamControlCommand.ALStreamControlBenchmarkCommand:
					SMLogging.Log("{0}: Received sample of length {1} from client", this, commandPayload.Length);
					// Echo back to client
					if (this._WriteCommandToControl(ALStreamControlCommand.ALStreamControlBenchmarkCommand, commandPayload) == true)
					{
						SMLogging.Log("{0}: Returned sample to client", this);
					}
					else
					{
						SMLogging.Log("{0}: Failed to return sample to client", this);
					}
					this._RegisterActivity();
					this._sampling = false;
					break;
					
				// Runs on its own thread because accepting the payload socket blocks, and the
				// monitor must keep reading pings meanwhile.
				case ALStreamControlCommand.ALStreamControlOpenPayloadChannelCommand:
					Thread openPayloadChannelThread = new Thread(this._OpenPayloadChannel);
					openPayloadChannelThread.Name = String.Format("Open Payload Channel {0}", this);
					openPayloadChannelThread.Start(this._controlStream);
					break;
					
				case ALStreamControlCommand.ALStreamControlPasswordCommand:
					this._connectionAuthorized = true;
					break;
					
				// Received RSVP and handshake commands are accepted without action.
				case ALStreamControlCommand.ALStreamControlRSVPPayloadChannelCommand:
					break;
				case ALStreamControlCommand.ALStreamControlHandshakeCommand:
					break;
					
				default:
					SMLogging.Log("Received unknown control command: {0}", command);
					break;
					
				}
			}
			
			SMLogging.Log("{0}: Control monitor exiting...", this);
		}
		
		#endregion
		
		#region Handshake
		
		/// <summary>
		/// Sends a property-list dictionary holding an empty interface map and the interface type
		/// 1. It returns false without writing if serialization fails.
		/// </summary>
		private bool _RespondToHandshake()
		{
			Dictionary<string, object> root = new Dictionary<string, object>();
			
			// Generate interface map
			root.Add(ALConnection.ALControlHandshakeInterfaceMapKey, new Dictionary<string, object>());

			root.Add(ALConnection.ALControlHandshakeRemoteInterfaceTypeKey, 1);
			
			byte[] data = PListSerialization.SerializeToBytes(root, false);
			if (data == null)
			{
				SMLogging.Log("Failed to serialize local address/if map!");
				return false;
			}
			
			return this._WriteCommandToControl(ALStreamControlCommand.ALStreamControlHandshakeCommand, data);
		}
		
		#endregion
		
		/// <summary>
		/// Reads the fixed-size header and then exactly commandPayloadSize payload bytes. A thrown
		/// exception or an empty result on the header read returns false, which ends the monitor
		/// loop. The ping value assigned on that path only satisfies the out parameter.
		/// </summary>
		private bool _ReadCommandFromControl(out ALStreamControlCommand command, out byte[] payload)
		{
			// Read the packet
			ALStreamControlPacket packet = new ALStreamControlPacket();
			byte[] recvBytes = null;
			try {
				recvBytes = this._controlStream.ReadDataOfLength(Marshal.SizeOf(packet));
			}
			catch (Exception) {
				recvBytes = null;
			}
			if (recvBytes == null || recvBytes.Length == 0)
			{
				command = ALStreamControlCommand.ALStreamControlPingCommand;
				payload = null;
				return false;
			}
			// Convert packet to class
			packet = this._ByteArrayToControlPacket(recvBytes);
			DateTime before = DateTime.Now;
			
			// Determine of we have a sample
			if (packet.controlCommandID == (uint)ALStreamControlCommand.ALStreamControlBenchmarkCommand)
			{
				this._sampling = true;
			}
			
			// Process packet
			command = (ALStreamControlCommand)packet.controlCommandID;
			byte[] payloadData = null;
			if (packet.commandPayloadSize > 0)
			{
				payloadData = this._controlStream.ReadDataOfLength((int)packet.commandPayloadSize);
				if (payloadData == null || payloadData.Length == 0)
				{
					payload = null;
					return false;
				}
			}
			payload = payloadData;
			
			if (packet.controlCommandID == (uint)ALStreamControlCommand.ALStreamControlBenchmarkCommand)
			{
				// Megabytes per second over the payload read alone: 1048576 bytes read in 0.5 s
				// gives 1 / 0.5 = 2.0. A zero elapsed time makes this double division yield
				// infinity rather than throw.
				this._sample = (double)packet.commandPayloadSize / 1024.0 / 1024.0 / (DateTime.Now-before).TotalSeconds;
			}
			
			return true;
		}
		
		private void _StartControlWatchdog()
		{
			Thread watchdogThread = new Thread(this._ControlWatchdog);
			watchdogThread.Name = String.Format("Control Watchdog {0}", this);
			watchdogThread.Start(this._controlStream);
		}
		
		/// <summary>
		/// Wakes once a second. Once idle time exceeds ALPingTimeout it tears down under the shared
		/// lock and leaves the loop; the lock and the flag make sure it does not destroy or notify
		/// a second time after the muxer path has done so.
		/// </summary>
		private void _ControlWatchdog(object obj)
		{
			while (this._controlStream != null)
			{
				double sinceLastActivity = this._SecondsSinceLastActivity();
				if (this._sampling == false)
				{
					if (sinceLastActivity > ALConnection.ALPingTimeout)
					{
						lock (this)
						{
							if (this._hasDisconnected == false)
							{
								this._hasDisconnected = true;
								SMLogging.Log("{0} timed out after {1} seconds", this, sinceLastActivity);
								// Destroy nulls _controlStream, which also stops the ping thread;
								// the break below exits this loop without waiting for the next
								// check.
								this.Destroy();
								if (this._interruptedHandler != null)
								{
									this._interruptedHandler(this);
								}
								else
								{
									throw new Exception("ALConnection has no interruption observers");
								}
							}
						}
						break;
					}
					else if (sinceLastActivity > 1.0)
					{
						SMLogging.Log("No ping in {0} seconds...", sinceLastActivity);
					}
					Thread.Sleep(1000);
				}
			}
			SMLogging.Log("{0}: Control watchdog exiting...", this);
		}
		
		private double _SecondsSinceLastActivity()
		{
			return (DateTime.Now - this._lastTickle).TotalSeconds;
		}
		#endregion
		#region Payload channel management methods
		
		/// <summary>
		/// Copies the struct through a temporary unmanaged buffer of Marshal.SizeOf bytes into a
		/// managed array, so the wire layout is the marshaled layout in native byte order.
		/// </summary>
		private byte[] _ControlPacketToByteArray(ALStreamControlPacket packet)
		{
			int size = Marshal.SizeOf(packet);
			byte[] bytes = new byte[size];
			IntPtr bytesPtr = Marshal.AllocHGlobal(size);
			Marshal.StructureToPtr(packet, bytesPtr, true);
			Marshal.Copy(bytesPtr, bytes, 0, size);
			Marshal.FreeHGlobal(bytesPtr);
			return bytes;
		}
		
		/// <summary>
		/// Reverse of _ControlPacketToByteArray; it reads the first Marshal.SizeOf bytes of the
		/// array.
		/// </summary>
		private ALStreamControlPacket _ByteArrayToControlPacket(byte[] bytes)
		{
			ALStreamControlPacket packet = new ALStreamControlPacket();
			int size = Marshal.SizeOf(packet);
			IntPtr bytesPtr = Marshal.AllocHGlobal(size);
			Marshal.Copy(bytes, 0, bytesPtr, size);
			packet = (ALStreamControlPacket)Marshal.PtrToStructure(bytesPtr, packet.GetType());
			Marshal.FreeHGlobal(bytesPtr);
			return packet;
		}
		
		private void _OpenPayloadChannel(object obj)
		{
			// Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint to
			// tell the peer where to connect.
			this._payloadChannelTcpListener = new TcpListener(IPAddress.Any, 0);
			this._payloadChannelTcpListener.Start();
			int port = ((IPEndPoint)this._payloadChannelTcpListener.LocalEndpoint).Port;
			
			this._payloadConnectionValidation = System.Guid.NewGuid().ToString();
			
			Dictionary<string, object> bringupDict = new Dictionary<string,object>();
			bringupDict.Add(ALControlPayloadBringupPortKey, port);
			bringupDict.Add(ALControlPayloadBringupValidateKey, this._payloadConnectionValidation);
			byte[] bringupPacket = PListSerialization.SerializeToBytes(bringupDict, false);
			if (bringupPacket == null)
			{
				SMLogging.Log("Failed to form RSVP data for client!");
				return;
			}
			// The RSVP carries the port and the validation string in a property list; the peer is
			// expected to connect and send the string back.
			this._WriteCommandToControl(ALStreamControlCommand.ALStreamControlRSVPPayloadChannelCommand, bringupPacket);
			
			// Accepts one client; on success the listener is left running until Destroy stops it.
			TcpClient acceptedPayloadChannel = this._payloadChannelTcpListener.AcceptTcpClient();
			
			string incomingValidationString = null;
			
			byte[] validationStringLengthBytes;
			ulong validationStringLength = 0;
			validationStringLengthBytes = new byte[Marshal.SizeOf(validationStringLength)];
			// Fills the 8-byte length buffer, looping because Read may return fewer bytes. The
			// loop stops early if the peer closes, leaving the rest zero. The length is decoded
			// with BitConverter, so in native byte order.
			for (int read = 0, bytesRead; read < validationStringLengthBytes.Length && (bytesRead = acceptedPayloadChannel.GetStream().Read(validationStringLengthBytes, read, validationStringLengthBytes.Length - read)) > 0; read += bytesRead) ;
			validationStringLength = BitConverter.ToUInt64(validationStringLengthBytes, 0);
			
			// A length longer than the expected string can't match, so nothing of it is read
			byte[] validationStringBytes;
			validationStringBytes = new byte[validationStringLength <= (ulong)this._payloadConnectionValidation.Length ? validationStringLength : 0];
			for (int read = 0, bytesRead; read < validationStringBytes.Length && (bytesRead = acceptedPayloadChannel.GetStream().Read(validationStringBytes, read, validationStringBytes.Length - read)) > 0; read += bytesRead) ;
			// A GUID string is 36 characters, so a valid peer sends length 36 and 36 bytes. A
			// short read leaves zero bytes in the buffer, and the comparison then fails.
			incomingValidationString = Encoding.UTF8.GetString(validationStringBytes, 0, validationStringBytes.Length);
			
			if (this._payloadConnectionValidation.Equals(incomingValidationString) == false)
			{
				SMLogging.Log("Failed to validate incoming payload connection.");
				this._payloadChannelTcpListener.Stop();
				acceptedPayloadChannel.Close();
				return;
			}
			SMLogging.Log("Validated incoming payload connection.");
			
			// The payload socket gets its own provider from the session, in the server role, apart
			// from the control channel's provider.
			this._payloadSecurityProvider = this._session.InstantiateSecurityProvider();
			
			if (this._payloadSecurityProvider.InitializeSecurityOnStream(acceptedPayloadChannel.GetStream(), ALSecurityRole.ALSecurityRoleServer) == false)
			{
				SMLogging.Log("{0}: Payload security provider {1} did not initialize", this, this._payloadSecurityProvider);
				this._payloadChannelTcpListener.Stop();
				acceptedPayloadChannel.Close();
				this._payloadSecurityProvider = null;
				return;
			}
			
			// Handlers are attached before StartAsMaster so streams the muxer reports right away
			// are already forwarded. On failure the fields are cleared so Destroy skips payload
			// teardown.
			this._muxer = new ALStreamMuxer(this._payloadSecurityProvider);
			this._muxer.ALStreamMuxerNewIncomingStreamEvent += this.connection_ALStreamMuxerNewIncomingStreamEvent;
			this._muxer.ALStreamMuxerStreamClosingEvent += this.connection_ALStreamMuxerStreamClosingEvent;
			this._muxer.ALStreamMuxerInterruptedEvent += this.connection_ALStreamMuxerInterruptedEvent;
			
			if (this._muxer.StartAsMaster(true) == false)
			{
				SMLogging.Log("{0}: Payload muxer did not initialize", this);
				this._payloadChannelTcpListener.Stop();
				acceptedPayloadChannel.Close();
				this._payloadSecurityProvider = null;
				this._muxer = null;
			}
		}
		
		#endregion
		/// <summary>
		/// Returns the last benchmark throughput, 0 until a benchmark has arrived.
		/// </summary>
		public double Sample()
		{
			return this._sample;
		}
		
		#region Mux event handlers
		
		/// <summary>
		/// Forwards the muxer's new stream to this connection's observers. It throws on the muxer's
		/// thread if there are none.
		/// </summary>
		private void connection_ALStreamMuxerNewIncomingStreamEvent(ALStreamMuxer muxer, ALStream stream)
		{
			SMLogging.LogV("ALConnection: new stream: {0}", stream._StreamID);
			if (this._newIncomingStreamHandler != null)
			{
				this._newIncomingStreamHandler(this, stream);
			}
			else
			{
				throw new Exception("ALConnection has no new stream observer");
			}
			
		}
		
		private void connection_ALStreamMuxerStreamClosingEvent(ALStreamMuxer muxer, ALStream stream)
		{
			SMLogging.LogV("ALConnection: stream closing: {0}", stream._StreamID);
			if (this._streamClosingHandler != null)
			{
				this._streamClosingHandler(this, stream);
			}
			else
			{
				throw new Exception("ALConnection has no stream closing observer");
			}
		}
		
		/// <summary>
		/// The muxer's failure takes the same once-only path as the watchdog timeout, so exactly
		/// one of them destroys and notifies.
		/// </summary>
		private void connection_ALStreamMuxerInterruptedEvent(ALStreamMuxer muxer)
		{
			SMLogging.Log("{0}: Muxer interrupted!", this);
			lock (this)
			{
				if (this._hasDisconnected == false)
				{
					this._hasDisconnected = true;
					this.Destroy();
					if (this._interruptedHandler != null)
					{
						this._interruptedHandler(this);
					}
					else
					{
						throw new Exception("ALConnection has no interruption observers");
					}
				}
			}
		}
		
		#endregion
		#region External connection-based convenience methods
		
		/// <summary>
		/// Requires a running payload channel; before the peer has opened one, _muxer is null.
		/// </summary>
		public ALStream NewStreamWithName(string name)
		{
			return this._muxer.NewStreamWithName(name);
		}
		
		public void CloseStream(ALStream stream)
		{
			this._muxer.RemoveStream(stream);
		}
		
		#endregion
		#region Destruction
		
		/// <summary>
		/// Each resource is checked for null and then nulled, so a second call skips parts already
		/// torn down. Closing the control stream ends the ping and watchdog loops. Handlers are
		/// removed before _SelfDestruct so events the muxer raises while dying do not reach this
		/// connection.
		/// </summary>
		public void Destroy()
		{
			SMLogging.Log("{0}: Destroying...", this);
			
			// A peer that is still there gets what the streams were given before anything closes
			if (this._muxer != null && !this._hasDisconnected)
				this._muxer._FinishWriting();
			
			if (this._controlStream != null)
			{
				this._controlStream._Stream.Close();
				this._controlStream = null;
			}
			
			if (this._connectionStream != null)
			{
				this._connectionStream.Close();
				this._connectionStream = null;
			}
			
			if (this._muxer != null)
			{
				this._payloadChannelTcpListener.Stop();
				this._payloadChannelTcpListener = null;
				this._payloadSecurityProvider._Stream().Close();
				this._payloadSecurityProvider = null;
				
				this._muxer.ALStreamMuxerInterruptedEvent -= this.connection_ALStreamMuxerInterruptedEvent;
				this._muxer.ALStreamMuxerNewIncomingStreamEvent -= this.connection_ALStreamMuxerNewIncomingStreamEvent;
				this._muxer.ALStreamMuxerStreamClosingEvent -= this.connection_ALStreamMuxerStreamClosingEvent;
				
				this._muxer._SelfDestruct();
				this._muxer = null;
			}
		}
		
		#endregion
	}
}
