/*
 * Data holders for command-line parsing: whether a switch was found and its trailing strings, a
 * command's ID string and post-string mode, and a set of allowed characters.
 */
using System.Collections;

using SevenZip;
using SevenZip.CommandLineParser;

using SMArchives;

namespace SevenZip.CommandLineParser
{
	public class SwitchResult
	{
		public bool ThereIs;
		public bool WithMinus;
		/// <summary>
		/// Starts empty rather than null, so callers can add to it at once.
		/// </summary>
		public ArrayList PostStrings = new ArrayList();
		public int PostCharIndex;

		public SwitchResult()
		{
			ThereIs = false;
		}
	}

	public class CommandForm
	{
		public string IDString = "";
		public bool PostStringMode = false;

		public CommandForm(string idString, bool postStringMode)
		{
			IDString = idString;
			PostStringMode = postStringMode;
		}
	}

	class CommandSubCharsSet
	{
		public string Chars = "";
		public bool EmptyAllowed = false;
	}
}
