using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using SMUtilities;

namespace SMSQLite3
{
	/// <summary>
	/// A SQLite database opened read-only through the system's sqlite3 library. Query gives each
	/// row as column name to value: integers as int (long when they don't fit), reals as double,
	/// text as string, blobs as byte[], NULL as null.
	/// </summary>
	public class SQLiteDb
	{
		private const int SQLITE_OK = 0, SQLITE_ROW = 100, SQLITE_DONE = 101;
		private const int SQLITE_INTEGER = 1, SQLITE_FLOAT = 2, SQLITE_TEXT = 3, SQLITE_BLOB = 4;
		private const int SQLITE_OPEN_READONLY = 1;

		[DllImport("sqlite3")] private static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
		[DllImport("sqlite3")] private static extern int sqlite3_close(IntPtr db);
		[DllImport("sqlite3")] private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int nByte, out IntPtr stmt, IntPtr tail);
		[DllImport("sqlite3")] private static extern int sqlite3_step(IntPtr stmt);
		[DllImport("sqlite3")] private static extern int sqlite3_finalize(IntPtr stmt);
		[DllImport("sqlite3")] private static extern int sqlite3_column_count(IntPtr stmt);
		[DllImport("sqlite3")] private static extern IntPtr sqlite3_column_name(IntPtr stmt, int col);
		[DllImport("sqlite3")] private static extern int sqlite3_column_type(IntPtr stmt, int col);
		[DllImport("sqlite3")] private static extern long sqlite3_column_int64(IntPtr stmt, int col);
		[DllImport("sqlite3")] private static extern double sqlite3_column_double(IntPtr stmt, int col);
		[DllImport("sqlite3")] private static extern IntPtr sqlite3_column_blob(IntPtr stmt, int col);
		[DllImport("sqlite3")] private static extern int sqlite3_column_bytes(IntPtr stmt, int col);
		[DllImport("sqlite3")] private static extern IntPtr sqlite3_errmsg(IntPtr db);

		private IntPtr _db = IntPtr.Zero;

		~SQLiteDb()
		{
			if (_db != IntPtr.Zero)
				sqlite3_close(_db);
		}

		/// <summary>
		/// False when the file is missing or no database.
		/// </summary>
		public bool InitWithFile(string path)
		{
			if (!System.IO.File.Exists(path))
				return false;
			// The library takes the platform's own separators.
			string nativePath = path.Replace('\\', System.IO.Path.DirectorySeparatorChar);
			if (sqlite3_open_v2(Encoding.UTF8.GetBytes(nativePath + "\0"), out _db, SQLITE_OPEN_READONLY, IntPtr.Zero) != SQLITE_OK) {
				SMLogging.Log("Can't open SQLite database {0}", path);
				_db = IntPtr.Zero;
				return false;
			}
			return true;
		}

		/// <summary>
		/// The rows of the statement; null when it fails.
		/// </summary>
		public List<Dictionary<string, object>> Query(string sql)
		{
			IntPtr stmt;
			byte[] sqlBytes = Encoding.UTF8.GetBytes(sql);
			if (sqlite3_prepare_v2(_db, sqlBytes, sqlBytes.Length, out stmt, IntPtr.Zero) != SQLITE_OK) {
				SMLogging.Log("SQLite: {0}: {1}", Utf8(sqlite3_errmsg(_db), -1), sql);
				return null;
			}
			try {
				var rows = new List<Dictionary<string, object>>();
				int result;
				while ((result = sqlite3_step(stmt)) == SQLITE_ROW) {
					var row = new Dictionary<string, object>();
					for (int i = 0; i < sqlite3_column_count(stmt); i++)
						row[Utf8(sqlite3_column_name(stmt, i), -1)] = Column(stmt, i);
					rows.Add(row);
				}
				return result == SQLITE_DONE ? rows : null;
			} finally {
				sqlite3_finalize(stmt);
			}
		}

		private static object Column(IntPtr stmt, int i)
		{
			switch (sqlite3_column_type(stmt, i)) {
			case SQLITE_INTEGER:
				long value = sqlite3_column_int64(stmt, i);
				return (value >= int.MinValue && value <= int.MaxValue) ? (object)(int)value : value;
			case SQLITE_FLOAT:
				return sqlite3_column_double(stmt, i);
			case SQLITE_TEXT:
				IntPtr text = sqlite3_column_blob(stmt, i);
				return Utf8(text, sqlite3_column_bytes(stmt, i));
			case SQLITE_BLOB:
				byte[] blob = new byte[sqlite3_column_bytes(stmt, i)];
				if (blob.Length > 0) Marshal.Copy(sqlite3_column_blob(stmt, i), blob, 0, blob.Length);
				return blob;
			default:
				return null;
			}
		}

		// UTF-8 text at pointer, of length bytes (or up to its NUL when length is -1).
		private static string Utf8(IntPtr pointer, int length)
		{
			if (pointer == IntPtr.Zero) return null;
			if (length < 0)
				for (length = 0; Marshal.ReadByte(pointer, length) != 0; length++) { }
			byte[] bytes = new byte[length];
			Marshal.Copy(pointer, bytes, 0, length);
			return Encoding.UTF8.GetString(bytes);
		}
	}
}
