using System;
using System.Globalization;

namespace SMUtilities
{
	public static class Others
	{
		private static readonly DateTime sUnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Seconds since 1970-01-01 UTC.
		/// </summary>
		public static long UnixEpochDateForDateTime(DateTime date)
		{
			return (long)(date.ToUniversalTime() - sUnixEpoch).TotalSeconds;
		}

		/// <summary>
		/// Reads hexadecimal digits, with or without a leading 0x, as a 32-bit number.
		/// </summary>
		public static Int32 HexStringToInt32(string hex)
		{
			hex = hex.Trim();
			if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				hex = hex.Substring(2);
			return (Int32)UInt32.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		}

		public static bool ArrayContains<T>(T[] array, T value)
		{
			return Array.IndexOf(array, value) >= 0;
		}
	}
}
