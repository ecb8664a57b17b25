/*
 * Packs the current log file into a single-file archive, writes it to the given stream, and
 * deletes the log once the write succeeds.
 */
using System;
using System.IO;
using System.Collections.Generic;

using AutoLoader;
using SMArchives;
using SMUtilities;
using SMProfiles;

namespace SMSlingShot.Rocks
{
	/// <summary>
	/// Network-transmit the device's most recent log file.
	/// </summary>
	public class LogRock : Rock
	{
		/// <summary>
		/// The payload is ignored; every request gets a fresh instance.
		/// </summary>
		public static Rock RockWithPayload (object payload)
		{
			return new LogRock ();
		}

		public static int ClassRockID ()
		{
			return 104;
		}

		public override int RockID ()
		{
			return LogRock.ClassRockID ();
		}

		public override long SendResultOnStream (object stream)
		{
			string pathToLog = SMLogging._BorrowLogAndPath ();
			string fileName = pathToLog.LastComponentWithDelimiter ("\\");
			// Keeps everything before the last backslash, so "C:\logs\x.log" gives "C:\logs". A
			// path with no backslash makes Substring throw.
			string containerDirPath = pathToLog.Substring(0, pathToLog.LastIndexOf('\\'));
			ArchiveWriter w = new ArchiveWriter(stream, "root", containerDirPath, "lite", null, true);
			SMFileSystemFile logFile = null;
			try
			{
				// The file is stored in the archive as "pc.log". A missing file returns 0 instead
				// of throwing.
				logFile = new SMFileSystemFile (pathToLog, "pc.log");
			}
			catch (FileNotFoundException)
			{
				// Guard already done but don't crash the process if not found
				return 0;
			}

			long didWrite = w.Write (new List<SMFile> (new SMFile[] { logFile }));
			if (didWrite == -1)
				SMLogging.Log ("Failed writing log result");
			else
			{
				// Runs only after a successful write (-1 means failure), so a failed send leaves
				// the log in place.
				File.Delete (pathToLog);
				SMLogging.Log ("Rolled over log, dumped by client");
			}
			return didWrite;
		}
	}
}
