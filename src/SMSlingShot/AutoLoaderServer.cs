/*
 * Runs the receiving side of a peer session. It starts an ALSession server and gates each
 * certificate handshake on a six-digit passcode derived from both sides' public keys. It then
 * turns every incoming stream into a Rock handled on its own thread. The first handshake blocks
 * the session callback until the user answers through UserAcceptedPasscode or
 * UserRejectedPasscode; the accepted code is kept, so later handshakes are checked without asking
 * again. Session state changes and request results reach listeners through the public events, and
 * sleep is disabled by Start and re-enabled by Stop.
 */
using System;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using SMUtilities;
using SMSlingShot.Rocks;
using System.Diagnostics;
using SMNativeUtils;
using AutoLoader;

namespace SMSlingShot
{
    public class AutoLoaderServer
    {
        public delegate void AutoLoaderPasscodeHandler(object sender, string passcode);
        public event            AutoLoaderPasscodeHandler               AutoLoaderPasscodeEvent;
        
        public delegate void AutoLoaderLostUnauthenticatedClientHandler(object sender);
        public event            AutoLoaderLostUnauthenticatedClientHandler AutoLoaderLostUnauthenticatedClientEvent;
       
        public delegate void    AutoLoaderUnknownRockHandler(object sender);
        public event            AutoLoaderUnknownRockHandler AutoLoaderUnknownRockEvent;
        
        public delegate void    AutoLoaderStatusUpdateHandler(object sender, Dictionary<string, object> dictionary);
        public event            AutoLoaderStatusUpdateHandler AutoLoaderStatusUpdateEvent;
        
        public delegate void    AutoLoaderReconnectingHandler(object sender);
        public event            AutoLoaderReconnectingHandler AutoLoaderReconnectingEvent;
        
        public delegate void    AutoLoaderReconnectedHandler(object sender);
        public event            AutoLoaderReconnectedHandler AutoLoaderReconnectedEvent;
        
        public delegate void    AutoLoaderCompletedRequestHandler(object sender, Rock request, long incomingData, long outgoingData);
        public event            AutoLoaderCompletedRequestHandler AutoLoaderCompletedRequestEvent;
        
        public delegate void    AutoLoaderFatalErrorHandler(object sender, Exception e);
        public event            AutoLoaderFatalErrorHandler AutoLoaderFatalErrorEvent;
        
        public delegate void    AutoLoaderVersionMismatchHandler(object sender);
        public event            AutoLoaderVersionMismatchHandler AutoLoaderVersionMismatchEvent;
        
        /// <summary>
        /// Created by the first Start and reused afterwards; null until then.
        /// </summary>
        private ALSession    _session = null;
        
        /// <summary>
        /// Null until the user accepts a code; once set, every later handshake must match it.
        /// </summary>
        private string          _trustedPasscode = null;
        
        /// <summary>
        /// When true, a successful handshake raises AutoLoaderReconnectedEvent and requires a
        /// listener for it.
        /// </summary>
        private bool            _reconnecting = false;
        /// <summary>
        /// AutoReset: each Set releases exactly one waiting handshake and re-arms; a Set with no
        /// waiter stays pending until the next WaitOne consumes it.
        /// </summary>
        private EventWaitHandle _firstTimeAuthLock = null;
        
        public AutoLoaderServer()
        {
            _firstTimeAuthLock = new EventWaitHandle(false, EventResetMode.AutoReset);
        }
        
        public void Start()
        {
            SMLogging.Log("{0}: Starting...", this);
            
            // If we reach the time of day when this step is taking place...
            // We don't want the machine to sleep. Only the user should be able to do that.
            SMNativeUtilities.DisableSleep();
            
            // Handlers are attached only when the session is created, so calling Start again after
            // Stop restarts the same session without subscribing twice.
            if(_session == null)
            {
                _session = new ALSession("_almigration._tcp");
                _session.ALSessionShouldAcceptPeerCertificatesEvent += server_ALSessionShouldAcceptPeerCertificatesEvent;
                _session.ALSessionIsActiveEvent += server_ALSessionIsActiveEvent;
                _session.ALSessionNewIncomingStreamEvent += server_ALSessionNewIncomingStreamEvent;
                _session.ALSessionStreamClosingEvent += server_ALSessionStreamClosingEvent;
                _session.ALSessionInterruptedEvent += server_ALSessionInterruptedEvent;
                _session.ALSessionAuthenticationVersionMismatchEvent += server_ALSessionAuthenticationVersionMismatchEvent;
            }
            
            _session.StartServer();
        }

        /// <summary>
        /// Accepts the peer only if the passcode computed from the first local and first peer
        /// certificate keys equals the trusted one. Example: on first contact a listener is shown
        /// the code and the callback blocks; if the user accepts "004217" and the computed code is
        /// "004217", the handshake passes, while a rejection leaves the trusted code null and
        /// returns false.
        /// </summary>
        bool server_ALSessionShouldAcceptPeerCertificatesEvent(ALSession session, X509Certificate[] localCertificates, X509Certificate[] peerCertificates)
        {
            bool returnValue = false;
            
            string localPasscode = ComputePasscode(localCertificates[0].GetPublicKey(), peerCertificates[0].GetPublicKey());
                         
            if(_trustedPasscode == null)
            {
                //Launch the "Authenticate" dialog
			    if(AutoLoaderPasscodeEvent != null)
                {
				    AutoLoaderPasscodeEvent(this, localPasscode);

                    // This sets everything off.  For now we will wait for the user to do something.
                    _firstTimeAuthLock.WaitOne();
                }
                else
                {
                    // With nobody to show the code to, the trusted code stays null, so the check
                    // below fails and the peer is refused.
                    _trustedPasscode = null;
                } //END: if(AutoLoaderPasscodeEvent != null)            
          
                // If the user accepted the proper code go ahead and tell them to enumerate the rocks.
                if(_trustedPasscode != null && localPasscode.Equals(_trustedPasscode))
                {
                    returnValue = true;
                } //END: If the user put in the right passcode.
            }
            else
            {
                returnValue = localPasscode.Equals(_trustedPasscode);
            } //END: if(_trustedPasscode == null)

            if(returnValue)
            {
                if(_reconnecting)
                {
                    // A reconnect with no Reconnected listener raises an exception instead of
                    // returning true.
                    if (AutoLoaderReconnectedEvent != null) AutoLoaderReconnectedEvent(this);
                    else throw new Exception("SMAutoLoaderServer has no reconnection observers");
                }
            }

            return returnValue;
        }

        void server_ALSessionIsActiveEvent (ALSession session)
        {
            SMLogging.Log("{0}: Active", this);

            if (AutoLoaderReconnectedEvent != null)
            {
                AutoLoaderReconnectedEvent(this);	    	
            }

            // Set reconnect key, next time we come up we are reconnecting
            Dictionary<string, Object> txtRecord = session.TxtRecord;
            // The dictionary is read, changed and assigned back as a whole through the TxtRecord
            // property.
            txtRecord["reconnect"] = "1";
            session.TxtRecord = txtRecord;
        }

        /// <summary>
        /// Each stream gets its own thread, so requests are parsed and answered concurrently and
        /// the session callback returns at once.
        /// </summary>
        void server_ALSessionNewIncomingStreamEvent(ALSession session, ALStream stream)
        {
            SMLogging.LogV("SMAutoLoaderServer: incoming stream: {0}", stream._StreamID);

            // Start a new thread that will manage the request
            Thread newThread = new Thread(new ParameterizedThreadStart(ProcessRock));
            newThread.Name = String.Format("Process Rock for {0}", stream._StreamID);
            newThread.Start(stream);
        }

        /// <summary>
        /// Reads one Rock from the stream and chooses by kind. An UnknownRock gets its reply and
        /// then shuts the server down. A DelegateRock only forwards its dictionary as a status
        /// update and sends nothing back. Any other Rock sends a reply only if ReturnsData is true.
        /// incomingData and outgoingData are the sizes reported by parsing and replying, passed to
        /// AutoLoaderCompletedRequestEvent.
        /// </summary>
        private void ProcessRock(object theObject)
        {
            SMLogging.LogV("ProcessRock running...");

            ALStream stream = (ALStream)theObject;
            try
            {
                int incomingData = 0;
                Rock rock = Rock.RockWithIncomingStream(stream, out incomingData);

                SMLogging.LogV(" < {0}", rock.GetType().ToString());

                if(rock is UnknownRock)
                {
                    rock.SendResultOnStream(stream);

                    // Stop the server.  We did not understand what we were receiving and we won't be understand
                    //  so we can't really be sure about the integrity of the stream.
                    Stop();

                    // Raised after Stop, so listeners see the server already stopped.
                    if (AutoLoaderUnknownRockEvent != null) AutoLoaderUnknownRockEvent(this);
                    
                    return;
                }

                if (rock is DelegateRock)
                {
                    DelegateRock dRock = (DelegateRock)rock;
                    if (AutoLoaderStatusUpdateEvent != null) AutoLoaderStatusUpdateEvent(this, dRock.Dictionary);
                }
                else if (rock.ReturnsData() == true)
                {
                    long outgoingData = rock.SendResultOnStream(stream);
                    
                    // Tell the caller about it
                    if (AutoLoaderCompletedRequestEvent != null) AutoLoaderCompletedRequestEvent(this, rock, incomingData, outgoingData);

                    SMLogging.LogV(" << {0} {1}b", rock.GetType().ToString(), outgoingData);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so a bad request ends only its own thread
                // and no event is raised for it.
                SMLogging.Log("Exception processing rock: {0}", e);
            }

            SMLogging.LogV("ProcessRock exiting...");
        }

        void server_ALSessionStreamClosingEvent(ALSession session, ALStream stream)
        {
            SMLogging.LogV("SMAutoLoaderServer: stream closing: {0}", stream._StreamID);
        }

        void server_ALSessionInterruptedEvent (ALSession session)
        {
            SMLogging.Log("SMAutoLoaderServer: interrupted");

            if (AutoLoaderReconnectingEvent != null)
            {
                AutoLoaderReconnectingEvent(this);
            }
        }

        void server_ALSessionAuthenticationVersionMismatchEvent(ALSession session)
        {
            if(AutoLoaderVersionMismatchEvent != null) 
            {
                AutoLoaderVersionMismatchEvent(this);
            }
        }

        /// <summary>
        /// Stops the session but keeps it for a later Start; it must follow Start, since _session
        /// is only created there.
        /// </summary>
        public void Stop()
        {	
            _session.StopServer();

            // This will make it OK for the machine to sleep now.
            SMNativeUtilities.EnableSleep();
        }

        /// <summary>
        /// Stores the code the user confirmed and wakes the blocked handshake, which then compares
        /// it with its computed code.
        /// </summary>
        public void UserAcceptedPasscode(string passcode)
        {
            _trustedPasscode = passcode;
            _firstTimeAuthLock.Set();
        }

        /// <summary>
        /// Wakes the blocked handshake without setting a trusted code, so that handshake returns
        /// false.
        /// </summary>
        public void UserRejectedPasscode()
        {
            _firstTimeAuthLock.Set();
        }

        /// <summary>
        /// False before the first Start, when no session exists.
        /// </summary>
        public bool HasEverBeenConnected
        {
            get
            {
                bool returnValue = false;
                if(_session != null) returnValue = _session.HasEverBeenConnected;
                return returnValue;
            }
        }

        public void _JoinOnBigSSLV3BufferReversion()
        {
            if(_session != null) _session._JoinOnBigSSLV3BufferReversion();
        }

        /// <summary>
        /// Concatenates the local key bytes, then the remote key bytes, hashes them with SHA-1, and
        /// re-hashes 299,999 more times, each round hashing the key bytes followed by the previous
        /// digest. The first four digest bytes, read as a uint in machine byte order, are reduced
        /// modulo 999999 and left-padded with zeros, so 4217 becomes "004217". Swapping the two
        /// arguments changes the input and so the code.
        /// </summary>
        private static string ComputePasscode(byte[] localBytes, byte[] remoteBytes)
        {    
            uint                    kNumIterations          =   300000;
            uint                    kMaxPasscode            =   999999;
            
            byte[] passcodeBytes = new byte[localBytes.Length + remoteBytes.Length];
            Buffer.BlockCopy(localBytes, 0, passcodeBytes, 0, localBytes.Length);
            Buffer.BlockCopy(remoteBytes, 0, passcodeBytes, localBytes.Length, remoteBytes.Length);

            System.Security.Cryptography.SHA1CryptoServiceProvider sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            byte[] hashBytes = sha1.ComputeHash(passcodeBytes);
        
            for(uint iter = 1; iter < kNumIterations; iter++)
            {
                sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
                // The output buffer is the input itself at the same offset, so passcodeBytes is
                // left unchanged for the next round.
                sha1.TransformBlock(passcodeBytes, 0, passcodeBytes.Length, passcodeBytes, 0);
                sha1.TransformFinalBlock(hashBytes, 0, hashBytes.Length);
                hashBytes = sha1.Hash;
            }
        
            uint                    passcodeInt                 =   BitConverter.ToUInt32(hashBytes, 0) % kMaxPasscode;
            string                  passcode                    =   Convert.ToString(passcodeInt);
            // Prepends zeros until the code is six digits long.
            for(; passcode.Length < 6; passcode = passcode.Insert(0, "0"));
            
            return passcode;
        }
    }
}
