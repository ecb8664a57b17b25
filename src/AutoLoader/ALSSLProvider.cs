using System;
using System.Net.Security;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Security.Cryptography;
using SMNativeUtils;
using SMUtilities;
using System.Text;
using Microsoft.Win32;

namespace AutoLoader
{
	/// <summary>
	/// Implements an ISecurityProvider offering encryption via TLS 1.0
	/// </summary>
	public class ALSSLProvider : ISecurityProvider
	{
		public delegate bool ALSSLProviderShouldAcceptPeerCertificatesHandler( ALSSLProvider sslProvider, X509Certificate[] localCertificates, X509Certificate[] peerCertificates );

		public event ALSSLProviderShouldAcceptPeerCertificatesHandler ALSSLProviderShouldAcceptPeerCertificatesEvent;


		private static X509Certificate2 sSessionCert = null;
		
		// We need to issue a professed-Windows-only workaround for SchannelCred read overflow with client-side certs.
		// This entails making a temporary modification to the certificate purgatory when an SSL connection is being
		// setup. It is important to ensure that only one process at a time is interposed with this set since
		// races could result in one process attempting to put back certs that are really still in purgatory.
		
		// This lock will belong to the process that last claimed the cert purgatory lock
		// For the purposes of cert exchange (which always happens serially), we'll have the client process
		// keep the lock as soon as it gets it, and only release it once the AL session has been terminated.
		// We'll use the authorizationLock to handle the reversion instead.
		// This prevents the risk of a client process picking up the lock if the server has not terminated the
		// connection successfully.
		private static EventWaitHandle sCertPurgatoryLock = new EventWaitHandle( true, EventResetMode.AutoReset, "CROverflowWorkaroundLock" ); // Cert Purgatory Lock
		private static X509Certificate2[] sMachineCerts = null;
		private static X509Certificate2[] sJustUserCerts = null;
		
		// Authoritatitive status of the workaround (depends on both runtime and Reg key)
		private static bool __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked = false;
		private static bool __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = false;
		
		// Set before we access the cert purgatory, and revert after our handshake goes COMPLETELY all the way through
		private EventWaitHandle authorizationLock = new EventWaitHandle( false, EventResetMode.AutoReset );
		
		private EventWaitHandle certPurgatoryLock = new EventWaitHandle( false, EventResetMode.AutoReset );
		
		//
		// SSL Methods
		//

		private SslStream currentStream;
		private bool authorizationOK;
		
		/// <summary>
		/// Initializes the security provider on the given data stream
		/// </summary>
		public override bool InitializeSecurityOnStream( Stream stream, ALSecurityRole role )
		{
			// The true argument leaves the inner stream open when the SslStream is disposed; peer
			// certificates are judged by ValidateRemoteCertificate.
			SslStream sslStream = new SslStream( stream, true, new RemoteCertificateValidationCallback( ValidateRemoteCertificate ) );
				
			// The check must come before enable, since enable acts only when the check has set the
			// enabled flag.
			_CheckWorkaroundRequired();
			
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_enable();
				
			this.authorizationOK = false;
			SslProtocols requiredProtocols = SslProtocols.Tls;
			// Server role with a required client certificate, TLS 1.0 only and no revocation
			// check; the SslStream is passed as state so ClientAuthorized can finish the
			// handshake.
			sslStream.BeginAuthenticateAsServer( SessionCertificate(), true, requiredProtocols, false, new AsyncCallback( ClientAuthorized ), sslStream );
			
			SMLogging.Log( "Handshaking" );
			
			// Wait on the auth result
			this.authorizationLock.WaitOne();
			
			// ClientAuthorized signals on success and failure alike, so the certs are restored
			// either way; false keeps the workaround on for later sessions.
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert(false);
			
			// authorizationOK is written on the callback thread before it signals, so it is read
			// only after the wait.
			if( !this.authorizationOK ) {
				SMLogging.Log( "Handshaking failed" );
				return false;
			}
			
			SMLogging.Log( "Handshaking complete" );
			
			// Send an application acknowledgement
			if( !_SendAcknowledgement() )
				return false;
			
			// Receive an application acknowledgement
			if( !_ReceiveAcknowledgement() )
				return false;
				
			return true;
		}
		
		/// <summary>
		/// Each side sends this word and expects the same word back; a short read or a different
		/// value fails initialization.
		/// </summary>
		private bool _SendAcknowledgement()
		{
			// Handshake succeeded, thus the peer applications are the same on both sides. We'll pick an arbitrary word I guess...
			uint word = 0xBEEFFEED;
			// GetBytes and ToUInt32 both use host byte order, so the round trip matches only
			// between hosts of the same endianness.
			byte[] wordBytes = BitConverter.GetBytes( word );
			return WriteData( ref wordBytes );
		}

		private bool _ReceiveAcknowledgement()
		{
			// Handshake succeeded, thus the peer applications are the same on both sides. We'll pick an arbitrary word I guess...
			byte[] wordBytes = new byte[4];
			if( !ReadData( ref wordBytes, wordBytes.Length ) )
				return false;
			uint word = BitConverter.ToUInt32( wordBytes, 0 );
			return( (word == 0xBEEFFEED) );
		}

		/// <summary>
		/// Monitor given callbacks for whether or not to establish the session (SSL tunnel)
		/// </summary>
		/// <remarks>
		/// Always returns false if no callbacks implemented
		/// </remarks>
		private bool ValidateRemoteCertificate( object sender, X509Certificate remoteCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors )
		{
			try {
				// Acceptance rests only on the subscribed handlers; without one, or without a
				// remote certificate, the peer is rejected.
				if( ALSSLProviderShouldAcceptPeerCertificatesEvent == null )
					throw new Exception( "no validation observers" );
				if( remoteCertificate == null )
					throw new Exception( "remote certificate not specified" );
				
				// Forces the session certificate to exist here, so a generation failure is caught
				// and rejects the peer.
				SessionCertificate();
			}
			catch( Exception e ) {
				SMLogging.Log( "Exception in ValidateRemoteCertificate: {0}", e );
				return false;
			}
			
			// With several handlers subscribed, the value returned is that of the last one.
			return ALSSLProviderShouldAcceptPeerCertificatesEvent( this, new X509Certificate[1] { SessionCertificate() }, new X509Certificate[1] { remoteCertificate } );
		}
		
		/// <summary>
		/// Finish the handshake
		/// </summary>
		private void ClientAuthorized( IAsyncResult result )
		{
			try {
				// currentStream is assigned before EndAuthenticateAsServer, so it is set even when
				// the handshake throws and authorizationOK stays false.
				this.currentStream = (SslStream)result.AsyncState;
				this.currentStream.EndAuthenticateAsServer( result );
				this.authorizationOK = true;
			}
			catch( Exception exception ) {
				SMLogging.Log( "*** Exception in ClientAuthorized:\n\n{0}\n\nLast Win32 Error: {1}", exception, SMNativeUtilities.GetLastError() );
			}
			
			// Must run on every path, or InitializeSecurityOnStream waits forever.
			authorizationLock.Set();
		}
		
		public override bool ReadData( ref Byte[] bytes, int length )
		{
			int read = 0, bytesRead = 0;
			try {
				while( read < length ) {
					// currentStream is null until a handshake has been attempted; the resulting
					// exception is caught and false is returned.
					bytesRead = this.currentStream.Read( bytes, read, (length - read) );
					if( bytesRead <= 0 ) {
						SMLogging.Log( "ReadData failed prematurely ({0}/{1})", read, length );
						return false;
					}
					read += bytesRead;
				}
			} catch( Exception e ) {
				SMLogging.Log( "ReadData exception: {0}: {1}", length, e );
				return false;
			}
			return read == length;
		}

		public override bool WriteData( ref Byte[] bytes )
		{
			return WriteData( ref bytes, bytes.Length );
		}

		public override bool WriteData( ref Byte[] bytes, int length )
		{
			try {
				this.currentStream.Write( bytes, 0, length );
				
				return true;
			} catch( Exception e ) {
				SMLogging.Log( "WriteData exception: {0}: {1}", bytes.Length, e );
				return false;
			}
		}
		
		public override Stream _Stream()
		{
			return this.currentStream;
		}
		
		/// <summary>
		/// Generated once per process and cached. The private key goes into a named SChannel key
		/// container and is attached so the cert can act as the server credential.
		/// </summary>
		public static X509Certificate SessionCertificate()
		{
			// Generate our cert if we don't already have it
			if( sSessionCert == null ) {
				SMCertificateData certData = SMNativeUtilities.GeneratedCertificate();
				sSessionCert = new X509Certificate2( certData.X509Bytes );
	
				CspParameters csp = new CspParameters( 12, "Microsoft RSA SChannel Cryptographic Provider", "SystemMigrationWin" );
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider( csp );
				rsa.ImportParameters( certData.KeyParams );
				sSessionCert = sSessionCert.CopyWithPrivateKey( rsa );
			}

			return sSessionCert;
		}
		
		private static String ComputePasscode( byte[] localBytes, byte[] remoteBytes )
		{
			uint count = 300000;
			uint passcodeRange = 999999;
			
			byte[] totalBytes = new Byte[localBytes.Length + remoteBytes.Length];
			System.Buffer.BlockCopy( localBytes, 0, totalBytes, 0, localBytes.Length );
			System.Buffer.BlockCopy( remoteBytes, 0, totalBytes, localBytes.Length, remoteBytes.Length );
	
			SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
			
			byte[] hash = sha1.ComputeHash( totalBytes );
			
			for( uint i = 1; i < count; i++ ) {
				sha1 = new SHA1CryptoServiceProvider();
				sha1.TransformBlock( totalBytes, 0, totalBytes.Length, totalBytes, 0 );
				sha1.TransformFinalBlock( hash, 0, hash.Length );
				hash = sha1.Hash;
			}
			
			uint passcode = BitConverter.ToUInt32( hash, 0 ) % passcodeRange;
			String retval = Convert.ToString( passcode );
			while( retval.Length < 6 )
				retval = retval.Insert( 0, "0" );
			
			return retval;
		}

		
		//
		// Little SSLv3 overflow problem fix
		//
		
		// This function will compute the sizes of the server cert request compared to the expected size issued by a Secure
		// Channel initialization with no cert specificity
		
		// To minimize persistent effects, we'll start the app with this workaround enabled.
		// We will then use the CertPurgatory to compute the request buffer size and sizes of the 2 compartments. If we
		// don't exceed the expected size, then the workaround is disabled. This only has an effect for processes doing an SSL
		// session for the first time.
		// For persistant changes, we'll have to set the registry key
		private void _CheckWorkaroundRequired()
		{
			// Only needs to be checked once (this has been moved to ALDelegate for efficiency, but remains here just to be sure)
			if( __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked ) {
				return;
			}
			// Set before the work, so a failure below is never retried and leaves the workaround
			// off.
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked = true;
			
			// Key can be set to 1 to give a permanent override to the cert size checks
			RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( "Software\\Apple Inc.\\Migration Assistant" );
			if( regkey != null )
			{
				object val = regkey.GetValue( "SSLOverflowWorkaroundEnabled" );
				regkey.Close();
				// Only an integer value of 1 forces the workaround on; any other type or value
				// falls through to the size estimate.
				int kvalue = (val is int) ? (int)val : 0;
				if( kvalue == 1)
				{
					__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = true;
					return;
				}
			}
			
			// Enable if we're up for it
			X509Store storeMachine = new X509Store( StoreName.AuthRoot, StoreLocation.LocalMachine );
			storeMachine.Open( OpenFlags.ReadOnly );
			if( storeMachine.Certificates != null ) {
				sMachineCerts = new X509Certificate2[storeMachine.Certificates.Count];
				storeMachine.Certificates.CopyTo( sMachineCerts, 0 );
			}
			
			X509Store storeCurrUser = new X509Store( StoreName.AuthRoot, StoreLocation.CurrentUser );
			storeCurrUser.Open( OpenFlags.ReadOnly );
			if( storeCurrUser.Certificates != null ) {
				sJustUserCerts = new X509Certificate2[storeCurrUser.Certificates.Count];
				storeCurrUser.Certificates.CopyTo( sJustUserCerts, 0 );
			}
			
			// Machine and user certs are not to exceed each other in the store, but this is how they'll be combined in the delegate
			// To account for this, remove the sMachineCerts from the sJustUserCerts in order to compute total cert value
			// Rarely will this need to be done since it is unlikely (only on Windows) that a process has root access only
			if( sMachineCerts != null && sJustUserCerts != null )
			{
				X509Certificate2Collection machineCollection = new X509Certificate2Collection( sMachineCerts );
				X509Certificate2Collection userCollection = new X509Certificate2Collection( sJustUserCerts );
				// Certificates that are also in the machine set are dropped from the user set.
				// Each is then counted once, and enable and revert touch only these in the user
				// store.
				userCollection.RemoveRange( machineCollection );
				X509Certificate2[] removedCerts = new X509Certificate2[userCollection.Count];
				userCollection.CopyTo( removedCerts, 0 );
				
				sJustUserCerts = removedCerts;
			}
			
			int fMachineCount = 0, fUserCount = 0;
			int fMachineBytes = 0, fUserBytes = 0, fTotalBytes = 0;
			if( sMachineCerts != null ) {
				fMachineCount = sMachineCerts.Length;
				foreach( X509Certificate2 cert in sMachineCerts ) {
					// The estimate sums raw issuer-name bytes; e.g. 100 certs with 150-byte issuer
					// names give 15000.
					fMachineBytes += cert.IssuerName.RawData.Length;
				}
			}
			if( sJustUserCerts != null ) {
				fUserCount = sJustUserCerts.Length;
				foreach( X509Certificate2 cert in sJustUserCerts ) {
					fUserBytes += cert.IssuerName.RawData.Length;
				}
			}
				
			fTotalBytes = fMachineBytes + fUserBytes;
			SMLogging.Log( "Estimated certificate request to {0} ({1}/{2}) for {3} ({4}/{5}) certs", fTotalBytes, fMachineBytes, fUserBytes, (fMachineCount + fUserCount), fMachineCount, fUserCount );
			// Strictly greater: 15000 enables the workaround, 14384 does not.
			if( fTotalBytes > 14384 ) {
				SMLogging.Log( "SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER workaround enabled" );
				__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = true;
			}
			
			storeMachine.Close();
			storeCurrUser.Close();
		}
		
		private void __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_enable()
		{
			if( !__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled ) {
				return;
			}
			
			// The named event is shared machine-wide and starts signaled; this blocks until no
			// other process has certs removed, and it stays held until revert.
			sCertPurgatoryLock.WaitOne();
			
			if( sMachineCerts != null ) {
				try {
					X509Store machineStore = new X509Store( StoreName.AuthRoot, StoreLocation.LocalMachine );
					machineStore.Open( OpenFlags.MaxAllowed );
					// A removal failure is logged and the handshake goes on with the certs still
					// in the store.
					foreach( X509Certificate2 cert in sMachineCerts ) {
						machineStore.Remove( cert );
					}
					SMLogging.Log( "{0} Machine\\AuthRoot certs now in holding", sMachineCerts.Length );
					machineStore.Close();
				}
				catch( Exception e ) {
					SMLogging.Log( " Failed to apply machine cert workaround: {0}", e );
				}
			}
			
			if( sJustUserCerts != null ) {
				try {
					X509Store userStore = new X509Store( StoreName.AuthRoot, StoreLocation.CurrentUser );
					userStore.Open( OpenFlags.MaxAllowed );
					foreach( X509Certificate2 cert in sJustUserCerts ) {
						userStore.Remove( cert );
					}
					SMLogging.Log( "{0} User\\AuthRoot certs now in holding", sJustUserCerts.Length );
					userStore.Close();
				}
				catch( Exception e ) {
					SMLogging.Log( "Failed to apply user cert workaround: {0}", e );
				}
			}
			// The per-instance signal records that this instance owes a revert.
			certPurgatoryLock.Set();
		}
		
		// Take certs out of cert purgatory, and put them back, and signal the lock
		// NOTE: will be called multiple times, must be careful of the certPurgatoryLock object
		// Can't gurantee client vs server thread // already acquired
		private void __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert( bool andDisable )
		{
			if( !__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled ) {
				return;
			}
			
			// Clearing the flag still lets this call restore the certs; later calls return at the
			// check above.
			if( andDisable ) 
				__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = false;
				
			// Case: Reversion is being called twice in a row, don't run through our procedure twice
			if( this.certPurgatoryLock.WaitOne(0, false) ) {
				
				// The enclosing WaitOne(0) consumes the per-instance signal without blocking, so
				// only the first revert after an enable restores certs and releases the shared
				// lock.
				if( sMachineCerts != null ) {
					try {
						X509Store machineStore = new X509Store( StoreName.AuthRoot, StoreLocation.LocalMachine );
						machineStore.Open( OpenFlags.MaxAllowed );
						foreach( X509Certificate2 cert in sMachineCerts ) {
							machineStore.Add( cert );
						}
						machineStore.Close();
						SMLogging.Log( "{0} Machine\\AuthRoot certs replaced", sMachineCerts.Length );
					}
					catch( Exception e ) {
						SMLogging.Log( "Failed to revert machine cert workaround: {0}", e );
					}
				}
				
				if( sJustUserCerts != null ) {
					try {
						X509Store userStore = new X509Store( StoreName.AuthRoot, StoreLocation.CurrentUser );
						userStore.Open( OpenFlags.MaxAllowed );
						foreach( X509Certificate2 cert in sJustUserCerts ) {
							userStore.Add( cert );
						}
						userStore.Close();
						SMLogging.Log( "{0} User\\AuthRoot certs replaced", sJustUserCerts.Length );
					}
					catch( Exception e ) {
						SMLogging.Log( "Failed to revert machine cert workaround: {0}", e );
					}
				}
				// Released even when re-adding failed, so another process can apply the
				// workaround.
				sCertPurgatoryLock.Set();
			}
		}
		
		public void _JoinOnBigSSLV3BufferReversion()
		{
			// Final revert; it also turns the workaround off for the rest of the process.
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert(true);
		}
	}
}
