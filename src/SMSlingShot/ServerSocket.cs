/*
 * Accepts TLS client connections on a supplied TcpListener and reads length-prefixed frames from
 * them, raising events for certificate checks, each complete frame and disconnection. Control runs
 * as a chain of async callbacks. Start posts an accept, ClientAccepted starts server-side TLS 1.2
 * authentication that requires a client certificate, and ClientAuthorized asks for a 4-byte
 * header. DidReadHeader reads the length, and DidReadFrame fills the frame, hands it to the
 * handler, then either loops for the next header or, in one-shot mode, closes the client and
 * accepts again. Every callback checks running first, and any exception while running ends in
 * OnDisconnect. Around the handshake a static workaround can remove root certificates from the
 * machine and user AuthRoot stores and later re-add them, serialized across processes by a named
 * event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Net.Security;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Threading;
using SMNativeUtils;
using SMUtilities;

namespace SMSlingShot {
    public class ServerSocket
    {
        //
        // Definitions
        //
        
        public delegate bool SocketAuthenticatingHandler(X509Certificate localCertificate, X509Certificate remoteCertificate);
        public delegate void SocketReceivedFrameHandler(Stream stream, byte[] frameData);
        public delegate void SocketDisconnectedHandler();
                
        //
        // Event registration
        //
        public event SocketAuthenticatingHandler SocketAuthenticatingEvent;
        /// <summary>
        /// Raised with the stream and the complete frame body, without the length header; an
        /// exception thrown by the handler disconnects the socket.
        /// </summary>
        public event SocketReceivedFrameHandler SocketReceivedFrameEvent;
        /// <summary>
        /// Raised after Stop when a read hits end of stream or an error occurs while running; an
        /// explicit Stop call does not raise it.
        /// </summary>
        public event SocketDisconnectedHandler SocketDisconnectedEvent;

        //
        // Constructors
        //
        
        public ServerSocket(TcpListener listener, X509Certificate sslCertificate, bool oneShot, string socketName)
            : this(listener, sslCertificate, oneShot)
        {
            // Used only as a prefix in log messages.
            this.socketName = socketName;     
        }
        
        /// <summary>
        /// Set when this instance removes certificates and consumed by the first revert, so only
        /// one of the several revert calls re-adds them and releases the shared lock.
        /// </summary>
        EventWaitHandle certPurgatoryLock = new EventWaitHandle(false, EventResetMode.AutoReset);
        
        private string socketName;
        
        private TcpListener tcpListener = null;
        private TcpClient currentClient = null;
        private SslStream currentStream = null;
        
        private X509Certificate localCertificate = null;

        private bool oneShot = false;
        
        /// <summary>
        /// Frames are preceded by a 4-byte length.
        /// </summary>
        private static int sFrameHeaderLength = sizeof(Int32);
        
        /// <summary>
        /// Reads can return fewer bytes than requested, so the offsets track progress across
        /// repeated BeginRead calls on the same buffer.
        /// </summary>
        private byte[] headerBuffer = null;
        private int headerBufferOffset = 0;
        
        private byte[] frameBuffer = null;
        private int frameBufferOffset = 0;
        
        /// <summary>
        /// Cleared by Stop; callbacks that complete afterwards return at once, and exceptions
        /// caused by the closed socket are not logged.
        /// </summary>
        private bool running = false;
        
        public ServerSocket(TcpListener listener, X509Certificate sslCertificate, bool oneShot)
        {
            tcpListener = listener;
            localCertificate = sslCertificate;
            this.oneShot = oneShot;
        }
        
        //
        // Server Control
        //
        
        public void Start()
        {
            // Set before posting the accept, because ClientAccepted returns immediately while it
            // is false; the workaround check runs first so its result exists before the first
            // handshake.
            running = true;
            _CheckWorkaroundRequired();
            tcpListener.Start();
            tcpListener.BeginAcceptTcpClient(new AsyncCallback(ClientAccepted), tcpListener);
        }
        
        public void Stop()
        {
            running = false;        
            // Each close is wrapped separately so one failure does not skip the others; a field is
            // nulled only after its close succeeds.
            try { tcpListener.Stop(); } catch { }
            if (currentStream != null) { try { currentStream.Close();  currentStream = null; } catch { } }
            if (currentClient != null) { try { currentClient.Close(); currentClient = null; } catch { } }
        }
        
        private void OnDisconnect()
        {
            Stop();
            if (SocketDisconnectedEvent != null) SocketDisconnectedEvent();
        }
        
        //
        // Control Flow
        //
        
        private void ClientAccepted(IAsyncResult result)
        {
            if (!running) return;
            
            try {
                // Note: No Semaphore wrapping required because AcceptTcpClient is operating before SslStream comes into play
                TcpListener asyncState = (TcpListener)result.AsyncState;
                currentClient = asyncState.EndAcceptTcpClient(result);
                // leaveInnerStreamOpen is true, so closing the SslStream leaves the TcpClient's
                // stream open; the client is closed separately.
                currentStream = new SslStream(currentClient.GetStream(), true, new RemoteCertificateValidationCallback(ValidateRemoteCertificate));
                
                // Certificates are removed just before the handshake starts and re-added by
                // whichever of ValidateRemoteCertificate, ClientAuthorized or the catch below runs
                // first.
                __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_enable();

                // Arguments: server certificate, client certificate required, TLS 1.2 only,
                // revocation checking on; completion goes to ClientAuthorized.
                currentStream.BeginAuthenticateAsServer(localCertificate, true, SslProtocols.Tls12, true, new AsyncCallback(ClientAuthorized), currentStream);
                SMLogging.LogV("{0}: Authenticating...", socketName);
            }
            catch (Exception e)
            { 
                // Revert Workaround
                __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert();       
                
                if (running) {
                    SMLogging.Log("*** {0}: Exception in ClientAccepted:\n\n{1}", socketName, e);
                    OnDisconnect();
                }
            }        
        }
        
        /// <summary>
        /// Runs during the handshake once the client certificate arrives, and re-adds the removed
        /// certificates first. The accept decision is delegated to SocketAuthenticatingEvent; with
        /// several subscribers the multicast delegate returns the last handler's result, and with
        /// none the connection is refused.
        /// </summary>
        private bool ValidateRemoteCertificate(object sender, X509Certificate remoteCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Revert Workaround
            __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert();
            
            if (!running) return false;
            
            if (SocketAuthenticatingEvent == null) {
                SMLogging.Log("Socket error: no validation observers");
                return false;
            }
            
            return SocketAuthenticatingEvent(localCertificate, remoteCertificate);        
        }
                    
        /// <summary>
        /// Reverts again in case validation never ran, e.g. when the handshake failed before the
        /// client certificate; if the stores were already restored, certPurgatoryLock makes this
        /// call do nothing.
        /// </summary>
        private void ClientAuthorized(IAsyncResult result)
        {   
            // Revert Workaround
            __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert();

            if (!running) return;

            try {
                // Note: No Semaphore wrapping required because Authentication is complete
                currentStream = (SslStream)result.AsyncState;
                currentStream.EndAuthenticateAsServer(result);                    
                
                // Request frame header
                headerBuffer = new byte[sFrameHeaderLength];
                headerBufferOffset = 0;
                currentStream.BeginRead(headerBuffer, 0, headerBuffer.Length, new AsyncCallback(DidReadHeader), null);
                SMLogging.LogV("{0}: Reading header...", socketName);
            }
            catch (Exception e)
            {
                if (running) {
                    SMLogging.Log("*** {0}: Exception in ClientAuthorized:\n\n{1}\n\nLast Win32 Error: {2}", socketName, e, SMNativeUtilities.GetLastError());
                    OnDisconnect();
                }
            }
        }
    
        private void DidReadHeader(IAsyncResult result)
        {
            if (!running) return;

            try {
                // Note: No Semaphore wrapping required because Authentication is complete
                int bytesRead = currentStream.EndRead(result);
                // A zero-byte read means the peer closed the connection.
                if (bytesRead == 0) { OnDisconnect(); return; }
                headerBufferOffset += bytesRead;
                // Partial header: if 3 bytes arrive first, offset becomes 3 and the next read asks
                // for the remaining 1 byte at offset 3.
                if (headerBufferOffset < headerBuffer.Length)
                {
                    currentStream.BeginRead(headerBuffer, headerBufferOffset, headerBuffer.Length - headerBufferOffset, new AsyncCallback(DidReadHeader), null);
                }
                else
                {
                    // BitConverter uses the machine's byte order, little-endian on typical Windows
                    // hardware, so bytes 10 00 00 00 give a 16-byte frame; a negative length makes
                    // the allocation throw, which the catch turns into a disconnect.
                    Int32 frameLength = BitConverter.ToInt32(headerBuffer, 0);
                    frameBuffer = new byte[frameLength];
                    frameBufferOffset = 0;
            
                    currentStream.BeginRead(frameBuffer, 0, frameBuffer.Length, new AsyncCallback(DidReadFrame), null);
                }
            }
            catch (Exception e) {
                if (running) {
                    SMLogging.Log("*** {0}: Exception in DidReadHeader:\n\n{1}", socketName, e);
                    OnDisconnect();
                }
            }
        }
    
        private void DidReadFrame(IAsyncResult result)
        {
            if (!running) return;

            try {
                // Note: No Semaphore wrapping required because Authentication is complete
                int bytesRead = currentStream.EndRead(result);
                // For a zero-length frame the read returns 0 but the buffer is already full, so
                // the empty frame is delivered instead of being treated as a close.
                if (bytesRead == 0 && frameBufferOffset < frameBuffer.Length) { OnDisconnect(); return; }
                frameBufferOffset += bytesRead;
                if (frameBufferOffset < frameBuffer.Length) 
                {
                    currentStream.BeginRead(frameBuffer, frameBufferOffset, frameBuffer.Length - frameBufferOffset, new AsyncCallback(DidReadFrame), null);
                    return;
                }
                
                try {
                    SocketReceivedFrameEvent(currentStream, frameBuffer);
                }
                catch (Exception e) {
                    SMLogging.Log("*** {0}: Exception handling frame, disconnecting.\n Reason:{1}", socketName, e);
                    OnDisconnect();
                    return;
                }
            
                // Accepts are posted only from Start and here, so one client is handled at a time;
                // one-shot mode closes the connection after each frame and waits for a new client,
                // otherwise the same connection is read for another header.
                if (oneShot)
                {
                    currentStream.Close();
                    currentStream = null;
                    currentClient.Close();
                    currentClient = null;
                    
                    tcpListener.BeginAcceptTcpClient(new AsyncCallback(ClientAccepted), tcpListener);
                }
                else
                {
                    // Request next frame header
                    headerBuffer = new byte[sFrameHeaderLength];
                    headerBufferOffset = 0;
                    currentStream.BeginRead(headerBuffer, 0, headerBuffer.Length, new AsyncCallback(DidReadHeader), null);
                }
            }
            catch (Exception e)
            {
                if (running) {
                    SMLogging.Log("*** {0}: Exception in DidReadFrame:\n\n{1}", socketName, e);
                    OnDisconnect();          
                }
            }
        }
        
        #region Cert Purgatory
        
        /// <summary>
        /// Decided once per process by _CheckWorkaroundRequired; later instances reuse the result.
        /// </summary>
        private static bool __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked = false;
        private static bool __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = false;

        // Used to prevent more than one thread from using the workaround at a time.
        private static EventWaitHandle sCertPurgatoryLock = new EventWaitHandle(true, EventResetMode.AutoReset, "CROverflowWorkaroundLock");
        
        // Records certificates so they can be put back into the list when purgatory ends.  One for each store.
        private static X509Certificate2[] sMachineCerts = null;
        /// <summary>
        /// After _CheckWorkaroundRequired, holds only the user-store certificates not also in the
        /// machine snapshot.
        /// </summary>
        private static X509Certificate2[] sJustUserCerts = null;

        // Evaluate whether the workaround should be applied.
        void _CheckWorkaroundRequired()
        {
            // Only the first call in the process does the work; the flag is set before any exit,
            // so a failing check is not retried.
            if (__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked) return;
            __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked = true;
        
            // Check to see if the system has been configured to disable this workaround
            RegistryKey migAsstKey = Registry.LocalMachine.OpenSubKey("Software\\Apple Inc.\\Migration Assistant");
            // A DWORD value of 1 under the program's HKLM settings key turns the workaround on
            // without measuring; any other value or type falls through to the estimate.
            if (migAsstKey != null)
            {
                object val = migAsstKey.GetValue("SSLOverflowWorkaroundEnabled");
                int intVal = (val is int) ? (int)val : 0;
                if (intVal == 1) { // Present and enabled; let it through.
                    __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = true;
                    return;
                }
            }
                    
            // Do assertions for workaround.
            X509Store machineAuthRootStore = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
            // Snapshots every certificate now in the machine AuthRoot store; enable removes these
            // arrays' contents and revert re-adds them.
            machineAuthRootStore.Open(OpenFlags.ReadOnly);
            if (machineAuthRootStore.Certificates != null) {
                sMachineCerts = new X509Certificate2[machineAuthRootStore.Certificates.Count];
                machineAuthRootStore.Certificates.CopyTo(sMachineCerts, 0);
            }
            
            X509Store userAuthRootStore = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
            userAuthRootStore.Open(OpenFlags.ReadOnly);
            if (userAuthRootStore.Certificates != null) {
                sJustUserCerts = new X509Certificate2[userAuthRootStore.Certificates.Count];
                userAuthRootStore.Certificates.CopyTo(sJustUserCerts, 0);
            }
            
            // Filter user certs: remove the machine certs.
            if (sMachineCerts != null && sJustUserCerts != null) {
                // RemoveRange drops user entries equal to a machine entry: 40 machine and 45 user
                // certificates with 40 shared leave 5 user-only certificates.
                X509Certificate2Collection machineCollection = new X509Certificate2Collection(sMachineCerts);
                X509Certificate2Collection userCollection = new X509Certificate2Collection(sJustUserCerts);

                userCollection.RemoveRange(machineCollection);
                X509Certificate2[] userOnlyCerts = new X509Certificate2[userCollection.Count];
                userCollection.CopyTo(userOnlyCerts, 0);
                
                sJustUserCerts = userOnlyCerts;
            }
            
            // The estimate is the sum of the raw issuer-name byte lengths over both snapshots.
            int machinePostHeaderSize = 0;
            int userPostHeaderSize = 0;
            int totalPostHeaderSize = 0;
            
            int machineCerts = 0;
            int userCerts = 0;
            
            if (sMachineCerts != null) {
                machineCerts = sMachineCerts.Length;
                foreach(X509Certificate2 cert in sMachineCerts)
                    machinePostHeaderSize += cert.IssuerName.RawData.Length;
            }
            
            if (sJustUserCerts != null) {
                userCerts = sJustUserCerts.Length;
                foreach(X509Certificate2 cert in sJustUserCerts)
                    userPostHeaderSize += cert.IssuerName.RawData.Length;
            }
            
            totalPostHeaderSize = machinePostHeaderSize + userPostHeaderSize;

            SMLogging.Log("Estimated certificate request to {0} ({1}/{2}) for {3} ({4}/{5}) certs", totalPostHeaderSize, machinePostHeaderSize, userPostHeaderSize, machineCerts + userCerts, machineCerts, userCerts);
            
            // E.g. machine 12000 plus user 3000 gives 15000, above the threshold, so the
            // workaround is enabled; at or below it the stores are left alone.
            if (totalPostHeaderSize > 14384) // According to WireShark, 14,384 bytes has always seemed to be the OK number
            {
                SMLogging.Log("SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER workaround enabled");
                __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = true;
            }
            
            machineAuthRootStore.Close();
            userAuthRootStore.Close();
        }
        
        /// <summary>
        /// Blocks until the named lock is free, takes it and marks this instance as holder, then
        /// removes every snapshotted certificate; failures are logged per store and the lock stays
        /// taken until revert.
        /// </summary>
        private void __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_enable()
        {
            if (!__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled) return;
            
            sCertPurgatoryLock.WaitOne();
            certPurgatoryLock.Set();
            
            if (sMachineCerts != null) {
                try {
                    X509Store machineAuthRootStore = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
                    // MaxAllowed opens the store with the highest access allowed, which removing
                    // certificates needs.
                    machineAuthRootStore.Open(OpenFlags.MaxAllowed);

                    foreach(X509Certificate2 cert in sMachineCerts)
                        machineAuthRootStore.Remove(cert);
                    
                    SMLogging.Log("{0}: {1} Machine\\AuthRoot certs now in holding", socketName, sMachineCerts.Length);                    
                    machineAuthRootStore.Close();
                }
                catch (Exception e) {
                    SMLogging.Log("{0}: Failed to apply machine cert workaround: {1}", socketName, e);
                }
            }
            
            if (sJustUserCerts != null) {
                try {
                    X509Store userAuthRootStore = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
                    userAuthRootStore.Open(OpenFlags.MaxAllowed);
                    
                    foreach(X509Certificate2 cert in sJustUserCerts)
                        userAuthRootStore.Remove(cert);
                    
                    SMLogging.Log("{0}: {1} User\\AuthRoot certs now in holding", socketName, sJustUserCerts.Length);                    
                    userAuthRootStore.Close();
                }
                catch (Exception e) {
                    SMLogging.Log("{0}: Failed to apply user cert workaround: {1}", socketName, e);
                }
            }
        }
        
        private void __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert() 
        {
            if (!__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled) return;
                
            // Proceeds only if this instance still holds the flag, consumed without waiting; it
            // then re-adds both snapshots and releases the named lock so another instance's enable
            // can continue.
            if (certPurgatoryLock.WaitOne(0, false)) {
                if (sMachineCerts != null) {
                    try {                    
                        X509Store machineAuthRootStore = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
                        machineAuthRootStore.Open(OpenFlags.MaxAllowed);
                        
                        foreach(X509Certificate2 cert in sMachineCerts)
                            machineAuthRootStore.Add(cert);

                        machineAuthRootStore.Close();
                        SMLogging.Log("{0}: {1} Machine\\AuthRoot certs replaced", socketName, sMachineCerts.Length);
                    }
                    catch (Exception e) {
                        SMLogging.Log("{0}: Failed to revert machine cert workaround: {1}", socketName, e);
                    }   
                }
                
                if (sJustUserCerts != null) {
                    try {                    
                        X509Store userAuthRootStore = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
                        userAuthRootStore.Open(OpenFlags.MaxAllowed);
                        
                        foreach(X509Certificate2 cert in sJustUserCerts)
                            userAuthRootStore.Add(cert);

                        userAuthRootStore.Close();
                        SMLogging.Log("{0}: {1} User\\AuthRoot certs replaced", socketName, sJustUserCerts.Length);
                    }
                    catch (Exception e) {
                        SMLogging.Log("{0}: Failed to revert machine cert workaround: {1}", socketName, e);
                    }
                }
                
                // Released even if re-adding failed, since each store's errors are caught above,
                // so one failure does not block other instances.
                sCertPurgatoryLock.Set();
            }
        }

        #endregion
    }

}
