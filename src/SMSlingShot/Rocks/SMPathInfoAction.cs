/*
 * Answers a request for facts about local paths. RockWithPayload builds the action from a
 * deserialized dictionary. SerializedResult, called when the result is sent, looks up each path
 * and returns a property-list dictionary keyed by the path as given. Paths that are missing or
 * that throw are left out of the answer rather than failing it.
 */
using System;
using System.Collections.Generic;

using SMUtilities;

namespace SMSlingShot.Rocks
{
    public class SMPathInfoAction : Rock
    {
        public const string SMPathInfoActionPathsKey = "paths";
        public const string SMPathInfoActionSizeDirectoriesKey = "sizeDirectories";
        public const string SMWindowsPathCreationDateKey = "CreationDate";
        public const string SMWindowsPathAccessDateKey = "AccessDate";
        public const string SMWindowsPathModificationDateKey = "ModificationDate";
        public const string SMWindowsPathIsDirectoryKey = "IsDirectory";
        public const string SMWindowsPathFullPathKey = "FullPath";
        public const string SMWindowsPathSizeKey = "Size";

        string[] paths;
        bool sizeDirectories;

        /// <summary>
        /// Must equal the id that Rock.RockWithIncomingData compares against to dispatch to this
        /// class.
        /// </summary>
        public static short ClassRockID()
        {return 105;}
        public override int RockID()
        {return ClassRockID();}

        // The payload is a dictionary with the key 'paths' and an optional key 'sizeDirectories'.
        // Each item in the array payload is a string representing a file path for which to obtain information
        public static SMPathInfoAction RockWithPayload(object payload)
        {
            SMPathInfoAction rock;

            try {
                Dictionary<String, object> dataDict = (Dictionary<String, object>)payload;
                string[] paths = null;
                bool sizeDirectories = false;

                // A missing 'paths' key or any non-string element throws, and the catch turns that
                // into a null rock.
                paths = Array.ConvertAll( (object[])dataDict[SMPathInfoActionPathsKey], delegate(object value) {
                    return (String)value;
                });
                if (dataDict.ContainsKey(SMPathInfoActionSizeDirectoriesKey)) {
                    sizeDirectories = (bool)dataDict[SMPathInfoActionSizeDirectoriesKey];
                }

                rock = new SMPathInfoAction(paths, sizeDirectories);

            } catch (Exception e) {
                SMLogging.Log("Failed to deserialize PathInfo action: {0}", e);
                rock = null;
            }

            return rock;
        }

        public SMPathInfoAction(String[] newPaths, bool directorySizing)
        {
            paths = newPaths;
            sizeDirectories = directorySizing;
        }

        public override byte[] SerializedResult()
        {
            var result = new Dictionary<String, object>();

            foreach (String path in paths) {
                try {
                    // Variables such as %TEMP% are expanded before the lookup.
                    var expandedPath = Environment.ExpandEnvironmentVariables(path);
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(expandedPath);
                    // A directory is detected from the attribute bit and its existence is then
                    // checked with DirectoryInfo, since FileInfo.Exists is false for directories.
                    bool isDirectory = (fileInfo.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory;
                    if (isDirectory) {
                        var dirInfo = new System.IO.DirectoryInfo(expandedPath);
                        if (!dirInfo.Exists) {
                            continue; // bad path, trying to process next path in array
                        }
                    }
                    else {
                        if (!fileInfo.Exists) {
                            continue; // bad path, trying to process next path in array
                        }
                    }

                    long size = 0;
                    // Files are always sized. Directories are sized only when sizeDirectories was
                    // requested, and are otherwise reported as 0.
                    if (!isDirectory || (isDirectory && sizeDirectories)) {
                        size = FileSizer.SizeForPath(expandedPath);
                    }

                    var results = new Dictionary<string,object>();
                    results.Add(SMWindowsPathCreationDateKey, fileInfo.CreationTime);
                    results.Add(SMWindowsPathAccessDateKey, fileInfo.LastAccessTime);
                    results.Add(SMWindowsPathModificationDateKey, fileInfo.LastWriteTime);
                    results.Add(SMWindowsPathIsDirectoryKey, isDirectory);
                    results.Add(SMWindowsPathFullPathKey, fileInfo.FullName);
                    results.Add(SMWindowsPathSizeKey, size);
                    // Keyed by the unexpanded path so the caller can match its own input, while
                    // FullPath carries the expanded form. A duplicate path makes Add throw, so the
                    // later copy is logged and dropped.
                    result.Add(path, results);
                }
                catch (Exception e) {
                    // The path is omitted from the result and the loop continues with the next
                    // one.
                    SMLogging.Log("Unable to retrieve file info for {0}: {1}", path, e);
                }
            }

            return PListSerialization.SerializeToBytes(result, false);
        }

        public override bool ReturnsData()
        {return true;}
    }
}
