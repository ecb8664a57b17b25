/*
 * Muxer for autoloader streams. Each muxer supports a single upstream, and
 * a single downstream.
 *
 */

using System;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Timers;
using System.Threading;
using System.Collections.Generic;
using Timer = System.Timers.Timer;
using SMUtilities;

namespace AutoLoader
{
    /// <summary>
    /// ALStreamMuxer is a class that multiplexes and demultiplexes multiple
    /// streams of data.
    ///
    /// - Server:  opens the underlying medium and initializes the muxer,
    ///            listens for incoming streams and serves them as they
    ///            become available, and creates new outgoing streams when
    ///            requested.
    ///
    /// - Client:  initializes the muxer & arranges for incoming streams to be
    ///            returned, and creates new outgoing streams when requested.
    ///
    /// - Encoding:
    ///   - data for reading from a stream is encoded one of two ways:
    ///
    ///     - if the requested number of bytes is smaller than the chunk size,
    ///       the data is sent in a single muxed chunk after its header
    ///
    ///     - if the requested number of bytes is larger than the chunk size,
    ///       the requesting stream sends its network header, then each chunk
    ///       is sent after a muxed header indicating the chunk size
    /// </summary>
    internal class ALStreamMuxer
    {
        // stream commands
        private enum ALStreamCommands : sbyte
        {
            /// <summary>
            /// Never sent on the wire. ReadChunkHeader sets it when a header read fails. A received
            /// command byte of 0xFF also casts to -1 and ends the read loop the same way.
            /// </summary>
            ALStreamFatalError = -1, // used internally only
            ALStreamDataPacket = 0,
            ALStreamLocalClose = 1,
            /// <summary>
            /// Sent by the side whose stream closed, with a chunk size of 0. The receiver handles
            /// it before any body read, so no body bytes follow.
            /// </summary>
            ALStreamRemoteClose = 2
        }

        // structure for muxer initialization header
        private struct ALMuxInitializer
        {
            /// <summary>
            /// Used for the handshake only. Both fields go through network byte order before the
            /// struct is marshaled to 8 bytes.
            /// </summary>
            public ALMuxInitializer(uint c, uint s)
            {
                concurrentStreams = c;
                streamIDMax = s;
            }

            /// <summary>
            /// The master always sends UInt32.MaxValue and the slave echoes it back. Nothing here
            /// enforces it.
            /// </summary>
            public uint concurrentStreams; // max concurrent streams alloc'd to issuer
            public uint streamIDMax;
        }

        // bytes a chunk header takes on the wire: command, stream id and size
        private const int ALMuxedChunkHeaderSize = 9;

        // structure for muxed chunks
        private struct ALMuxedChunkHeader
        {
            /// <summary>
            /// Held in host byte order everywhere except inside WriteChunkHeader, which converts
            /// its own copy.
            /// </summary>
            public uint streamID;
            public ALStreamCommands command;
            public uint chunkSize;
        }

        public delegate void ALStreamMuxerNewIncomingStreamHandler(
            ALStreamMuxer muxer, ALStream stream);

        public delegate void ALStreamMuxerStreamClosingHandler(
            ALStreamMuxer muxer, ALStream stream);

        public delegate void ALStreamMuxerInterruptedHandler(ALStreamMuxer muxer);
        private ALStreamMuxerNewIncomingStreamHandler _newIncomingStreamHandler;
        private ALStreamMuxerStreamClosingHandler _streamClosingHandler;
        private ALStreamMuxerInterruptedHandler _muxerInterruptedHandler;

        public event ALStreamMuxerNewIncomingStreamHandler
            ALStreamMuxerNewIncomingStreamEvent
        {
            // Event handlers share the lock(this) that _SelfDestruct uses for its interrupted
            // test-and-set.
            add { lock (this) { _newIncomingStreamHandler += value; } }
            remove { lock (this) { _newIncomingStreamHandler -= value; } }
        }
        
        public event ALStreamMuxerStreamClosingHandler
            ALStreamMuxerStreamClosingEvent
        {
            add { lock (this) { _streamClosingHandler += value; } }
            remove { lock (this) { _streamClosingHandler -= value; } }
        }

        public event ALStreamMuxerInterruptedHandler
            ALStreamMuxerInterruptedEvent
        {
            add { lock (this) { _muxerInterruptedHandler += value; } }
            remove { lock (this) { _muxerInterruptedHandler -= value; } }
        }

        /// <summary>
        /// Starts unsignaled, so no service thread can write to the medium until the handshake
        /// finishes and releases it. AutoReset lets exactly one writer through per Set, so every
        /// WaitOne must be paired with a Set on every path.
        /// </summary>
        EventWaitHandle _underlyingMediumLock =
            new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Does no I/O. StartAsMaster must succeed before any stream is created or data flows.
        /// </summary>
        public ALStreamMuxer(ISecurityProvider securityProvider)
        {
            // stream id to stream object
            _downStreamsByID = new Dictionary<uint, ALStream>();
            _upStreamsByID = new Dictionary<uint, ALStream>();

            // outside interface; always write/read via stream
            _securityProvider = securityProvider;
        }

        public ISecurityProvider SecurityProvider
        {
            get { return _securityProvider; }
            set { _securityProvider = value; }
        }

        /// <summary>
        /// The flag picks the handshake role, not the direction of data. Buffers are allocated and
        /// the reader thread started only after the handshake succeeds. This keeps the reader from
        /// consuming handshake bytes as chunk headers. On false, no thread is running.
        /// </summary>
        public bool StartAsMaster(bool master)
        {
            if (_DoMuxerInitializationAsMaster(master))
            {
                // Caps how much of one incoming chunk is read from the medium at once.
                _upBufferSize = 1000000;
                _upBuffer = new Byte[_upBufferSize];

                _downBufferSize = 1000000;
                _downBuffer = new Byte[_downBufferSize];

                _StartReadingIncomingData();
                return true;
            }

            return false;
        }

        private void _StartReadingIncomingData()
        {
            Thread t = new Thread(_ReadIncomingData);
            t.Name = String.Format("Read Incoming Data {0}", this);
            t.Start();
        }

        // called in _readIncomingData thread
        // to service muxed streams; creates new stream objects as necessary
        // sends header down & body to stream
        private void _ReadIncomingData()
        {
            ALMuxedChunkHeader chunkHeader;

            // The flag is checked again after the blocking header read. A header read that
            // finishes after _SelfDestruct is then not serviced.
            while (!_interrupted)
            {
                chunkHeader = this.ReadChunkHeader();

                if (_interrupted)
                    break;

                if (chunkHeader.command == ALStreamCommands.ALStreamFatalError)
                {
                    SMLogging.Log(
                        "Encountered an error reading a muxed chunk header for incoming data.");
                    this._SelfDestruct();
                    break;
                }
                
                // Runs on this single reader thread, so chunks for all streams are handled one at
                // a time in wire order.
                this._ServiceUpstream(chunkHeader);
            }

            SMLogging.Log("{0}: Read incoming data exiting...", this);
        }

        // utility funcs

        // reads an entire header
        private ALMuxedChunkHeader ReadChunkHeader()
        {
            ALMuxedChunkHeader header = new ALMuxedChunkHeader();
            header.command = ALStreamCommands.ALStreamDataPacket;
            // Wire layout is 1 command byte, then a 4-byte id, then a 4-byte size, 9 bytes in all
            // (ALMuxedChunkHeaderSize). The reads stop at the first failure.
            Byte[] typeBuf = new Byte[1], idBuf = new Byte[4], sizeBuf = new Byte[4];

            // read the three fields of the header; if any fail, it's fatal
            if (!_securityProvider.ReadData(ref typeBuf, typeBuf.Length))
                header.command = ALStreamCommands.ALStreamFatalError;
            else if (!_securityProvider.ReadData(ref idBuf, idBuf.Length))
                header.command = ALStreamCommands.ALStreamFatalError;
            else if (!_securityProvider.ReadData(ref sizeBuf, sizeBuf.Length))
                header.command = ALStreamCommands.ALStreamFatalError;

            // construct the complete structure and return it to the caller
            if (header.command != ALStreamCommands.ALStreamFatalError)
            {
                // The sbyte cast keeps negative command values. A byte outside -1..2 still casts
                // to the enum without error.
                header.command = (ALStreamCommands)((sbyte)typeBuf[0]);
                // The int round trip keeps all 32 bits. Wire bytes 80 00 00 00 give id 2147483648.
                header.streamID =
                    (uint)(System.Net.IPAddress.NetworkToHostOrder(
                        BitConverter.ToInt32(idBuf, 0)));
                header.chunkSize =
                    (uint)(System.Net.IPAddress.NetworkToHostOrder(
                        BitConverter.ToInt32(sizeBuf, 0)));
            }

            return header;
        }

        // writes an entire header to _socket
        private Boolean WriteChunkHeader(ALMuxedChunkHeader header)
        {
            // The header is a struct passed by value. These conversions touch only this copy, and
            // the caller's header stays in host order, as its later logging relies on.
            header.streamID =
                (uint)IPAddress.HostToNetworkOrder((int)header.streamID);
            header.chunkSize =
                (uint)IPAddress.HostToNetworkOrder((int)header.chunkSize);

            Boolean ret = true;
            Byte[] typeBuf, idBuf, sizeBuf;
            // The double cast maps the signed command into one byte; -1 is written as 0xFF.
            typeBuf = new Byte[] { (Byte)(sbyte)header.command };
            idBuf = BitConverter.GetBytes(header.streamID);
            sizeBuf = BitConverter.GetBytes(header.chunkSize);

            ret = _securityProvider.WriteData(ref typeBuf, typeBuf.Length);
            if (ret) ret = _securityProvider.WriteData(ref idBuf, idBuf.Length);
            if (ret) ret = _securityProvider.WriteData(ref sizeBuf, sizeBuf.Length);

            return ret;
        }

        /// <summary>
        /// Every stream gets its own service thread, whether it was opened locally or by the peer.
        /// </summary>
        private void _BeginServicingIncomingStream(ALStream stream)
        {
            // kick off a thread to service this stream
            Thread t = new Thread(_ServiceIncomingStream);
            t.Name = String.Format("Service for Stream {0}", stream._StreamID);
            t.Start(stream);
        }

        // service an incoming stream from the perspective of the client
        // stream sits idle until client wants to write data
        // loop: reads into buffer from downstream, then sends buffer upstream
        private void _ServiceIncomingStream(Object theObject)
        {
            // Local writers frame each chunk as a 4-byte length followed by that many bytes. The
            // loop ends when either read fails.
            ALStream stream = (ALStream)theObject;
            uint id = stream._StreamID;
            SMLogging.LogV("Service thread for {0} has started...", id);

            Boolean direct = stream.Mode == ALStreamMode.ALStreamModeDirect;

            // read from input stream (downstream for client; upstream for server)
            while (true)
            {
                Byte[] headerBytes = new Byte[4];
                Byte[] body = new Byte[16384];
                if (!stream._DownStream.Read(ref headerBytes, 0, headerBytes.Length))
                    break;

                // This length prefix uses machine byte order via BitConverter, unlike the
                // network-order mux header.
                UInt32 chunkSize = BitConverter.ToUInt32(headerBytes, 0);
                SMLogging.LogV("^^^ V [{0},{1}] read incoming header: {2}b...",
                    id, direct ? "d" : "i", chunkSize);

                // resize chunk if necessary
                if (body.Length < chunkSize)
                    body = new Byte[chunkSize];

                if (!stream._DownStream.Read(ref body, 0, (int)chunkSize))
                {
                    SMLogging.Log("^^^ V [{0},{1}] failed to read {2}b chunk data",
                        id, direct ? "d" : "i", chunkSize);
                    break;
                }

                // Taken only after the whole chunk is in memory, so a slow local writer never
                // holds the medium. Header and body go out under one hold, which stops another
                // stream's chunk from being interleaved between them.
                _underlyingMediumLock.WaitOne();

                // make sure we can write the chunk & header without being interrupted
                ALMuxedChunkHeader muxHeader;
                muxHeader.command = ALStreamCommands.ALStreamDataPacket;
                muxHeader.chunkSize = chunkSize;
                muxHeader.streamID = id;
                Boolean wroteHeader = this.WriteChunkHeader(muxHeader);
                SMLogging.LogV("VVV V [{0},{1}] wrote mux header: [{2}, {3}]",
                    id, direct ? "d" : "i", muxHeader.streamID, muxHeader.chunkSize);

                // Only chunkSize bytes of body are sent, even if the buffer is larger.
                if (!wroteHeader || !_WriteToUnderlyingMedium(body, (int)muxHeader.chunkSize))
                {
                    SMLogging.Log("VVV V [{0},{1}] write failed",
                        id, direct ? "d" : "i", chunkSize);
                    // Set is still called after self-destructing, so threads waiting in WaitOne
                    // are released instead of blocking forever.
                    this._SelfDestruct();
                    _underlyingMediumLock.Set();
                    return;
                }
                    
                SMLogging.LogV("VVV V [{0},{1}] wrote {2}b chunk data",
                    id, direct ? "d" : "i", muxHeader.chunkSize);

                _underlyingMediumLock.Set();

                stream._AddMuxerOverheadBytes(
                    ALMuxedChunkHeaderSize);

                // Raw bytes count header plus body. A 100-byte chunk adds 109.
                stream._AddRawBytesWritten((UInt64)ALMuxedChunkHeaderSize +
                    muxHeader.chunkSize);
            }

            // A stream closed on this side (its upstream still open) tells the peer
            if (!_interrupted && !stream._UpStream.IsClosed)
            {
                _underlyingMediumLock.WaitOne();
                // Passing 0 selects the close path of _ServiceDownstream. The caller must already
                // hold _underlyingMediumLock.
                _ServiceDownstream(stream, 0);
                _underlyingMediumLock.Set();
            }

            SMLogging.LogV("Service thread for {0} is exiting...", id);
        }

        private Boolean _DoMuxerInitializationAsMaster(Boolean master)
        {
            // protocol:
            // - master sends an init header; slave receives it and ackowledges
            // - master sets up its allowable range of ids, and so does slave
            //
            // when master sends:
            //   a range is initialized to, e.g., {0, 2^31-1}
            //   slave receives master's 'init' header
            //   slave allocates _everything_ after 2^31-1, sends established
            //   range back to master

            // note that all checks done here assume blocking sockets

            if (master)
            {
                // The master owns 0..2147483647 and leaves 2147483648..4294967295 for the slave.
                _myStreamIDMin = 0;
                _myStreamIDMax = (uint)Int32.MaxValue;

                ALMuxInitializer myInit = new ALMuxInitializer(
                    UInt32.MaxValue, _myStreamIDMax);

                // make endianness-safe
                myInit.concurrentStreams =
                    (uint)(IPAddress.HostToNetworkOrder((int)myInit.concurrentStreams));
                myInit.streamIDMax =
                    (uint)(IPAddress.HostToNetworkOrder((int)myInit.streamIDMax));

                if (!_WriteToUnderlyingMedium(_MuxInitializerToByteArray(myInit)))
                    return false;

                Byte[] response = null;
                // Blocks until the slave's 8-byte reply arrives. A failed or short read ends the
                // handshake with false.
                if ((response =
                    _ReadFromUnderlyingMedium(
                    Marshal.SizeOf(myInit))) == null)
                {
                    return false;
                }
                myInit = _ByteArrayToMuxInitializer(response);
                
                myInit.streamIDMax =
                    (uint)(IPAddress.NetworkToHostOrder((int)myInit.streamIDMax));
                myInit.concurrentStreams =
                    (uint)(IPAddress.NetworkToHostOrder((int)myInit.concurrentStreams));

                // The slave's streamIDMax carries the first id of its range. It must lie strictly
                // above the master's max, or the two ranges would overlap.
                if (_myStreamIDMax >= myInit.streamIDMax)
                {
                    SMLogging.Log(
                        "Muxer initialization error: slave claimed {0} vs. our max {1}",
                        myInit.streamIDMax, _myStreamIDMax);
                    return false;
                }

                SMLogging.Log(
                    "Muxer initialized as master: streams {0}-{1}, Slave took {2}-{3}",
                    _myStreamIDMin, _myStreamIDMax,
                    myInit.streamIDMax, UInt32.MaxValue);

                // ok
            }
            else
            {
                // read an initialization header
                ALMuxInitializer slaveInit = new ALMuxInitializer();
                Byte[] request = _ReadFromUnderlyingMedium(Marshal.SizeOf(slaveInit));
                if (request == null)
                {
                    return false;
                }
                slaveInit = _ByteArrayToMuxInitializer(request);
                slaveInit.streamIDMax =
                    (uint)(IPAddress.NetworkToHostOrder((int)slaveInit.streamIDMax));
                slaveInit.concurrentStreams =
                    (uint)(IPAddress.NetworkToHostOrder((int)slaveInit.concurrentStreams));

                // The range start is computed as max + 1. A master max of UInt32.MaxValue would
                // wrap that to 0.
                if (slaveInit.streamIDMax == UInt32.MaxValue)
                {
                    SMLogging.Log(
                        "Muxer initialization error: master claimed all the stream ids");
                    return false;
                }

                uint givenOut = slaveInit.streamIDMax;
                // With the master max at 2147483647, the slave's range starts at 2147483648.
                slaveInit.streamIDMax = slaveInit.streamIDMax + 1;

                // send the initialization header back
                ALMuxInitializer reply = slaveInit;
                reply.streamIDMax =
                    (uint)(IPAddress.HostToNetworkOrder((int)reply.streamIDMax));
                reply.concurrentStreams =
                    (uint)(IPAddress.HostToNetworkOrder((int)reply.concurrentStreams));
                if (!_WriteToUnderlyingMedium(_MuxInitializerToByteArray(reply)))
                    return false;

                _myStreamIDMin = slaveInit.streamIDMax;
                _myStreamIDMax = UInt32.MaxValue;

                SMLogging.Log(
                    "Muxer initialized as slave: master {0}-{1} slave took {2}-{3}",
                    0, givenOut, _myStreamIDMin, _myStreamIDMax);
            }

            // our next "open" request will start at the bottom of the
            // stream id range
            _myStreamIDNext = _myStreamIDMin;
            // This opens the medium to service threads for the first time.
            _underlyingMediumLock.Set();
            return true;
        }

        private Byte[] _MuxInitializerToByteArray(ALMuxInitializer initializer)
        {
            int length = Marshal.SizeOf(initializer);
            Byte[] fakeHeader = new Byte[length];
            IntPtr pHeader = Marshal.AllocHGlobal(length);
            Marshal.StructureToPtr(initializer, pHeader, true);
            Marshal.Copy(pHeader, fakeHeader, 0, length);
            Marshal.FreeHGlobal(pHeader);
            return fakeHeader;
        }

        private ALMuxInitializer _ByteArrayToMuxInitializer(Byte[] bytes)
        {
            ALMuxInitializer init = new ALMuxInitializer();
            int length = Marshal.SizeOf(init);
            IntPtr pHeader = Marshal.AllocHGlobal(length);
            Marshal.Copy(bytes, 0, pHeader, length);
            init = (ALMuxInitializer)Marshal.PtrToStructure(pHeader,
                init.GetType());
            Marshal.FreeHGlobal(pHeader);
            return init;
        }

        private Byte[] _MuxHeaderToByteArray(ALMuxedChunkHeader header)
        {
            int length = Marshal.SizeOf(header);
            Byte[] fakeHeader = new Byte[length];
            IntPtr pHeader = Marshal.AllocHGlobal(length);
            Marshal.StructureToPtr(header, pHeader, true);
            Marshal.Copy(pHeader, fakeHeader, 0, length); 
            Marshal.FreeHGlobal(pHeader); 
            return fakeHeader;
        }

        private ALMuxedChunkHeader _ByteArrayToMuxHeader(Byte[] bytes)
        {
            ALMuxedChunkHeader header = new ALMuxedChunkHeader();
            int length = Marshal.SizeOf(header);
            IntPtr pHeader = Marshal.AllocHGlobal(length);
            Marshal.Copy(bytes, 0, pHeader, length); 
            header = (ALMuxedChunkHeader)Marshal.PtrToStructure(pHeader, header.GetType()); 
            Marshal.FreeHGlobal(pHeader); 
            return header;
        }

        // if writing to socket, block until all bytes are written
        private Boolean _WriteToUnderlyingMedium(Byte[] bytes)
        {
            return this._WriteToUnderlyingMedium(bytes, bytes.Length);
        }

        private Boolean _WriteToUnderlyingMedium(Byte[] bytes, int length)
        {
            return _securityProvider.WriteData(ref bytes, length);
        }

        // if reading from socket, block until all bytes are received
        private Byte[] _ReadFromUnderlyingMedium(int length)
        {
            Byte[] buffer = new Byte[length];
            if (_securityProvider.ReadData(ref buffer, length))
            {
                return buffer;
            }
            return null;
        }

        // [outgoing downstream proxy object, new upward stream object]
        // allocates a new stream and returns [downstream, new upstream]
        // client: pass returned stream to muxer manager
        // server: start reading incoming data for new stream with returned stream
        public ALStream NewStreamWithName(String name)
        {
            // Only _downStreamsByID, which holds locally opened streams, is checked for a used id.
            // Ids from _myStreamIDNext up to but not including _myStreamIDMax are scanned.
            ALStream ret = null;

            lock (_downStreamsByID)
            {
                long id = -1;

                // look from current pos to end of range
                for (uint i = _myStreamIDNext; i < _myStreamIDMax; i++)
                {
                    if (!_downStreamsByID.ContainsKey(i))
                    {
                        id = i;
                        break;
                    }
                }

                // increment & wrap on min-max boundary
                _myStreamIDNext = (_myStreamIDNext == _myStreamIDMax) ?
                    _myStreamIDMin : _myStreamIDNext + 1;

                // check to make sure we found a free space
                if (id == -1)
                {
                    SMLogging.Log("AutoLoader is out of stream ids");
                    // Returns null while still holding no record of the attempt, except that next
                    // has already advanced.
                    return null;
                }

                SMLogging.LogV("Reserved new locally-initiated stream {0}", id);

                // make a new stream & record it in the muxer
                ret = new ALStream((uint)id, name);
                _downStreamsByID[(uint)id] = ret;
                // The service thread starts while the dictionary lock is held. The thread never
                // takes that lock before its first read completes.
                _BeginServicingIncomingStream(ret);
            }
            return ret;
        }

        // other stream is required to send ALStreamRemoteClose
        // private function to handle remote close for current stream
        public void RemoveStream(ALStream stream)
        {
            if (_interrupted)
                return;

            // Nothing is sent from here. The stream's service thread sends ALStreamRemoteClose
            // when its read of _DownStream fails.
            stream._DownStream.Close();
        }
        
        // waits until what was written on each stream has gone out on the medium
        public void _FinishWriting()
        {
            List<ALStream> streams;
            // Snapshots are taken under each lock and the wait happens outside the locks. Service
            // threads can still remove streams while this waits.
            lock (_upStreamsByID) { streams = new List<ALStream>(_upStreamsByID.Values); }
            lock (_downStreamsByID) { streams.AddRange(_downStreamsByID.Values); }
            foreach (ALStream stream in streams)
                stream._DownStream.WaitUntilHandedOn();
        }

        // kill all streams and deallocate
        public void _SelfDestruct()
        {
            SMLogging.LogV("{0}: Destroying...", this);

            // Test-and-set under the lock lets only the first caller tear down. Concurrent
            // failures on several threads collapse into one teardown.
            lock (this)
            {
                if (_interrupted)
                    return;
                
                _interrupted = true;
            }

            lock (_securityProvider)
            {
                // The shared medium is closed before the per-stream pipes, so no further chunk can
                // be written to or read from it.
                _securityProvider._Stream().Close();
            }
            
            lock (_upStreamsByID)
            {
                foreach (uint i in _upStreamsByID.Keys)
                {
                    SMLogging.LogV("Preemptively closing (up): {0}", i);
                    ALStream stream = _upStreamsByID[i];
                    // Both sides of each stream are closed for reading and writing. Service
                    // threads blocked in Read then see failure and exit.
                    stream._DownStream._CloseRead();
                    stream._DownStream.Close();
                    stream._UpStream._CloseRead();
                    stream._UpStream.Close();
                }
     
                _upStreamsByID.Clear();
            }
                
            lock (_downStreamsByID)
            {
                foreach (uint i in _downStreamsByID.Keys)
                {
                    SMLogging.LogV("Preemptively closing (down): {0}", i);
                    ALStream stream = _downStreamsByID[i];
                    stream._DownStream._CloseRead();
                    stream._DownStream.Close();
                    stream._UpStream._CloseRead();
                    stream._UpStream.Close();
                }
                
                _downStreamsByID.Clear();
            }

            // Called once per muxer, after both dictionaries are empty.
            if (_muxerInterruptedHandler != null)
                _muxerInterruptedHandler(this);
        }
        
        // called with upstream at top of loop
        // stream header & body have been read off the wire
        // send them upstream
        private void _ServiceUpstream(ALMuxedChunkHeader header)
        {
            // The command is checked before any body read. A close header carries no body.
            uint streamID = header.streamID;

            // look up an existing stream with his id
            Boolean isDownward = false; // upward if not downward
            ALStream stream = _GetStreamWithID(header.streamID, out isDownward);
            Boolean isDirect =
                (stream != null) && (stream.Mode == ALStreamMode.ALStreamModeDirect);

            // if remote close received, kill the stream
            if (header.command == ALStreamCommands.ALStreamRemoteClose)
            {
                // A close for an id this muxer doesn't know is treated as a protocol error for the
                // whole muxer.
                if (stream == null)
                {
                    SMLogging.Log("^^^ X [{0},{1}] unknown stream",
                        header.streamID,
                        (stream == null) ? "?" : (isDirect ? "d" : "i"));
                    this._SelfDestruct();
                    return;
                }

                // The handler sees the stream before its pipes are closed and before it leaves the
                // dictionaries.
                if (_streamClosingHandler != null)
                    _streamClosingHandler(this, stream);

                SMLogging.LogV("^^^ X [{0},{1}] {2} stream closing",
                    header.streamID,
                    isDirect ? "d" : "i",
                    isDownward ? "outgoing" : "incoming");

                // close upward side of the stream
                stream._UpStream.Close();
                stream._DownStream.Close();

                // The id is removed from whichever dictionary holds it. A locally opened and a
                // remote-opened stream are closed the same way.
                lock (_upStreamsByID)
                {
                    if (_upStreamsByID.ContainsKey(streamID))
                        _upStreamsByID.Remove(streamID);
                }
                
                lock (_downStreamsByID)
                {
                    if (_downStreamsByID.ContainsKey(streamID))
                        _downStreamsByID.Remove(streamID);
                }

                stream._AddMuxerOverheadBytes(ALMuxedChunkHeaderSize);
                return;
            }

            // if not found, create a new stream (the remote request)
            if (stream == null)
            {
                // where for streams ids can't overlap pool from which we are allocating
                if (header.streamID >= _myStreamIDMin &&
                    header.streamID <= _myStreamIDMax)
                {
                    SMLogging.Log(
                        "New incoming stream {0} collides with local range {1}-{2}",
                        header.streamID, _myStreamIDMin, _myStreamIDMax);
                    this._SelfDestruct();
                    return;
                }
                
                stream = new ALStream(header.streamID, "Incoming stream");

                lock (_upStreamsByID)
                {
                    _upStreamsByID[header.streamID] = stream;
                }

                SMLogging.LogV("^^^ * [{0},{1}] new incoming stream",
                    header.streamID, (isDirect ? "d" : "i"));

                // The service thread starts before the handler runs and before the first body
                // bytes are written to _UpStream.
                _BeginServicingIncomingStream(stream);

                // inform higher level code that a new stream was created
                if (_newIncomingStreamHandler != null)
                    _newIncomingStreamHandler(this, stream);
            }

            // header now read off the wire
            // read in the body and send it upstream
            uint bytesRead = 0;
            // The body is copied in pieces of at most _upBufferSize bytes. For example, 2,500,000
            // bytes arrive as 1,000,000, then 1,000,000, then 500,000. A chunk size of 0 copies
            // nothing.
            while (bytesRead < header.chunkSize)
            {
                uint numToRead = header.chunkSize - bytesRead;
                numToRead = (numToRead > _upBufferSize) ? _upBufferSize : numToRead;
                Byte[] bytes = _ReadFromUnderlyingMedium((int)numToRead);

                // A partial body leaves the medium out of step with chunk boundaries, so any read
                // failure ends the muxer.
                if (bytes == null)
                {
                    SMLogging.Log("^^^ V [{0},{1}] Fail (upstream)",
                        header.streamID, isDirect ? "d" : "i");
                    this._SelfDestruct();
                    return;
                }

                SMLogging.LogV("^^^ V [{0},{1}] read {2}b of {3}b chunk data",
                        header.streamID, isDirect ? "d" : "i", numToRead, header.chunkSize);

                bytesRead += numToRead;

                stream._UpStream.Write(ref bytes, 0, (int)numToRead);
                SMLogging.LogV("^^^ ^ [{0},{1}] wrote {2}b of {3}b chunk data",
                    header.streamID, isDirect ? "d" : "i", numToRead, header.chunkSize);
            }

            stream._AddMuxerOverheadBytes(ALMuxedChunkHeaderSize);
            stream._AddRawBytesRead(header.chunkSize);
        }

        // download part of stream
        // performs a non-block raw read on bytes coming from logging side
        //
        // at entry, the downstream side of a stream has read bytes into non-blocking
        // backing store (e.g. NSData) and a select has indicated there is data ready on
        // a non-blocking socket.
        //
        // what you need to do here is:
        // - non-blocking socket read fatal?  send close frame, kill logging side
        // - non-blocking socket read complete (0 bytes read)?  send close frame, kill
        //   logging side
        // - non-blocking read partial?  send the data
        // - non-blocking read full? send the data and loop
        //
        // you need both the command header and the chunk header to come together, so
        // grab the underlying medium lock for the entirety of them
        private void _ServiceDownstream(ALStream stream, uint header)
        {
            // Callers must hold _underlyingMediumLock. The close header written here has to go out
            // whole between other streams' chunks.
            uint streamID = stream._StreamID;

            int bytesRead = 0;
            Boolean isDirect = (stream.Mode == ALStreamMode.ALStreamModeDirect);

            SMLogging.Log("VVV ^ [{0},{1}] reading for downstream", streamID, 
                isDirect ? "d" : "i");

            if (bytesRead == 0)
            {
                SMLogging.Log("VVV X [{0},{1}] stream closed locally", streamID,
                    isDirect ? "d" : "i");

                // write a stream close packet
                ALMuxedChunkHeader head = new ALMuxedChunkHeader();
                head.streamID = streamID;
                head.command = ALStreamCommands.ALStreamRemoteClose;

                if (!WriteChunkHeader(head))
                {
                    SMLogging.Log("VVV X [{0},{1}] failed to close stream",
                        streamID, isDirect ? "d" : "i");
                    this._SelfDestruct();
                    return;
                }

                // The id leaves both dictionaries. Locally opened ids become free to
                // NewStreamWithName again.
                lock (_downStreamsByID)
                {
                    _downStreamsByID.Remove(streamID);
                }

                lock (_upStreamsByID)
                {
                    _upStreamsByID.Remove(streamID);
                }
                return;
            }

            if (bytesRead == -1)
            {
                // this is an error casued by reading more than was available on the
                // descriptor; it shouldn't happen since we don't read anything unless
                // we've been told it's available, but E_AGAIN might be thrown by the
                // ObjC side in the direct case
                if (isDirect == true)
                {
                    SMLogging.Log("EAGAIN");
                    // it doesn't matter; let it go.  Success has been reported by Read.
                    // So report it as success.
                    return;
                }

                SMLogging.Log("VVV ^ [{0},{1}] failed", streamID, 
                    isDirect ? "d" : "i");
                this._SelfDestruct();
                return;
            }

            SMLogging.Log("VVV ^ [{0},{1}] read {2}b", streamID,
                isDirect ? "d" : "i", bytesRead);

            // in direct connection mode, byte count for header is different from
            // what the stream header needs to convey (if the header needed is > the size
            // of our buffer, we don't want to report 1/2 as if it'll fit)
            if (isDirect == true)
            {
                header = (uint)bytesRead;
            }
            else
            {
                // reallocate the buffers to speed transmission of subsequent large packets
                if (header > _downBufferSize)
                {
                    // super allocate... until super user complains
                    uint newSize = header * 2;
                    _downBuffer = new Byte[newSize];
                    _downBufferSize = newSize;

                    SMLogging.Log("Reallocated downBuffer to {0}", newSize);
                }

                // read the given number of bytes off the socket mad the header said was
                // there for us
                if ((_downBuffer =
                     _ReadFromUnderlyingMedium((int)header)) == null)
                {
                    SMLogging.Log("VVV ^ [{0},{1}] {2} reading {3} specified by stream header",
                        streamID, isDirect ? "d" : "i", bytesRead, header);
                }
            }

            // write a chunk header for _underlyingMedium based upon how many bytes
            // were read off the local muxer stream socket descriptor
            ALMuxedChunkHeader head2 = new ALMuxedChunkHeader(); int headerLength; Byte[] head2Buffer;

            // write a chunk header to _underlyingMedium
            head2.chunkSize = header;
            head2.streamID = streamID;
            headerLength = Marshal.SizeOf(head2);
            head2Buffer = this._MuxHeaderToByteArray(head2);

            // these might need to be separated... but, presently, when you fail at
            // writing the header, you fail at writing the body
            if (!_WriteToUnderlyingMedium(head2Buffer))
            {
                SMLogging.Log("VVV V [{0},{1}] failed to write mux header to underlying medium",
                    streamID, isDirect ? "d" : "i");
                this._SelfDestruct();
                return;
            }
                
            SMLogging.Log("VVV V [{0},{1}] wrote mux header: [{2},{3}]",
                streamID, isDirect ? "d" : "i", head2.streamID, head2.chunkSize);

            // write the contents of is._downBuffer to _underlyingMedium
            if (!_WriteToUnderlyingMedium(_downBuffer, (int)head2.chunkSize))
            {
                SMLogging.Log("VVV V [{0},{1}] write failed",
                    streamID, isDirect ? "d" : "i");
                this._SelfDestruct();
                return;
            }

            SMLogging.Log("VVV V [{0},{1}] wrote {2}b chunk data", streamID,
                isDirect ? "d" : "i", head2.chunkSize);

            stream._AddMuxerOverheadBytes((UInt64)Marshal.SizeOf(head2));
            stream._AddRawBytesWritten((UInt64)headerLength + head2.chunkSize);
        }

        // attempts to find a stream object with the given stream ID
        // if found, return it and set isDownward to YES if it was in the dictionary
        // of downward streams
        // if not found, return null
        private ALStream _GetStreamWithID(uint streamID, out Boolean isDownward)
        {
            // Locally opened streams live in _downStreamsByID and peer-opened ones in
            // _upStreamsByID. The handshake keeps their id ranges disjoint, so at most one
            // dictionary matches.
            ALStream ret = null;
            isDownward = false;

            lock (_downStreamsByID)
            {
                if (_downStreamsByID.ContainsKey(streamID))
                {
                    ret = _downStreamsByID[streamID];
                }
            }

            // Each dictionary is locked on its own, never both at once. This avoids lock-order
            // trouble with callers that take them one after the other.
            if (ret != null)
                isDownward = true;
            else
            {
                lock (_upStreamsByID)
                {
                    if (_upStreamsByID.ContainsKey(streamID))
                    {
                        ret = _upStreamsByID[streamID];
                    }
                }
            }

            return ret;
        }

        ISecurityProvider _securityProvider;

        // hash streamid to ALStream
        Dictionary<uint, ALStream> _downStreamsByID, _upStreamsByID;

        // id of next stream to open -- crude round-robin until
        // there are no slots open, then fatal error
        uint _myStreamIDMin, _myStreamIDMax, _myStreamIDNext;
        
        Byte[] _downBuffer, _upBuffer;
        uint _downBufferSize, _upBufferSize;
        /// <summary>
        /// Set only inside _SelfDestruct under lock(this). Once true, it stays true.
        /// </summary>
        Boolean _interrupted = false;
    }
}
