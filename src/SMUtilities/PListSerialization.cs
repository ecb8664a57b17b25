using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;

namespace SMUtilities
{
	/// <summary>
	/// Writes objects as property lists through plist-cil: dictionaries (keys as strings), lists
	/// and arrays, strings, numbers, booleans, dates and byte arrays. A property list holds no
	/// null: dictionary entries and array items that are null are left out.
	/// </summary>
	public static class PListSerialization
	{
		/// <summary>
		/// xml selects the XML format; otherwise the binary format is written. Null on failure.
		/// </summary>
		public static byte[] SerializeToBytes(object obj, bool xml)
		{
			try {
				NSObject root = ToNSObject(obj);
				if (xml)
					return System.Text.Encoding.UTF8.GetBytes(root.ToXmlPropertyList());
				return BinaryPropertyListWriter.WriteToArray(root);
			} catch (Exception e) {
				SMLogging.Log("Failed to serialize property list: {0}", e);
				return null;
			}
		}

		private static NSObject ToNSObject(object obj)
		{
			if (obj == null)
				throw new ArgumentNullException("obj", "a property list holds no null values");
			if (obj is NSObject) return (NSObject)obj;
			if (obj is string) return new NSString((string)obj);
			if (obj is bool) return new NSNumber((bool)obj);
			if (obj is byte[]) return new NSData((byte[])obj);
			if (obj is DateTime) return new NSDate((DateTime)obj);
			if (obj is float || obj is double || obj is decimal) return new NSNumber(Convert.ToDouble(obj));
			if (obj is ulong) return new NSNumber(unchecked((long)(ulong)obj));
			if (obj is Enum || obj is IConvertible && Type.GetTypeCode(obj.GetType()) >= TypeCode.SByte && Type.GetTypeCode(obj.GetType()) <= TypeCode.Int64)
				return new NSNumber(Convert.ToInt64(obj));
			if (obj is IDictionary) {
				NSDictionary dict = new NSDictionary();
				foreach (DictionaryEntry entry in (IDictionary)obj)
					if (entry.Value != null)
						dict.Add(entry.Key.ToString(), ToNSObject(entry.Value));
				return dict;
			}
			if (obj is IEnumerable) {
				List<NSObject> items = new List<NSObject>();
				foreach (object item in (IEnumerable)obj)
					if (item != null)
						items.Add(ToNSObject(item));
				return new NSArray(items.ToArray());
			}
			throw new ArgumentException("Cannot write " + obj.GetType() + " to a property list");
		}
	}

	/// <summary>
	/// Reads binary or XML property lists: dictionaries come back as Dictionary&lt;string, object&gt;,
	/// arrays as object[], integers as long, reals as double.
	/// </summary>
	public static class PListDeserialization
	{
		/// <summary>
		/// Null when the data is no property list.
		/// </summary>
		public static object Deserialize(byte[] data)
		{
			try {
				return FromNSObject(PropertyListParser.Parse(data));
			} catch (Exception e) {
				SMLogging.Log("Failed to read property list: {0}", e.Message);
				return null;
			}
		}

		public static object DeserializeXML(string xml)
		{
			return Deserialize(System.Text.Encoding.UTF8.GetBytes(xml));
		}

		private static object FromNSObject(NSObject obj)
		{
			if (obj is NSDictionary) {
				Dictionary<string, object> dict = new Dictionary<string, object>();
				foreach (KeyValuePair<string, NSObject> entry in (NSDictionary)obj)
					dict[entry.Key] = FromNSObject(entry.Value);
				return dict;
			}
			if (obj is NSArray) {
				NSArray array = (NSArray)obj;
				object[] items = new object[array.Count];
				for (int i = 0; i < items.Length; i++)
					items[i] = FromNSObject(array[i]);
				return items;
			}
			if (obj is NSSet) {
				NSObject[] members = ((NSSet)obj).AllObjects();
				return Array.ConvertAll(members, FromNSObject);
			}
			if (obj is NSNumber) {
				NSNumber number = (NSNumber)obj;
				if (number.isBoolean()) return number.ToBool();
				if (number.isInteger()) return number.ToLong();
				return number.ToDouble();
			}
			if (obj is NSString) return ((NSString)obj).Content;
			if (obj is NSDate) return ((NSDate)obj).Date;
			if (obj is NSData) return ((NSData)obj).Bytes;
			if (obj is UID) return ((UID)obj).Bytes;
			return obj == null ? null : obj.ToObject();
		}
	}
}
