/*
 * Builds one cached picture of this machine's local users and their data, then fills it in stages.
 * GetCurrentProfile takes a named lock and runs _ProfileSystem once. _ProfileSystem reads the
 * exclusion list, lists users of the Administrators and Users groups through WMI, and decides from
 * elevation and process ownership which users can be read. It then crawls each readable user's
 * folders into components and attaches mail, contact, bookmark, calendar and settings components.
 * When elevated, it also adds the shared folder, groupings on the system drive and other local
 * drives. Initialize then populates the backed components, with a static cancel flag and progress
 * events shared throughout.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SMUtilities;
using System.Management;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using System.DirectoryServices;
using SMOutlookSupport;
using SMProfiles.Users_and_Components.Calendars_etc;
using SMProfiles.Users_and_Components.Address_Book;
using SMProfiles.Users_and_Components.Mail;
using SMProfiles.Users_and_Components.Settings;
using SMNativeUtils;

namespace SMProfiles
{
    /// <summary>
    /// Every member is static, so a process holds one profile, one exclusion list, one cancel flag
    /// and one progress description.
    /// </summary>
    public class SystemProfiler
    {
        /// <summary>
        /// Subscribers receive the display text stored in sCurrentComponentDescription, or a
        /// component's Name(), just before that component is filled.
        /// </summary>
        public delegate void PopulatingComponentHandler(string localizedComponentName);
        /// <summary>
        /// Takes no arguments and is raised only from Initialize.
        /// </summary>
        public delegate void SystemProfileInitializedHandler();

        public static event PopulatingComponentHandler PopulatingComponentEvent;
        /// <summary>
        /// Raised once at the end of Initialize, and only when the shared cancel flag is still
        /// false at that point.
        /// </summary>
        public static event SystemProfileInitializedHandler SystemProfileInitializedEvent;

        #region Public Calls

        /// <summary>
        /// The order is required: _PopulateAllBackedComponents reads sSystemProfile.Users, so
        /// GetCurrentProfile must run first. Both steps receive the static cancel field by ref, so
        /// setting ProfilingIsCancelled from another thread is seen by crawls already running. If
        /// the profile was already cached, the first step returns at once and only the backed
        /// components are filled again.
        /// </summary>
        public static void Initialize()
        {
            // get the current system profile
            GetCurrentProfile(ref sProfilingIsCancelled);
            // populate everything's backed components
            _PopulateAllBackedComponents(ref sProfilingIsCancelled);
            // send a completion notification
            sCurrentComponentDescription = null;
            // A finished run raises the completion event. A cancelled run skips it and releases
            // MAPI instead, so later mail access has to open it again.
            if (!sProfilingIsCancelled)
            {
                if (SystemProfileInitializedEvent != null) SystemProfileInitializedEvent();
            }
            // if we have cancelled, release and invalidate MAPI
            if (sProfilingIsCancelled) OutlookMessageCache.CloseMAPI();
        }

        // we need a way for the delegate to know when initialisation has been cancelled
        // set from outside; keep looking at this in the background thread

        public static bool ProfilingIsCancelled
        {
            get
            {
                return sProfilingIsCancelled;
            }
            // Setting true stops work in progress: the crawlers and populate calls hold this field
            // by ref and test it between files and users.
            set
            {
                sProfilingIsCancelled = value;
            }
        }

        /// <summary>
        /// Uses a local flag that nothing can set, so a profile built through this overload cannot
        /// be cancelled. A cached profile is returned unchanged.
        /// </summary>
        public static SystemProfile GetCurrentProfile()
        {
            bool cancel = false;
            return GetCurrentProfile(ref cancel);
        }

        #endregion

        #region Default Components
        // construct the list of "known" user components
        public static List<Component> DefaultComponentsForUser(UserProfile user)
        {
            // The six known folders are probed in a fixed order. A folder becomes a component only
            // when the UserProfile helper returns a non-null path, so a user with none of them
            // gets an empty list. The components are created empty and filled later by the crawl
            // in _ProfileSystem.
            List<Component> result = new List<Component>();

            String sid = user.SID;
            String homeDirectory = user.HomeDirectory;

            // create "known" user components if the paths exist

            String path = null;

            path = UserProfile.MusicFolderWithHomeDirectory(sid, homeDirectory);
            if (path != null) result.Add(new Component("Music", path, false));

            path = UserProfile.PictureFolderWithHomeDirectory(sid, homeDirectory);
            if (path != null) result.Add(new Component("Pictures", path, false));

            path = UserProfile.MovieFolderWithHomeDirectory(sid, homeDirectory);
            if (path != null) result.Add(new Component("Movies", path, false));

            path = UserProfile.DesktopFolderWithHomeDirectory(sid, homeDirectory);
            if (path != null) result.Add(new Component("Desktop", path, false));

            path = UserProfile.DownloadsFolderWithHomeDirectory(sid, homeDirectory);
            if (path != null) result.Add(new Component("Downloads", path, false));

            path = UserProfile.DocumentsFolderWithHomeDirectory(sid, homeDirectory);
            if (path != null) result.Add(new Component("Documents", path, false));

            return result;
        }
        #endregion

        #region User Component Enumeration
        // construct the list of "other" user components
        private static List<Component> CustomFolderComponentsForUser(UserProfile user, out Component outOtherFilesComponent)
        {
            List<Component> result = new List<Component>();
            // This component is not crawled. It collects only the loose files found directly in
            // the home directory, which CustomGroupingsAtPath adds to it as its default component.
            Component otherFilesComponent = new Component("OtherFiles", user.HomeDirectory, false);

            // enumerate the user's home directory

            foreach (Component component in CustomGroupingsAtPath(user.HomeDirectory, true, otherFilesComponent))
            {
                result.Add(component);
            }

            // on Windows XP, also enumerate the groupings inside the documents folder

            if (System.Environment.OSVersion.Version.Major == 5)
            {
                // When the OS major version is 5, folders inside Documents also become groupings.
                // The default component is null here, so loose files in Documents are not routed
                // to OtherFiles.
                String path = UserProfile.DocumentsFolderWithHomeDirectory(user.SID, user.HomeDirectory);

                foreach (Component component in CustomGroupingsAtPath(path, true, null))
                {
                    result.Add(component);
                }
            }

            // Assigned only after both enumerations, so the caller receives a component already
            // holding its top-level files.
            outOtherFilesComponent = otherFilesComponent;
            return result;
        }

        // enumerate custom groups
        // i.e., directories, which are not system directories, found directly at the base path of a user or of the startup drive
        private static List<Component> CustomGroupingsAtPath(String path, bool forUser, Component defaultComponent)
        {
            // Looks only at the entries directly under path and does not recurse. Hidden entries
            // and names starting with a dot are skipped. A remaining directory becomes an empty
            // FolderGrouping unless it counts as a system path. A file goes to defaultComponent
            // when one is given and it accepts the file. An exception stops the loop and the
            // groupings found so far are returned; the enumerator is closed in every case.
            List<Component> result = new List<Component>();

            SMFileEnumerator rootEnumerator = new SMFileEnumerator(path);
            try
            {
                SMEnumeratorFile f = null;
                while ((f = rootEnumerator.GetNextFile()) != null)
                {
                    if (f.isHidden)
                    {
                        // don't add a custom grouping if it's a hidden directory
                        continue;
                    }
                    if (f.name.StartsWith("."))
                    {
                        // skip all dot-files and dot-directories
                        continue;
                    }

                    if (f.isDirectory)
                    {
                        // add it as a new custom grouping if it's not a system path
                        if (forUser)
                        {
                            // For users the check is left to UserProfile, which receives both the
                            // home directory and the candidate folder.
                            if (UserProfile.IsUserSystemPath(path, f.fullPath))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // Machine-wide checks use sSystemExclusionPaths, which only
                            // _ProfileSystem fills; before it runs, no directory counts as a
                            // system path here.
                            if (IsSystemPath(f.fullPath))
                            {
                                continue;
                            }
                        }
                        // The grouping is only a description at this point; its files are added
                        // when the caller crawls its base path.
                        result.Add(new Component("FolderGrouping", f.fullPath, false));
                    }
                    else
                    {
                        // stray files at the top level go to the default component
                        if (defaultComponent != null)
                        {
                            if (defaultComponent.CanAddFile(f.fullPath))
                            {
                                defaultComponent.AddFile(f.fullPath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SMLogging.Log("*** CustomGroupingsAtPath:\n{0}", ex);
            }
            finally
            {
                rootEnumerator.Close();
            }

            return result;
        }

        /// <summary>
        /// Holds exclusion paths with environment variables expanded and their case kept.
        /// _ProfileSystem appends to it on each run and nothing removes entries.
        /// </summary>
        private static List<String> sSystemExclusionPaths = new List<String>();

        /// <summary>
        /// A path matches an entry either exactly or as a descendant. Example: with entry
        /// C:\Windows, both "c:\windows" and "C:\Windows\System32" return true, but
        /// "C:\WindowsApps" does not, because the prefix test requires a backslash after the entry.
        /// The length check lets only longer paths reach that prefix test.
        /// </summary>
        public static bool IsSystemPath(String path)
        {
            foreach (String excludePath in sSystemExclusionPaths)
            {
                // The comparison ignores case, as Windows paths do.
                if (path.Equals(excludePath, StringComparison.OrdinalIgnoreCase)) return true;

                // exclude anything beneath an excluded path

                if (path.Length > excludePath.Length)
                {
                    if (path.StartsWith(excludePath + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }
        #endregion

        #region Component Population
        // this populates components if possible
        // return total size
        public static ulong PopulateComponent(Component component)
        {
            // Unlike the private overload below, which crawls a directory tree, this asks the
            // component to populate itself, passing the shared static cancel flag.
            sCurrentComponentDescription = component.Name();

            if (PopulatingComponentEvent != null)
                PopulatingComponentEvent(sCurrentComponentDescription);

            return component.Populate(ref sProfilingIsCancelled);
        }

        /// <summary>
        /// Holds the text of the component being filled. It is read through
        /// CurrentlyPopulatingComponentDescription and set back to null by Initialize when a run
        /// ends.
        /// </summary>
        private static String sCurrentComponentDescription = null;

        public static String CurrentlyPopulatingComponentDescription()
        {
            return sCurrentComponentDescription;
        }
        #endregion

        #region GetCurrentProfile
        /// <summary>
        /// Once this is non-null, GetCurrentProfile returns it as is. Only the failure path in
        /// GetCurrentProfile sets it back to null.
        /// </summary>
        private static SystemProfile sSystemProfile = null;
        /// <summary>
        /// Maps short name to home directory, only for users whose data this process may read. It
        /// is public and never cleared.
        /// </summary>
        public static Dictionary<String, String> sHomeDirectoryMap = new Dictionary<String, String>();
        /// <summary>
        /// An auto-reset event that starts signalled acts as a lock: WaitOne takes the single
        /// signal, and Set hands it to one waiter. Because it is named, any process opening the
        /// same name shares this one lock.
        /// </summary>
        private static EventWaitHandle sSystemProfileLock = new EventWaitHandle(true, EventResetMode.AutoReset, "SystemProfileLock");
        /// <summary>
        /// The shared cancel flag, exposed through ProfilingIsCancelled and passed by ref to the
        /// crawls.
        /// </summary>
        private static bool sProfilingIsCancelled = false;

        // returns the current system profile, which may be cached from previous calls
        // the current profile is cached the first time this method is called

        public static SystemProfile GetCurrentProfile(ref bool cancel)
        {
            // Every exit must call Set, or the next WaitOne blocks forever. The cached path sets
            // before returning, and the build path sets in finally.
            sSystemProfileLock.WaitOne();

            if (sSystemProfile != null)
            {
                sSystemProfileLock.Set();

                return sSystemProfile;
            }
            // The profile is assigned before it is filled, so if _ProfileSystem returns early on
            // cancel, later calls still get this partly filled object from the cache; if it
            // throws, the next caller profiles anew.
            sSystemProfile = new SystemProfile();

            try
            {
                // Runs while the lock is held, so a concurrent caller waits for the whole build
                // and then receives the cached result.
                _ProfileSystem(ref cancel);
            }
            catch
            {
                // Clears the cache before rethrowing, so a failed build is never handed out.
                sSystemProfile = null;
                throw;
            }
            finally
            {
                sSystemProfileLock.Set();
            }

            return sSystemProfile;
        }

        // fills the newly created system profile; returns early when cancelled
        private static void _ProfileSystem(ref bool cancel)
        {
            // Walks the whole machine and fills sSystemProfile. lowerExcludedPaths starts as the
            // lowercased exclusion list and grows with each crawled base path, so a directory
            // already counted by one component is skipped by later crawls. users and sids hold the
            // readable and unreadable users in the order they were found.
            List<UserProfile> users = new List<UserProfile>();
            List<String> sids = new List<String>();
            List<String> lowerExcludedPaths = new List<String>();
            String excludePath;

            // construct a list of system excludes

            object[] excludeArray = (object[])PListDeserialization.DeserializeXML(SMProfiles.Users_and_Components.Media_Libraries.Resources.SystemExclusion);

            int i;
            // Each entry is stored twice: with its case for IsSystemPath, which ignores case, and
            // lowercased for _CrawlDirectory, which compares exact lowercase strings. A non-string
            // entry makes the cast throw, which leaves GetCurrentProfile with the cache cleared.
            for (i = 0; i < excludeArray.Length; i++)
            {
                excludePath = (String)excludeArray[i];
                String expandedPath = Environment.ExpandEnvironmentVariables(excludePath);

                SystemProfiler.sSystemExclusionPaths.Add(expandedPath);

                lowerExcludedPaths.Add(expandedPath.ToLower());
            }

            List<String> otherDiskDrives = new List<String>();
            // Includes the startup drive. DeviceID "D:" becomes "d", since Trim strips colons from
            // both ends, and the list of letters is passed to AddSparseFiles.
            foreach (ManagementObject disk in _GetDiskDrives(true))
            {
                try
                {
                    String diskDriveID = (String)disk["DeviceID"];
                    if (diskDriveID != null) otherDiskDrives.Add(diskDriveID.Trim(new char[] { ':' }).ToLower());
                }
                catch (Exception ex)
                {
                    SMLogging.Log("Failed to add other disk drive: {0}", ex);
                }
            }

            // Returning here leaves the cached profile without any users.
            if (cancel) return;

            SMLogging.Log("Adding users...");

            // The group name is looked up in the OS language, because the WMI query matches the
            // group by its display name.
            String administratorsName = SMNativeUtilities.LocalizedNameForGroup("Administrators");
            foreach (ManagementObject admin in _GetUsersInGroup(administratorsName))
            {
                // Administrators are read first. With the sids check, a user who is also in Users
                // is kept once, as built from this administrator pass.
                UserProfile profile = UserProfile.ProfileWithObject(admin, true);

                if (profile != null && !sids.Contains(profile.SID))
                {
                    SMLogging.Log("Adding administrator {0} ({1})", profile.Shortname, profile.HomeDirectory);

                    // Without elevation the administrator is still listed but cannot be
                    // transferred. The continue below then keeps the home directory out of
                    // sHomeDirectoryMap.
                    if (!IsElevated()) profile.CanTransfer = false;
                    users.Add(profile);
                    sids.Add(profile.SID);

                    if (!IsElevated())
                    {
                        // the profile can't be populated without elevation
                        continue;
                    }

                    // Two different SIDs with one short name keep the later home directory.
                    if (profile.HomeDirectory != null) sHomeDirectoryMap[profile.Shortname] = profile.HomeDirectory;
                }
            }

            RegistryKey logonKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon");
            if (logonKey != null)
            {
                // A missing value reads as 1. Only when the value is 1 is the built-in account
                // named "administrator" (matched in lowercase) dropped.
                int logonType = (int)logonKey.GetValue("LogonType", 1);
                logonKey.Close();

                if (logonType == 1)
                {
                    UserProfile administratorProfile = null;

                    foreach (UserProfile profile in users)
                    {
                        if (profile.Name.ToLower().Equals("administrator"))
                        {
                            administratorProfile = profile;
                            break;
                        }
                    }

                    // At this point users holds only administrators, so the count test requires
                    // another administrator to exist. An account that IsForcedVisible reports as
                    // forced visible is kept.
                    if (administratorProfile != null && users.Count > 1 && !administratorProfile.IsForcedVisible())
                    {
                        users.Remove(administratorProfile);
                        sHomeDirectoryMap.Remove(administratorProfile.Shortname);
                    }
                }
            }

            String usersName = SMNativeUtilities.LocalizedNameForGroup("Users");
            // Here a process without elevation can still read one profile: the one whose SID
            // matches the process owner.
            foreach (ManagementObject user in _GetUsersInGroup(usersName))
            {
                UserProfile profile = UserProfile.ProfileWithObject(user, false);

                if (profile != null && !sids.Contains(profile.SID))
                {
                    SMLogging.Log("Adding user {0} ({1})", profile.Shortname, profile.HomeDirectory);

                    if (!IsElevated() && !IsProcessOwner(profile.SID)) profile.CanTransfer = false;
                    users.Add(profile);
                    sids.Add(profile.SID);

                    if (!IsElevated() && !IsProcessOwner(profile.SID))
                    {
                        // the profile can't be populated from another session without elevation
                        continue;
                    }

                    if (profile.HomeDirectory != null) sHomeDirectoryMap[profile.Shortname] = profile.HomeDirectory;
                }
            }


            // users
            foreach (UserProfile profile in users)
            {
                // Checked once per user. Returning leaves earlier users in the profile and drops
                // the rest.
                if (cancel) return;

                // Unreadable users, and users without a home directory, are still added so they
                // appear, but they carry no components.
                if (!profile.CanTransfer || profile.HomeDirectory == null)
                {
                    sSystemProfile.AddUser(profile);
                    continue;
                }

                // get all component descriptions to populate

                Component otherFilesComponent = null;

                // "known"
                List<Component> knownComponents = DefaultComponentsForUser(profile);

                // "other" files and folder groupings within users
                List<Component> customComponents = CustomFolderComponentsForUser(profile, out otherFilesComponent);

                // Custom groupings are crawled before known folders. Because each base path is
                // omitted after its own crawl, a known folder that is nested inside a grouping is
                // already counted and is skipped.
                List<Component> userComponents = new List<Component>();
                userComponents.AddRange(customComponents);
                userComponents.AddRange(knownComponents);

                // populate them

                foreach (Component component in userComponents)
                {
                    SMLogging.Log("Populating {0}'s {1} ( {2} )", profile.Shortname, component.Type(), component.BasePath);

                    // The description is built from the localized format with the short name and
                    // component name. The event is raised here directly because the private crawl
                    // overload below does not raise it.
                    sCurrentComponentDescription = String.Format(SMProfiles.Resources.Localizable.SOMEONES_SOMETHING, profile.Shortname, component.Name());
                    if (PopulatingComponentEvent != null) PopulatingComponentEvent(sCurrentComponentDescription);

                    // The result is ignored here. The component is filled from its base path,
                    // skipping any directory in lowerExcludedPaths.
                    PopulateComponent(component, ref lowerExcludedPaths, ref cancel);

                    // Receives the short name and both path lists by ref after the crawl; the null
                    // short name in the system-drive loop marks the non-user case.
                    component.AddSparseFiles(profile.Shortname, ref lowerExcludedPaths, ref otherDiskDrives, ref cancel);

                    lowerExcludedPaths.Add(component.BasePath.ToLower());
                }

                // Stored in the order known, custom, OtherFiles, which differs from the crawl
                // order above.
                profile.Components.AddRange(knownComponents);
                profile.Components.AddRange(customComponents);
                profile.Components.Add(otherFilesComponent);

                // mail accounts

                LinkedList<MailAccount> mailAccounts = MailAccount.MailAccountsForUser(profile.Shortname, profile.SID);

                // Mail is checked only after the file components exist, so a user stopped by the
                // mail check keeps those file components.
                if (mailAccounts != null && mailAccounts.Count > 0)
                {
                    Component accountComponent = new Component("MailAccounts", SMProfiles.Resources.Localizable.MAIL_ACCOUNTS, true);
                    accountComponent.SetIsContainer(true);

                    foreach (MailAccount mailAccount in mailAccounts)
                    {
                        SMLogging.Log("Backed Component:\n{0}", mailAccount);

                        // add a mail account, but we don't initialize it until it gets populated
                        String accountName = mailAccount.DisplayName();
                        BackedComponent backedComponent = new BackedComponent("MailAccount", accountName, mailAccount, false);

                        // One account that cannot be read from another session, for a user other
                        // than the process owner, marks the whole user unreadable. It also stops
                        // the loop, so the user is added without mail, contacts, bookmarks,
                        // calendars or settings.
                        if (!mailAccount.CanBeTransferredCrossSession() && !IsProcessOwner(profile.SID))
                        {
                            profile.CanTransfer = false;
                            break;
                        }

                        accountComponent.AddSubcomponent(backedComponent);
                    }

                    if (!profile.CanTransfer)
                    {
                        SMLogging.Log("{0} has mail data which can not be read cross-session", profile.Shortname);
                        sSystemProfile.AddUser(profile);
                        continue;
                    }

                    // add a container component to the profile representing the entire mail folder

                    profile.Components.Add(accountComponent);
                }

                // Returning here drops the current user as well as all later ones.
                if (cancel) return;

                // The backed components created from here on hold their data sources only.
                // Initialize fills them later through _PopulateAllBackedComponents.
                AddressBook addressBook = new AddressBook(profile.SID, profile.Shortname);

                // An empty address book adds no component.
                if (addressBook.GetContactCount() != 0)
                {
                    String description = SMProfiles.Resources.Localizable.CONTACTS;
                    profile.Components.Add(new BackedComponent("Contacts", description, addressBook, true));
                }

                Bookmarks bookmarks = new Bookmarks(profile.Shortname, profile.SID);

                if (bookmarks.Files().Count > 0)
                {
                    profile.Components.Add(new BackedComponent("Bookmarks", SMProfiles.Resources.Localizable.BOOKMARKS, bookmarks, true));
                }

                // A null or empty result adds nothing. Each calendar set becomes a backed child of
                // one container, labelled by its CalendarSource().
                List<Calendars> calendarsContainer = Calendars.AllCalendarsForUser(profile.Shortname, profile.SID);

                if (calendarsContainer != null && calendarsContainer.Count > 0)
                {
                    Component calendarContainerComponent = new Component("CalendarSets", "Calendars", true);
                    calendarContainerComponent.SetIsContainer(true);

                    foreach (Calendars calendarSet in calendarsContainer)
                    {
                        calendarContainerComponent.AddSubcomponent(new BackedComponent("CalendarSet", calendarSet.CalendarSource(), calendarSet, true));
                    }

                    profile.Components.Add(calendarContainerComponent);
                }

                UserSettings settings = new UserSettings();
                // The settings component is added only when initialisation for this short name and
                // SID succeeds.
                if (settings.InitWithShortnameAndSID(profile.Shortname, profile.SID)) profile.Components.Add(new BackedComponent("UserSettings", SMProfiles.Resources.Localizable.SETTINGS, settings, true));

                sSystemProfile.AddUser(profile);
            }

            // just return if we're not elevated
            if (!IsElevated()) return;


            // shared

            String sharedPath = null;
            // Major version 6 or later reads %PUBLIC%, older versions read %ALLUSERSPROFILE%.
            // ExpandEnvironmentVariables leaves an undefined variable as its literal text, which
            // is non-empty and passes the check below.
            if (Environment.OSVersion.Version.Major >= 6)
                sharedPath = Environment.ExpandEnvironmentVariables("%PUBLIC%");
            else
                sharedPath = Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%");

            if (sharedPath != null && sharedPath.Length > 0)
            {
                Component component = new Component("UsersShared", sharedPath, false);

                SMLogging.Log("Adding user shared files");

                sCurrentComponentDescription = SMProfiles.Resources.Localizable.SHARED_FILES;
                if (PopulatingComponentEvent != null) PopulatingComponentEvent(sCurrentComponentDescription);

                // Crawled with all user base paths already omitted. Its own path is appended
                // afterwards, so the system-drive groupings below skip it.
                PopulateComponent(component, ref lowerExcludedPaths, ref cancel);
                sSystemProfile.AddSystemLibrary(component);
                lowerExcludedPaths.Add(sharedPath.ToLower());
            }


            // cancel

            if (cancel) return;


            // library

            // enumerate the groupings at bootup drive root and everything else is library files

            String bootupPath = Environment.ExpandEnvironmentVariables("%SYSTEMDRIVE%");
            // Holds the loose files at the system drive root. %SYSTEMDRIVE% expands to a drive
            // such as "C:".
            Component libraryComponent = new Component("OtherFiles", bootupPath, false);

            // Each visible top-level folder that is not in the exclusion list is crawled as a
            // library grouping, skipping everything already counted. Its base path is appended
            // before AddSparseFiles, which gets a null short name here.
            foreach (Component component in CustomGroupingsAtPath(bootupPath, false, libraryComponent))
            {
                if (PopulatingComponentEvent != null) PopulatingComponentEvent(component.Name());
                PopulateComponent(component, ref lowerExcludedPaths, ref cancel);
                lowerExcludedPaths.Add(component.BasePath.ToLower());

                component.AddSparseFiles(null, ref lowerExcludedPaths, ref otherDiskDrives, ref cancel);

                sSystemProfile.AddSystemLibrary(component);
            }

            sSystemProfile.AddSystemLibrary(libraryComponent);


            // other disk drives

            // we treat these (except for a skip list) like "library" items

            SMLogging.Log("Adding other disk drives");

            // Built from the original exclusion entries, lowercased, and used only as a template
            // for the other drives.
            List<String> firstDriveSkipPaths = new List<String>();
            String firstDriveDir = Environment.ExpandEnvironmentVariables("%SYSTEMDRIVE%");

            foreach (object exclude in excludeArray)
            {
                String expanded = Environment.ExpandEnvironmentVariables((String)exclude);
                firstDriveSkipPaths.Add(expanded.ToLower());
            }

            // hot-swap
            foreach (ManagementObject disk in _GetDiskDrives(false))
            {
                try
                {
                    String diskDriveID = (String)disk["DeviceID"];
                    String volumeName = (String)disk["VolumeName"];
                    // A missing Size or FreeSpace makes the unboxing throw. The catch below logs
                    // the error and moves on to the next drive.
                    ulong volumeSize = (UInt64)disk["Size"] - (UInt64)disk["FreeSpace"];

                    if (diskDriveID != null && volumeName != null)
                    {
                        // copy the skip paths, alter them with the drive
                        // e.g. transform c:\etc -> d:\etc

                        List<String> skipPaths = new List<String>();
                        // Only entries on the system drive are carried over. Example: with "c:"
                        // and drive "D:", "c:\windows" becomes "d:\windows". Each drive gets a
                        // fresh list, so paths from one drive never affect another.
                        foreach (String firstSkipPath in firstDriveSkipPaths)
                        {
                            if (firstSkipPath.StartsWith(firstDriveDir.ToLower()))
                            {
                                String appended = firstSkipPath.Replace(firstDriveDir.ToLower(), diskDriveID.ToLower());
                                skipPaths.Add(appended);
                            }
                        }

                        // A parent node for this drive, labelled with the volume name and created
                        // with a size of 0.
                        Component hotSwappable = new Component(diskDriveID, volumeName, 0UL);

                        Component otherFilesHotSwapComponent = new Component("OtherFiles", diskDriveID, false);
                        foreach (Component driveComponent in CustomGroupingsAtPath(diskDriveID, false, otherFilesHotSwapComponent))
                        {
                            if (PopulatingComponentEvent != null) PopulatingComponentEvent(driveComponent.Name());

                            // A grouping is attached only when the crawl placed at least one file
                            // in it, so empty folders are dropped.
                            if (PopulateComponent(driveComponent, ref skipPaths, ref cancel)) hotSwappable.AddSubcomponent(driveComponent);
                        }

                        // The drive is added only when at least one grouping holds files; its
                        // OtherFiles goes in last. A drive with only loose root files is logged
                        // and left out.
                        if (hotSwappable.Subcomponents() != null && hotSwappable.Subcomponents().Count > 0)
                        {
                            if (hotSwappable.Subcomponents().Count > 0)
                            {
                                hotSwappable.AddSubcomponent(otherFilesHotSwapComponent);
                                sSystemProfile.AddSystemLibrary(hotSwappable);
                            }
                        }
                        else
                        {
                            SMLogging.Log("Disk drive does not contain valid groupings: {0} {1}", diskDriveID, volumeName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    SMLogging.Log("Failed to add other disk drive: {0}", ex);
                }
            }
        }

        // on Windows, we use the WMI to ask for drives

        private static List<ManagementObject> _GetDiskDrives(bool includeStartup)
        {
            // Asks WMI for logical disks. It keeps only drives with DriveType 3 whose file system
            // is not "HFS". It drops the system drive when includeStartup is false, using an exact
            // string match with %SYSTEMDRIVE%, and drops IDs starting with two backslashes. A
            // failure on one disk, such as a null FileSystem, skips that disk; a failed query
            // returns an empty list.
            List<ManagementObject> results = new List<ManagementObject>();

            try
            {
                String startDrive = Environment.ExpandEnvironmentVariables("%SYSTEMDRIVE%");

                SelectQuery selectQuery = new SelectQuery("Win32_LogicalDisk");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(selectQuery);

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    try
                    {
                        String diskDriveID = (String)queryObj["DeviceID"];
                        object driveType = queryObj["DriveType"];

                        if ((UInt32)driveType != 3)
                        {
                            // not a local disk
                            SMLogging.Log("Disk drive {0} has DriveType {1} and is not local", diskDriveID, driveType);
                            continue;
                        }

                        if (((string)queryObj["FileSystem"]).Equals("HFS"))
                        {
                            SMLogging.Log("Disk drive {0} is format HFS", diskDriveID);
                            continue;
                        }

                        if (!includeStartup && diskDriveID.Equals(startDrive))
                        {
                            // startup disk is not hot-swap
                            SMLogging.Log("Disk drive {0} is the startup drive", diskDriveID);
                            continue;
                        }

                        if (diskDriveID.StartsWith(@"\\"))
                        {
                            // it's a network drive
                            SMLogging.Log("Network drive {0} cannot be migrated", diskDriveID);
                            continue;
                        }

                        results.Add(queryObj);
                    }
                    catch (Exception ex)
                    {
                        SMLogging.Log("Unable to query disk drive: {0}", ex);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                SMLogging.Log("Unable to enumerate disk drives: {0}", ex);
            }

            return results;
        }

        // returns ManagementObjects representing the users in {groupName}.
        private static List<ManagementObject> _GetUsersInGroup(String groupName)
        {
            List<ManagementObject> results = new List<ManagementObject>();

            // The group is matched by this machine's name and the group name, so only local groups
            // are searched.
            string queryGroup = "GroupComponent=\"Win32_Group.Domain='" + Environment.MachineName + "',Name='" + groupName + "'\"";


            // get any stray user members of a group (this may include "cached accounts", etc)
            SelectQuery selectUserQuery = new SelectQuery("Win32_GroupUser", queryGroup);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(selectUserQuery);
            foreach (ManagementObject queryObj in searcher.Get())
            {
                try
                {
                    // PartComponent resolves user name
                    ManagementPath userPath = new ManagementPath(queryObj["PartComponent"].ToString());
                    ManagementObject userObject = new ManagementObject(userPath);

                    results.Add(userObject);
                }
                catch { }
            }

            return results;
        }

        // no-recursion version
        private static bool PopulateComponent(Component component, ref List<String> omitPaths, ref bool cancel)
        {
            // Wraps the single component in a list and uses its base path as the crawl root.
            // Returns true when at least one file was added.
            return PopulateComponents(new List<Component> { component }, component.BasePath, ref omitPaths, ref cancel);
        }

        private static bool PopulateComponents(List<Component> components, String basePath, ref List<String> omitPaths, ref bool cancel)
        {
            return _CrawlDirectory(basePath, components, ref omitPaths, ref cancel);
        }

        // sets result to true if any items were populated

        private static bool _CrawlDirectory(String directoryPath, List<Component> components, ref List<String> omitPaths, ref bool cancel)
        {
            // Recurses depth first. On cancel it returns false at entry, or mid-loop what it has
            // found so far. A directory is skipped only when its lowercased path equals an omitted
            // entry exactly, and that check also applies to every subdirectory reached by
            // recursion. Hidden files and hidden directories are skipped, but dot-names are not,
            // unlike CustomGroupingsAtPath. Each file goes to the first component that accepts it.
            // Any exception ends this directory silently and keeps the result.
            if (cancel) return false;

            bool result = false;

            // skip paths that are already covered elsewhere
            if (omitPaths.Contains(directoryPath.ToLower()))
            {
                SMLogging.Log("Omitting {0}", directoryPath);
                return false;
            }

            SMFileEnumerator directoryEnumerator = null;

            try
            {
                directoryEnumerator = new SMFileEnumerator(directoryPath);

                SMEnumeratorFile file = null;
                while ((file = directoryEnumerator.GetNextFile()) != null)
                {
                    if (cancel) return result;

                    if (file.isHidden)
                    {
                        // components should not contain hidden files
                        continue;
                    }

                    if (file.isDirectory)
                    {
                        bool r = _CrawlDirectory(file.fullPath, components, ref omitPaths, ref cancel);
                        // A true result from any subtree makes this directory's result true as
                        // well.
                        if (r) result = true;
                    }
                    else
                    {
                        foreach (Component component in components)
                        {
                            if (component.CanAddFile(file.fullPath))
                            {
                                component.AddFile(file.fullPath);
                                result = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch { }
            finally
            {
                if (directoryEnumerator != null) directoryEnumerator.Close();
            }

            return result;
        }

        public static void _PopulateAllBackedComponents(ref bool cancel)
        {
            // Walks every user's component tree, including users that cannot be transferred.
            // Requires sSystemProfile to be set, which Initialize ensures by calling
            // GetCurrentProfile first.
            foreach (UserProfile profile in sSystemProfile.Users)
                _RecursivePopulateBackedComponents(profile.Components, ref cancel);
        }

        private static void _RecursivePopulateBackedComponents(List<Component> components, ref bool cancel)
        {
            foreach (Component component in components)
            {
                // Only BackedComponent instances are populated. Containers and plain file
                // components are only descended into, and each Populate call receives the cancel
                // flag.
                if (component is BackedComponent) component.Populate(ref cancel);

                List<Component> subcomponents = component.Subcomponents();
                if (subcomponents != null) _RecursivePopulateBackedComponents(subcomponents, ref cancel);
            }
        }
        #endregion

        // Checks for privilege escalation
        public static bool IsElevated()
        {
            // Tests whether the current process token has the built-in Administrators role. Each
            // call opens and disposes a new identity.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);

                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        // checks for identity of process owner versus a given sid
        public static bool IsProcessOwner(String sid)
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                // Compares the process owner's SID string with the given one, case-sensitively; a
                // null sid gives false.
                return identity.User.Value.Equals(sid);
            }
        }
    }
}
