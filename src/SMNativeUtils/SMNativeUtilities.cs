using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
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

		/// <summary>
		/// Whether high contrast is on for the user: asked of Windows for the process owner, read
		/// from the user's hive otherwise.
		/// </summary>
		public static bool IsHighContrastEnabled(bool isProcessOwner, string sid)
		{
			if (isProcessOwner)
				return SMNativeLib.Accessibility.IsHighContrastOn();
			using (RegistryKey key = Registry.Users.OpenSubKey(sid + @"\Control Panel\Accessibility\HighContrast")) {
				object flags = key == null ? null : key.GetValue("Flags");
				int value;
				return flags != null && int.TryParse(flags.ToString(), out value) && (value & SMNativeLib.Accessibility.HCF_HIGHCONTRASTON) != 0;
			}
		}

		/// <summary>
		/// The BCP 47 tag (such as "en-US") of a Windows locale or keyboard layout id, whose low
		/// word is the language; null when Windows knows no such locale.
		/// </summary>
		public static string ConvertWindowsLocaleToBCP47(int locale)
		{
			try {
				return new CultureInfo(locale & 0xFFFF).Name;
			} catch (ArgumentException) {
				return null;
			}
		}

		// Edge's favorites table: title and URL (UTF-16), folder and deleted flags.
		private static readonly Dictionary<int, object[]> sEdgeFavoritesColumns = new Dictionary<int, object[]> {
			{ 1, new object[] { "Title", "wide" } }, { 2, new object[] { "URL", "wide" } },
			{ 3, new object[] { "IsFolder", "char" } }, { 4, new object[] { "IsDeleted", "char" } } };

		/// <summary>
		/// The title and url of each Edge favorite in the spartan.edb below edgePath (folders and
		/// deleted entries left out); null when there is no readable store.
		/// </summary>
		public static List<Dictionary<string, string>> FindEdgeBookmarks(string edgePath)
		{
			if (!Directory.Exists(edgePath))
				return null;
			string[] stores = Directory.GetFiles(edgePath, "spartan.edb", SearchOption.AllDirectories);
			ESEWrapper database = stores.Length > 0 ? new ESEWrapper(stores[0]) : null;
			if (database == null || !database.Initialize(8192) || !database.OpenTable("Favorites"))
				return null;
			var bookmarks = new List<Dictionary<string, string>>();
			LinkedList<ESEValue> values = null;
			for (bool more = database.ValuesAtCurrent(ref values, sEdgeFavoritesColumns); more;
			     more = database.AdvanceColumn() && database.ValuesAtCurrent(ref values, sEdgeFavoritesColumns)) {
				var row = new Dictionary<int, string>();
				foreach (ESEValue value in values)
					row[value.ColumnID] = value.String;
				if (row.ContainsKey(2) && !"1".Equals(row.ContainsKey(3) ? row[3] : null) && !"1".Equals(row.ContainsKey(4) ? row[4] : null))
					bookmarks.Add(new Dictionary<string, string> { { "title", row.ContainsKey(1) ? row[1] : row[2] }, { "url", row[2] } });
			}
			database.CloseTable();
			database.Uninitialize();
			return bookmarks;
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
