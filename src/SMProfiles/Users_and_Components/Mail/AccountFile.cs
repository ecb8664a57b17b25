using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace SMProfiles.Users_and_Components.Mail
{
	/// <summary>
	/// An account file of Windows Mail (.oea) or Windows Live Mail (.oeaccount): XML whose elements
	/// are the account's settings, named as Outlook Express' registry values with "_" for spaces;
	/// type="DWORD" values are hexadecimal numbers.
	/// </summary>
	public class AccountFile
	{
		private Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Null when the file is missing or no XML.
		/// </summary>
		public static AccountFile Load(string path)
		{
			try {
				AccountFile file = new AccountFile();
				foreach (XElement element in XDocument.Load(path).Root.Elements()) {
					string name = element.Name.LocalName.Replace('_', ' ');
					string text = element.Value.Trim();
					if ((string)element.Attribute("type") == "DWORD")
						file._values[name] = int.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
					else
						file._values[name] = text;
				}
				return file;
			} catch (Exception e) {
				SMUtilities.SMLogging.Log("Can't read account file {0}: {1}", path, e.Message);
				return null;
			}
		}

		/// <summary>
		/// The value, or defaultValue when the file has none.
		/// </summary>
		public object GetValue(string name, object defaultValue)
		{
			object value;
			return _values.TryGetValue(name, out value) ? value : defaultValue;
		}
	}
}
