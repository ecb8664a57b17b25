using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SMNativeUtils
{
	/// <summary>
	/// A certificate in DER form with its RSA key.
	/// </summary>
	public class SMCertificateData
	{
		public byte[] X509Bytes;
		public RSAParameters KeyParams;
	}

	public static partial class SMNativeUtilities
	{
		/// <summary>
		/// Keeps the machine awake until EnableSleep.
		/// </summary>
		public static void DisableSleep()
		{
			SMNativeLib.Power.PreventSleep();
		}

		public static void EnableSleep()
		{
			SMNativeLib.Power.AllowSleep();
		}

		/// <summary>
		/// The local name of the built-in group with this English name.
		/// </summary>
		public static string LocalizedNameForGroup(string name)
		{
			return SMNativeLib.Accounts.LocalizedNameForGroup(name);
		}

		public static int GetLastError()
		{
			return Marshal.GetLastWin32Error();
		}

		/// <summary>
		/// A new self-signed certificate with a 2048-bit RSA key, valid from a day ago for ten years.
		/// </summary>
		public static SMCertificateData GeneratedCertificate()
		{
			SecureRandom random = new SecureRandom();
			RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
			keyGenerator.Init(new KeyGenerationParameters(random, 2048));
			AsymmetricCipherKeyPair keyPair = keyGenerator.GenerateKeyPair();

			X509Name name = new X509Name("CN=" + Environment.MachineName);
			X509V3CertificateGenerator certGenerator = new X509V3CertificateGenerator();
			certGenerator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
			certGenerator.SetIssuerDN(name);
			certGenerator.SetSubjectDN(name);
			certGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			certGenerator.SetNotAfter(DateTime.UtcNow.AddYears(10));
			certGenerator.SetPublicKey(keyPair.Public);
			X509Certificate cert = certGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));

			return new SMCertificateData {
				X509Bytes = cert.GetEncoded(),
				KeyParams = DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)keyPair.Private)
			};
		}
	}
}
