/*
 * Static lookup tables that pair Windows contact property names with the field name strings used
 * on the other side of the mapping. contactNameEntryMap holds the top-level name fields.
 * collectionMap groups every other table under the name of the Windows collection it applies to.
 * Because the same property name can appear in several tables with different keys, a lookup needs
 * both the collection and the property. All tables are public static arrays built once when the
 * class is first used.
 */
using System;

namespace SMProfiles
{
	/// <summary>
	/// One pairing of a Windows property name with the key it maps to.
	/// </summary>
	public class WindowsContactMapEntry
	{
		/// <summary>
		/// Corresponding XML Propertie
		/// </summary>
		public String xmlPropertyName;
		/// <summary>
		/// Rock Key (Corresponding ARF Field Name)
		/// </summary>
		public String rockKey;

		/// <summary>
		/// Stores both strings as given, with no checks; null is accepted.
		/// </summary>
		public WindowsContactMapEntry(String xmlPropertyName, String rockKey)
		{
			this.xmlPropertyName = xmlPropertyName;
			this.rockKey = rockKey;
		}
	}

	/// <summary>
	/// Ties a Windows collection name to the entry table used for items in that collection.
	/// </summary>
	public class WindowsCollectionMap
	{
		public String collectionName;
		public WindowsContactMapEntry[] map;

		/// <summary>
		/// Keeps a reference to the array, so collectionMap shares the same arrays as the static
		/// fields below.
		/// </summary>
		public WindowsCollectionMap(String collectionName, WindowsContactMapEntry[] map)
		{
			this.collectionName = collectionName;
			this.map = map;
		}
	}
	/// <summary>
	/// <list type="table">
	/// <listheader>
	/// <term>Windows</term>
	/// <term>Sync Manager</term>
	/// </listheader>
	/// <item>
	/// <term>Name Prefix</term>
	/// <description><see cref="Rock.Archive.Default_Contact.Name_Prefix"/></description>
	/// </item>
	/// </list>
	/// </summary>
	public class WindowsContactMap
	{
		/// <summary>
		/// A map of Windows properties and SMRocksLib properties, by
		/// category/collection
		/// </summary>
		public static WindowsContactMapEntry[] contactNameEntryMap = new[] {
			new WindowsContactMapEntry("Prefix", "Name Prefix"),
			new WindowsContactMapEntry("Title", "Job Title"),
			new WindowsContactMapEntry("GivenName", "First Name"),
			new WindowsContactMapEntry("FamilyName", "Last Name"),
			new WindowsContactMapEntry("MiddleName", "Middle Name"),
			new WindowsContactMapEntry("Generation", "Name Generation"),
			new WindowsContactMapEntry("Suffix", "Name Suffix"),
			new WindowsContactMapEntry("NickName", "Nickname"),
			new WindowsContactMapEntry("FormattedName", "Display Name")
		};

		/// <summary>
		/// Company and department live in the position collection, not with the name fields.
		/// </summary>
		public static WindowsContactMapEntry[] contactPositionEntryMap = new[] {
			new WindowsContactMapEntry("Company", "Company Name"),
			new WindowsContactMapEntry("Department", "Department Name")
		};

		/// <summary>
		/// FormattedName maps to "Related Person" here but to "Display Name" in
		/// contactNameEntryMap, so the collection decides which key applies.
		/// </summary>
		public static WindowsContactMapEntry[] contactPersonEntryMap = new[] {
			new WindowsContactMapEntry("FormattedName", "Related Person")
		};

		/// <summary>
		/// "Value" is also the property name in the IM and URL tables; its meaning depends on which
		/// collection is being read.
		/// </summary>
		public static WindowsContactMapEntry[] contactDateEntryMap = new[] {
			new WindowsContactMapEntry("Value", "Date")
		};

		public static WindowsContactMapEntry[] contactEmailEntryMap = new[] {
			new WindowsContactMapEntry("Address", "Email Addresses")
		};

		public static WindowsContactMapEntry[] contactPhoneEntryMap = new[] {
			new WindowsContactMapEntry("Number", "Phone Number"),
			new WindowsContactMapEntry("Alternate", "Alt Phone Number")
		};

		/// <summary>
		/// Region maps to "State" and Locality maps to "City".
		/// </summary>
		public static WindowsContactMapEntry[] contactAddressEntryMap =
			new[] {
				new WindowsContactMapEntry("Street", "Street"),
				new WindowsContactMapEntry("Region", "State"),
				new WindowsContactMapEntry("Locality", "City"),
				new WindowsContactMapEntry("PostalCode", "Zip Code"),
				new WindowsContactMapEntry("Country", "Country"),
				new WindowsContactMapEntry("POBox", "PO Box")
			};

		public static WindowsContactMapEntry[] contactIMEntryMap = new[] {
			new WindowsContactMapEntry("Value", "IM Username"),
			new WindowsContactMapEntry("Protocol", "IM Protocol")
		};

		public static WindowsContactMapEntry[] contactURLEntryMap = new[] {
			new WindowsContactMapEntry("Value", "URL")
		};

		/// <summary>
		/// contactNameEntryMap has no entry here, so the name fields are handled apart from the
		/// collections. The IM collection is named "IMAddress", without the "Collection" suffix the
		/// others use.
		/// </summary>
		public static WindowsCollectionMap[] collectionMap = new[] {
			new WindowsCollectionMap("PositionCollection", contactPositionEntryMap),
			new WindowsCollectionMap("PersonCollection", contactPersonEntryMap),
			new WindowsCollectionMap("DateCollection", contactDateEntryMap),
			new WindowsCollectionMap("EmailAddressCollection", contactEmailEntryMap),
			new WindowsCollectionMap("PhoneNumberCollection", contactPhoneEntryMap),
			new WindowsCollectionMap("PhysicalAddressCollection", contactAddressEntryMap),
			new WindowsCollectionMap("IMAddress", contactIMEntryMap),
			new WindowsCollectionMap("UrlCollection", contactURLEntryMap)
		};
	}
}
