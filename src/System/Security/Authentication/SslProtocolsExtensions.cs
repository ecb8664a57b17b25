/*
 * Exposes TLS 1.2 and TLS 1.1 as named constants that alias the matching SslProtocols values.
 */
using System.Security.Authentication;

namespace System.Security.Authentication {
	public static class SslProtocolsExtensions {
	   /// <summary>TLS 1.2 security protocol.</summary>
 		public const SslProtocols Tls12 = SslProtocols.Tls12;
	    /// <summary>TLS 1.1 security protocol.</summary>
		public const SslProtocols Tls11 = SslProtocols.Tls11;
	}
}
