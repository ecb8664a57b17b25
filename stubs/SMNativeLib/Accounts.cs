// Stand-in for the Windows account lookup (LookupAccountSid on a built-in group's well-known SID):
// finds the group's local name in the WMI repository (stubs/System.Management) by its SID.
using System.Collections.Generic;
using System.Management;

namespace SMNativeLib
{
	public static class Accounts
	{
		static readonly Dictionary<string, string> sWellKnownSIDs = new Dictionary<string, string> {
			{ "Administrators", "S-1-5-32-544" }, { "Users", "S-1-5-32-545" } };

		/// <summary>
		/// The local name of a built-in group given by its English name; that name when the group
		/// isn't found.
		/// </summary>
		public static string LocalizedNameForGroup(string name)
		{
			string sid;
			if (!sWellKnownSIDs.TryGetValue(name, out sid))
				return name;
			foreach (ManagementObject group in new ManagementObjectSearcher(new SelectQuery("Win32_Group", "SID='" + sid + "'")).Get())
				return (string)group["Name"];
			return name;
		}
	}
}
