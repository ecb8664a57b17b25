// Stand-in for an ESE (Extensible Storage Engine) database, which only Windows opens (the message
// store of Windows Live Mail, Edge's favorites): the database file is a property list, a dictionary
// of table name to an array of rows, each a dictionary of column id to the column's raw bytes.
using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;

namespace SMNativeLib
{
	public class EseDatabase
	{
		private NSDictionary _tables;

		/// <summary>
		/// Null when the file is missing or not a database.
		/// </summary>
		public static EseDatabase Open(string path)
		{
			try {
				return File.Exists(path) ? new EseDatabase { _tables = (NSDictionary)PropertyListParser.Parse(path) } : null;
			} catch (System.Exception) {
				return null;
			}
		}

		/// <summary>
		/// The table's rows, each column id to its bytes; null when there is no such table.
		/// </summary>
		public List<Dictionary<int, byte[]>> Rows(string table)
		{
			NSObject rows;
			if (!_tables.TryGetValue(table, out rows))
				return null;
			var result = new List<Dictionary<int, byte[]>>();
			foreach (NSObject row in (NSArray)rows) {
				var columns = new Dictionary<int, byte[]>();
				foreach (KeyValuePair<string, NSObject> column in (NSDictionary)row)
					columns[int.Parse(column.Key)] = ((NSData)column.Value).Bytes;
				result.Add(columns);
			}
			return result;
		}
	}
}
