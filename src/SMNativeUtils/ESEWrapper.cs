using System;
using System.Collections.Generic;
using System.Text;
using SMNativeLib;

namespace SMNativeUtils
{
	/// <summary>
	/// One column's value of the current row.
	/// </summary>
	public class ESEValue
	{
		public int ColumnID;
		public string String;
	}

	/// <summary>
	/// Reads an ESE database a table and a row at a time, decoding the columns asked for by their
	/// encoding: "wide" (UTF-16) or "char" (8-bit); trailing NULs are dropped.
	/// </summary>
	public class ESEWrapper
	{
		private string _path;
		private int _bufferSize;
		private EseDatabase _database;
		private List<Dictionary<int, byte[]>> _rows;
		private int _current;

		public ESEWrapper(string path)
		{
			_path = path;
		}

		/// <summary>
		/// Opens the database; a column is read up to bufferSize bytes.
		/// </summary>
		public bool Initialize(int bufferSize)
		{
			_bufferSize = bufferSize;
			_database = EseDatabase.Open(_path);
			return _database != null;
		}

		public bool OpenTable(string name)
		{
			_rows = _database.Rows(name);
			_current = 0;
			return _rows != null;
		}

		/// <summary>
		/// The current row's values of the columns given (id to {name, encoding}); false when there
		/// is no current row.
		/// </summary>
		public bool ValuesAtCurrent(ref LinkedList<ESEValue> values, Dictionary<int, object[]> columnInfo)
		{
			if (_rows == null || _current >= _rows.Count)
				return false;
			values = new LinkedList<ESEValue>();
			foreach (KeyValuePair<int, object[]> column in columnInfo) {
				byte[] bytes;
				if (!_rows[_current].TryGetValue(column.Key, out bytes))
					continue;
				int length = Math.Min(bytes.Length, _bufferSize);
				string text = "wide".Equals(column.Value[1]) ? Encoding.Unicode.GetString(bytes, 0, length & ~1)
					: Encoding.GetEncoding(28591).GetString(bytes, 0, length);
				values.AddLast(new ESEValue { ColumnID = column.Key, String = text.TrimEnd('\0') });
			}
			return true;
		}

		/// <summary>
		/// Moves to the next row; false after the last.
		/// </summary>
		public bool AdvanceColumn()
		{
			return _rows != null && ++_current < _rows.Count;
		}

		public void CloseTable()
		{
			_rows = null;
		}

		public void Uninitialize()
		{
			_database = null;
		}
	}
}
