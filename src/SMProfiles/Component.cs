/*
 * Models one group of files to migrate: a media-type library folder, a folder grouping or a whole
 * other drive. It collects SMFile entries in insertion order and keeps a running byte total.
 * Callers construct a component, add files through AddFile or AddSMFile (each raising _filesSize),
 * optionally attach subcomponents, and read it out through DictionaryRepresentation, which
 * recurses into subcomponents. CanAddFile filters paths by extension against a lazily loaded,
 * process-wide media-types table, either as a whitelist for this component's type or against a
 * shared blacklist. For the "Music" type, AddSparseFiles parses a media library XML, adds tracks
 * stored outside the base path, and appends a generated plist that maps persistent IDs to archive
 * paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Diagnostics;
using AutoLoader;
using SMNativeLib;
using SMUtilities;
using SMArchives;

namespace SMProfiles
{
    public class Component
    {
        /// <summary>
        /// Type key; selects the localized name in Name(), the whitelist table in CanAddFile and
        /// the whole-drive case in IsWholeDisk.
        /// </summary>
        private string _type;
        /// <summary>
        /// Taken from the static sComponentID counter at construction and emitted as "id" in
        /// DictionaryRepresentation.
        /// </summary>
        protected int _componentID;
        private string _displayName;
        private string _basePath;
        private string _driveLetter; /* first component for enumrated drives (OtherDisk) */
        private string _driveName; /* first component for enumrated drives (OtherDisk) */
        /// <summary>
        /// Both add methods use AddLast, so OrderedFiles yields files in the order they were added.
        /// </summary>
        protected LinkedList<SMFile> _orderedFiles;
        /// <summary>
        /// Sum of added file sizes in bytes; for a whole drive it starts at the size passed to the
        /// constructor instead of zero.
        /// </summary>
        protected ulong _filesSize;
        private bool _isContainer;
        /// <summary>
        /// Created on the first AddSubcomponent, so Subcomponents() returns null until then.
        /// </summary>
        protected List<Component> _subcomponents;
        /// <summary>
        /// Names of clients whose sparse files were on drives outside the valid list; null until
        /// the first such file, and each name is stored once.
        /// </summary>
        private List<string> _abandonedSparseFileClients;
        
        /* Compatibility */
        protected bool _isWhiteList = false;

        /// <summary>
        /// Parsed media-types table shared by all instances, filled on first use by
        /// MediaTypesDictionary.
        /// </summary>
        private static Dictionary<string, object> sMediaTypesDictionary;
        
        /// <summary>
        /// Scans every running process and adds the localized warning once per process whose
        /// lower-cased name matches exactly, so two matching processes give two entries; an empty
        /// list means no conflict was found.
        /// </summary>
        public static List<string> CriticalConflicts() {
            
            List<string> conflicts = new List<string>();
            
            // are they running itunes?
            Process[] processes = Process.GetProcesses();
            foreach(Process p in processes) {
                string name = p.ProcessName.ToLower();
                if (name.Equals("itunes")) conflicts.Add(Resources.Localizable.ITUNES);
            }

            return conflicts;
        }        
        
        /// <summary>
        /// Base for subclasses: type defaults to "Component", no display name, whitelist off.
        /// </summary>
        protected Component(string basePath)
        {       
            _basePath = basePath;
            _orderedFiles = new LinkedList<SMFile>();
            _filesSize = 0;
            _type = "Component";
            _componentID = sComponentID++;
        }
        
        
        /// <summary>
        /// For "FolderGrouping" the display name is the last path segment, e.g. C:\Data\Projects
        /// gives "Projects"; other types leave it null and Name() resolves them from the type.
        /// </summary>
        public Component(string mediaType, string basePath, bool isWhiteList)
        {       
            _basePath = basePath;
            _orderedFiles = new LinkedList<SMFile>();
            _filesSize = 0;
            _isWhiteList = isWhiteList;
            _type = mediaType;
            _componentID = sComponentID++;
            
            if (mediaType.Equals("FolderGrouping")) _displayName = Path.GetFileName(basePath);
        }
        
        /// <summary>
        /// Whole-drive component: "D:" with a null or empty name gives display name "&lt;NO_NAME
        /// text&gt; (D:)" and base path "D:\"; the size is taken as given, not summed from files.
        /// </summary>
        public Component(string driveLetter, string driveName, ulong size)
        {           
            _driveLetter = driveLetter;
            if (driveName == null || driveName.Length == 0) driveName = Resources.Localizable.NO_NAME;
            _driveName = driveName;
            _displayName = string.Format("{0} ({1})", driveName, driveLetter);
            _basePath = driveLetter + @"\";
            _filesSize = size;
            _type = "OtherDisk";
            _componentID = sComponentID++;
        }
        
        
        public void SetIsContainer(bool container)
        {
            _isContainer = container;
        }
        
        
        public List<Component> Subcomponents() { return _subcomponents; }
        public void AddSubcomponent(Component component)
        {
            if (_subcomponents == null) _subcomponents = new List<Component>();
            _subcomponents.Add(component);
        }
        
        
        public int ID
        {
            get { return _componentID; }
        }
        
        public string BasePath
        {
            get { return _basePath; }
        }
        
        public bool IsWholeDisk
        {
            get { return _type == "OtherDisk"; }
        }
                
        public IEnumerable<SMFile> OrderedFiles
        {
            get { return _orderedFiles; }
        }
        
        /// <summary>
        /// The base class has nothing to scan and returns the current byte total; cancel lets
        /// subclasses stop a long scan.
        /// </summary>
        public virtual ulong Populate(ref bool cancel)
        {            
            return _filesSize;
        }
        
        public virtual bool CanAddFile(string path)
        {
            // Lower-cased so the lookup against the table keys ignores case.
            string pathExtension = Strings.LastComponentWithDelimiter(path, ".").ToLower();

            Dictionary<string, object> types = MediaTypesDictionary();
            
            bool fileAllowed = false;
            
            // Whitelist mode accepts only extensions listed under this component's type, and the
            // indexer throws KeyNotFoundException if the type has no entry; otherwise any
            // extension not in BlacklistedTypes is accepted.
            if (_isWhiteList) {
                // Check: Extension exists
                Dictionary<string, object> smallType = (Dictionary<string, object>)types[_type];
                fileAllowed = smallType.ContainsKey(pathExtension);
            } else {   
                // BlacklistedTypes
                Dictionary<string, object> smallType = (Dictionary<string, object>)types["BlacklistedTypes"];
                fileAllowed = !smallType.ContainsKey(pathExtension);
            }
            
            
            return fileAllowed;
        }
        
        public void AddFile(string file)
        {                        
            try {
                // A null result adds nothing; any exception is logged and swallowed, so one
                // unreadable file does not abort the caller's loop.
                SMFile smFile = SMArchives.SMFileSystemFile.FileForOnDiskFile(file);
                if (smFile != null) {
                    _orderedFiles.AddLast(smFile);
                    _filesSize += (ulong)smFile.GetFileSize();
                }
            }
            catch {
                SMLogging.Log("Exception adding file '{0}'", file);
            }
            
        }
        
        /// <summary>
        /// Unlike AddFile there is no null check or exception handling; used for already built
        /// files such as the in-memory mapping plist.
        /// </summary>
        public void AddSMFile(SMFile file)
        {                        
            _orderedFiles.AddLast(file);
            _filesSize += (ulong)file.GetFileSize();
        }
        
        /// <summary>
        /// Known type keys map to localized names, a whole drive returns its drive letter, and any
        /// other type falls back to _displayName, which may be null.
        /// </summary>
        public virtual string Name()
        {
            if (_type.Equals("Documents")) return Resources.Localizable.DOCUMENTS;
            if (_type.Equals("Music")) return Resources.Localizable.MUSIC;
            if (_type.Equals("Pictures")) return Resources.Localizable.PICTURES;
            if (_type.Equals("Movies")) return Resources.Localizable.MOVIES;
            if (_type.Equals("Desktop")) return Resources.Localizable.DESKTOP;
            if (_type.Equals("Downloads")) return Resources.Localizable.DOWNLOADS;
            if (_type.Equals("MailAccount")) return Resources.Localizable.MAIL_ACCOUNT;
            if (_type.Equals("MailAccounts")) return Resources.Localizable.MAIL_ACCOUNTS;
            if (_type.Equals("Bookmarks")) return Resources.Localizable.BOOKMARKS;
            if (_type.Equals("CalendarSets")) return Resources.Localizable.CALENDAR_SETS;
            if (_type.Equals("CalendarSet")) return Resources.Localizable.CALENDAR_SET;
            if (_type.Equals("UserSettings")) return Resources.Localizable.SETTINGS;
            if (_type.Equals("UsersShared")) return Resources.Localizable.SHARED_FILES;
            if (_type.Equals("OtherFiles")) return Resources.Localizable.OTHER_FILES;
            if (_type.Equals("OtherDisk")) return _driveLetter;
            if (_type.Equals("ContainerComponent")) return "Container Component";
            
            return _displayName;
        }
        
        public virtual string Type()
        {
            return _type;
        }        

        /// <summary>
        /// Sparse files exist here only for "Music", and only with an owner short name, which is
        /// needed to build the archive URL of the mapping file.
        /// </summary>
        public virtual void AddSparseFiles(string ownerShortname, ref List<string> omitPaths, ref List<string> lowerValidDiskDrives, ref bool cancel)
        {
            if (ownerShortname != null) {
                if (_type.Equals("Music")) AddSparseITunesFiles(ownerShortname, ref lowerValidDiskDrives, ref cancel);
            }
        }
        
        /// <summary>
        /// Optional keys ("name", "subcomponents", "isContainer", "abandonedSparseFileClients") are
        /// written only when set; subcomponents are serialized recursively.
        /// </summary>
        public virtual System.Collections.Generic.Dictionary<string, object> DictionaryRepresentation()
        {            
            Dictionary<string, object> rep = new Dictionary<string, object> {
                { "id", _componentID },
                { "type", Type() },
                { "size", _filesSize }
            };
            
            if (_displayName != null) rep["name"] = _displayName;
            
            if (_subcomponents != null && _subcomponents.Count > 0) {
                List<object> subs = new List<object>();
                foreach(Component sub in _subcomponents) {
                    subs.Add(sub.DictionaryRepresentation());
                }
                rep["subcomponents"] = subs;
            }
            
            if (_isContainer) rep["isContainer"] = _isContainer;
            if (_abandonedSparseFileClients != null) rep["abandonedSparseFileClients"] = _abandonedSparseFileClients;
            
            return rep;
        }

        public override string ToString() {
            return string.Format(" {0} Library", Name());
        }

        private static Dictionary<string, object> MediaTypesDictionary()
        {
            // Parsed from the embedded MediaTypes resource on the first call and reused
            // afterwards.
            if (sMediaTypesDictionary == null) sMediaTypesDictionary = (Dictionary<string, object>)PListDeserialization.DeserializeXML(Users_and_Components.Media_Libraries.Resources.MediaTypes);
            return sMediaTypesDictionary;
        }
        
        /// <summary>
        /// Walks the Tracks dictionary of the library XML under BasePath. Each existing track on a
        /// valid drive is mapped from persistent ID to archive path unless it lies under the
        /// library subfolder, and is added to this component only if it lies outside BasePath.
        /// Per-track failures are logged and skipped. Cancelling returns without writing the
        /// mapping; otherwise, once the library file exists, the mapping plist is appended even if
        /// parsing failed, possibly empty.
        /// </summary>
        private void AddSparseITunesFiles(string ownerShortname, ref List<string> lowerValidDiskDrives, ref bool cancel)
        {
            string myiTunesLibPath = BasePath + @"\iTunes";
            string libraryPath = myiTunesLibPath + @"\iTunes Music Library.xml";
            int sparseFileCount = 0;
            
            Dictionary<string, string> pidToArchivePath = new Dictionary<string, string>();
            
            if (!File.Exists(libraryPath)) {
                SMLogging.Log("No iTunes library found at {0}", libraryPath);
            }
            else {   
                try {
                    
                    byte[] plistData = File.ReadAllBytes(libraryPath);
                    Dictionary<string, object> pl = (Dictionary<string, object>)PListDeserialization.Deserialize(plistData);
                    Dictionary<string, object> trackDictionary = (Dictionary<string, object>)(pl["Tracks"]);
                    
                    foreach(KeyValuePair<string, object> kvp in trackDictionary) {
                        
                        if (cancel) return;
                        
                        try {
                            Dictionary<string, object> t = (Dictionary<string, object>)kvp.Value;
                            
                            // Track
                            string location = (string)t["Location"];
                            string PID = (string)t["Persistent ID"];
                            
                            // When the host name appears after the first character of LocalPath,
                            // as in a UNC form, everything through the host and one more character
                            // is dropped: "\\srv\C:\a.mp3" gives idx 2 and Substring(6) =
                            // "C:\a.mp3".
                            Uri uri = new Uri(location);                        
                            string localPath = uri.LocalPath;
                            int idx = localPath.IndexOf(uri.Host);
                            if (idx > 0) localPath = localPath.Substring(idx + uri.Host.Length + 1);
                            
                            if (!File.Exists(localPath)) {
                                continue;
                            }
                            
                            // Only paths with text before a colon are used; e.g. "C:\a.mp3" gives
                            // "c", which must be in lowerValidDiskDrives, otherwise the client
                            // name is recorded and the track skipped.
                            int colonIndex = localPath.IndexOf(@":");
                            
                            if (colonIndex > 0) {
                                string lowerDriveLetter = localPath.Substring(0, colonIndex).ToLower();
                                if (!lowerValidDiskDrives.Contains(lowerDriveLetter)) {
                                    if (_abandonedSparseFileClients == null) _abandonedSparseFileClients = new List<string>();
                                    if (!_abandonedSparseFileClients.Contains("iTunes")) _abandonedSparseFileClients.Add("iTunes");
                                    continue;
                                }
                            
                                SMFile smiTunesFile = SMArchives.SMFileSystemFile.FileForOnDiskFile(localPath);
                                                                    
                                // A track under BasePath but outside the library subfolder is
                                // mapped but not added; a track outside BasePath is both mapped
                                // and added, and counted in sparseFileCount.
                                if (!localPath.StartsWith(myiTunesLibPath)) pidToArchivePath[PID] = smiTunesFile.GetArchivePath();
                                
                                if (!localPath.StartsWith(BasePath)) {
                                    AddSMFile(smiTunesFile);
                                    sparseFileCount++;
                                }
                            }
                            
                        }
                        catch (Exception ex) {
                            SMLogging.Log("Exception adding sparse iTunes file: {0}", ex);
                        }
                    }
                }
                catch (Exception ex) {
                    SMLogging.Log("Exception adding sparse iTunes files: {0}", ex);
                }
                
                SMLogging.Log("Mapped {0} iTunes-sparse, added {1} component-sparse files for component {2}", pidToArchivePath.Count, sparseFileCount, BasePath);                
                // The ID-to-path map is stored in memory under the owner's meta/file archive area,
                // named after the type, and added like any other file, so its size counts toward
                // _filesSize.
                byte[] serializedMapping = PListSerialization.SerializeToBytes(pidToArchivePath, false);
                string archiveURL = SMArchives.SMFile.EncodedArchiveURLString(ownerShortname, new string[] { "meta", "file" }, Type() + "/SparseiTunes.plist");
                SMMemoryFile mediaFile = new SMMemoryFile(serializedMapping, archiveURL);
                AddSMFile(mediaFile);
            }
        }
        
        /// <summary>
        /// Hook for subclasses; the base class holds nothing to release.
        /// </summary>
        public virtual void CleanUpComponent()
        {
            // do nothing
        }

        /// <summary>
        /// Each constructor post-increments this, so IDs start at 0 and rise in creation order
        /// within the process.
        /// </summary>
        private static int sComponentID = 0;
    }
}
