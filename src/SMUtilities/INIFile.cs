using System;
using System.Collections.Generic;
using System.IO;

namespace SMUtilities
{
	/// <summary>
	/// Reads a Windows INI file: [Section] lines, then key=value lines; ';' and '#' begin comments.
	/// Section and key names are matched without regard to case.
	/// </summary>
	public class INIFile
	{
		private Dictionary<string, Dictionary<string, string>> _sections =
			new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

		public bool InitWithPath(string path)
		{
			if (!File.Exists(path))
				return false;
			try {
				Dictionary<string, string> section = null;
				foreach (string rawLine in File.ReadAllLines(path)) {
					string line = rawLine.Trim();
					if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
						continue;
					if (line.StartsWith("[") && line.EndsWith("]")) {
						string name = line.Substring(1, line.Length - 2).Trim();
						if (!_sections.TryGetValue(name, out section)) {
							section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
							_sections[name] = section;
						}
						continue;
					}
					int equals = line.IndexOf('=');
					if (section != null && equals > 0)
						section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
				}
			} catch (Exception e) {
				SMLogging.Log("Failed to read INI file {0}: {1}", path, e);
				return false;
			}
			return true;
		}

		public bool HasSection(string section)
		{
			return _sections.ContainsKey(section);
		}

		/// <summary>
		/// Null when the section or the key is missing.
		/// </summary>
		public string ValueForKeyInSection(string key, string section)
		{
			Dictionary<string, string> values;
			string value;
			if (_sections.TryGetValue(section, out values) && values.TryGetValue(key, out value))
				return value;
			return null;
		}
	}
}
