namespace SMUtilities
{
	public static class Strings
	{
		/// <summary>
		/// The text after the last delimiter, or the whole string when it holds none.
		/// </summary>
		public static string LastComponentWithDelimiter(this string s, string delimiter)
		{
			int index = s.LastIndexOf(delimiter, System.StringComparison.Ordinal);
			return (index < 0) ? s : s.Substring(index + delimiter.Length);
		}
	}
}
