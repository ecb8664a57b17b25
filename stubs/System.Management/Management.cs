// Stand-in for Windows' WMI (System.Management): answers queries on Win32_LogicalDisk, Win32_Group,
// Win32_GroupUser and Win32_UserAccount from a repository file named by the environment variable
// WMI_REPOSITORY: an XML property list, a dictionary of class name to an array of instances (each a
// dictionary of property to value). Object paths in values are compared without their
// \\host\namespace: prefix and with either kind of quote.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Claunia.PropertyList;

namespace System.Management
{
	public class SelectQuery
	{
		public string ClassName;
		public string Condition;

		public SelectQuery(string className) : this(className, null) { }

		public SelectQuery(string className, string condition)
		{
			ClassName = className;
			Condition = condition;
		}
	}

	public class ManagementPath
	{
		public string ClassName;
		public Dictionary<string, string> Keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// [\\host\namespace:]Class.Key="value",Key2='value'
		/// </summary>
		public ManagementPath(string path)
		{
			string relative = Repository.RelativePath(path);
			int dot = relative.IndexOf('.');
			ClassName = dot < 0 ? relative : relative.Substring(0, dot);
			if (dot >= 0)
				foreach (Match m in Regex.Matches(relative.Substring(dot + 1), "(\\w+)=[\"']([^\"']*)[\"']"))
					Keys[m.Groups[1].Value] = m.Groups[2].Value;
		}
	}

	public class ManagementBaseObject
	{
		internal Dictionary<string, object> Properties;

		public object this[string propertyName]
		{
			get
			{
				object value;
				if (!Properties.TryGetValue(propertyName, out value))
					throw new ManagementException("Not found");
				return value;
			}
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(Dictionary<string, object> properties) { Properties = properties; }

		/// <summary>
		/// The instance the path names; throws ManagementException when there is none.
		/// </summary>
		public ManagementObject(ManagementPath path)
		{
			foreach (Dictionary<string, object> instance in Repository.Instances(path.ClassName)) {
				bool matches = true;
				foreach (KeyValuePair<string, string> key in path.Keys)
					matches &= instance.ContainsKey(key.Key) && string.Equals(Convert.ToString(instance[key.Key]), key.Value, StringComparison.OrdinalIgnoreCase);
				if (matches) {
					Properties = instance;
					return;
				}
			}
			throw new ManagementException("Not found");
		}
	}

	public class ManagementException : SystemException
	{
		public ManagementException(string message) : base(message) { }
	}

	public class ManagementObjectCollection : IEnumerable
	{
		internal List<ManagementObject> Objects = new List<ManagementObject>();
		public IEnumerator GetEnumerator() { return Objects.GetEnumerator(); }
	}

	public class ManagementObjectSearcher
	{
		private SelectQuery _query;

		public ManagementObjectSearcher(SelectQuery query) { _query = query; }

		/// <summary>
		/// The instances of the query's class meeting its condition: Property=value terms joined
		/// by AND, values in either kind of quote.
		/// </summary>
		public ManagementObjectCollection Get()
		{
			var terms = new List<KeyValuePair<string, string>>();
			if (!string.IsNullOrEmpty(_query.Condition))
				foreach (string term in Regex.Split(_query.Condition, "\\s+AND\\s+", RegexOptions.IgnoreCase)) {
					Match m = Regex.Match(term.Trim(), "^(\\w+)\\s*=\\s*([\"'])(.*)\\2$");
					if (!m.Success) throw new ManagementException("Invalid query");
					terms.Add(new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[3].Value));
				}
			var result = new ManagementObjectCollection();
			foreach (Dictionary<string, object> instance in Repository.Instances(_query.ClassName)) {
				bool matches = true;
				foreach (KeyValuePair<string, string> term in terms)
					matches &= instance.ContainsKey(term.Key) && Repository.SameValue(Convert.ToString(instance[term.Key]), term.Value);
				if (matches)
					result.Objects.Add(new ManagementObject(instance));
			}
			return result;
		}
	}

	internal static class Repository
	{
		// WMI's types for the numeric properties the classes carry; others are strings.
		static readonly Dictionary<string, Type> sTypes = new Dictionary<string, Type> {
			{ "DriveType", typeof(UInt32) }, { "Size", typeof(UInt64) }, { "FreeSpace", typeof(UInt64) } };

		public static List<Dictionary<string, object>> Instances(string className)
		{
			var result = new List<Dictionary<string, object>>();
			string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
			if (file == null || !IO.File.Exists(file))
				return result;
			NSDictionary root = (NSDictionary)PropertyListParser.Parse(file);
			NSObject instances;
			if (!root.TryGetValue(className, out instances))
				return result;
			foreach (NSObject instance in (NSArray)instances) {
				var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				foreach (KeyValuePair<string, NSObject> p in (NSDictionary)instance) {
					object value = p.Value.ToObject();
					Type type;
					properties[p.Key] = sTypes.TryGetValue(p.Key, out type) ? Convert.ChangeType(value, type) : value;
				}
				result.Add(properties);
			}
			return result;
		}

		public static string RelativePath(string path)
		{
			int colon = path.IndexOf(':');
			return (path.StartsWith("\\\\") && colon > 0) ? path.Substring(colon + 1) : path;
		}

		// Object paths compare without their host and namespace, with either kind of quote.
		public static bool SameValue(string a, string b)
		{
			return string.Equals(RelativePath(a).Replace('\'', '"'), RelativePath(b).Replace('\'', '"'), StringComparison.OrdinalIgnoreCase);
		}
	}
}
