/*
 * Serves a byte array as an archive file: the constructor fills the attributes that the SMFile
 * getters read, and wraps the bytes in a MemoryStream that the stream methods drive.
 */
using System;
using System.IO;

using SMUtilities;
using SMArchives;

namespace SMProfiles
{
    class SMMemoryFile : SMFile
    {
        MemoryStream memStream;

        public SMMemoryFile(byte[] memoryData, string archiveURLString)
        {
            memStream = new MemoryStream(memoryData);
            fileAttr.Add(ArchiveURLKey, archiveURLString);
            fileAttr.Add(IsDirectoryKey, false);
            fileAttr.Add(ModTimeKey, Others.UnixEpochDateForDateTime(System.DateTime.Now));
            fileAttr.Add(NameKey, Strings.LastComponentWithDelimiter(archiveURLString, "/"));
            // Boxed as Int64 because GetFileSize unboxes with a long cast, which would throw on a
            // boxed int.
            fileAttr.Add(LengthKey, (Int64)memoryData.Length);
        }

        /// <summary>
        /// The stream is ready from construction, and this does not rewind it, so a second read
        /// pass needs SeekStream first.
        /// </summary>
        public override bool OpenStream()
        {
            return true;
        }

        public override int ReadStream(ref byte[] inArray, int inArrayOffset, int count)
        {
            return memStream.Read(inArray, inArrayOffset, count);
        }

        public override bool SeekStream(long offset, SeekStart startLoc)
        {
            memStream.Seek(offset, (SeekOrigin)startLoc);
            return true;
        }

        public override void CloseStream()
        {
        }
    }
}
