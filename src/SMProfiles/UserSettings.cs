/*
 * Reads one Windows user's preferences from that user's hive under HKEY_USERS, selected by SID,
 * and from the machine-wide parental controls key. It turns them into a flat name-to-value
 * dictionary and a list of files to archive. InitWithShortnameAndSID opens the hive and runs a
 * series of private loaders, each of which overwrites fields only for values it finds. Attributes
 * then snapshots those fields into a dictionary that is cached on first use, so it should be
 * called after InitWithShortnameAndSID has finished. Two static tables translate legacy language
 * abbreviations and numeric locale ids into underscore-style tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SMArchives;
using SMUtilities;

namespace SMProfiles
{
    /// <summary>
    /// Fields start at US-English style defaults and are overwritten only by loaders that find the
    /// matching registry values, so anything missing or unreadable keeps its initial value.
    /// </summary>
    class UserSettings : IBackingObject
    {
        /// <summary>
        /// Files to archive along with these settings; only LoadDesktop adds to it, appending the
        /// wallpaper file when one outside the built-in locations is found.
        /// </summary>
        protected LinkedList<SMFile> files = new LinkedList<SMFile>();

        /// <summary>
        /// Archive path of the wallpaper, taken from GetArchivePath of the file added to files;
        /// stays empty when no custom wallpaper is found.
        /// </summary>
        protected String desktopResultPath = "";
        protected String userPictureResultPath = "";
        protected String localeName = "en-US";
        protected String numberDecimal = ".";
        protected String numberSeperator = ",";
        protected String currencyDecimal = ".";
        protected String currencySeperator = ".";
        protected String mediumTimeFormat = "h:mm:ss tt";
        protected String timeSeperator = ":";
        protected String amWording = "AM";
        protected String pmWording = "PM";
        protected String shortDateFormat = "M/d/yyyy";
        protected String longDateFormat = "dddd, MMMM dd, yyyy";
        protected CalendarType calendarType = CalendarType.Gregorian;
        /// <summary>
        /// Day index after LoadLocale shifts the registry value by one, modulo 7; the initial 0
        /// equals the result for the registry default of 6.
        /// </summary>
        protected Int32 firstDayOfTheWeek = 0;
        protected String languageName = "en_US";
        /// <summary>
        /// Null means no homepage was read, and Attributes then leaves out the "Browser Homepage"
        /// entry entirely.
        /// </summary>
        protected String browserHomepage = null;
        protected bool screenSaverActive = false;
        protected bool screenSaverLocks = false;
        protected Int32 screenSaverWaitTime = 600;
        protected Int32 doubleClickMillis = 500;
        protected bool mouseIsLeftHanded = false;
        protected Int32 keyboardDelayMillis = 500;
        protected Int32 keyboardRepeatMillis = 100;
        /// <summary>
        /// Filled by LoadKeyboardSettings in Preload numbering order, one tag per layout that
        /// converts to a non-null tag; the list is not de-duplicated.
        /// </summary>
        private List<String> keyboardLayouts = new List<String>();
        protected bool highContrastIsActive = false;
        protected bool voiceOverIsActive = false;
        protected bool screenZoomIsEnabled = false;
        protected bool flashScreenForAlertSound = false;
        protected bool parentalControlsEnabled = false;
        protected bool filterWebContent = false;
        protected bool shouldOnlyAllowWhitelistedSites = false;
        /// <summary>
        /// Site names from the parental controls Overrides key, split by their stored value: 1 goes
        /// to the whitelist and 2 to the blacklist.
        /// </summary>
        protected List<String> webFilterWhitelist = new List<String>();
        protected List<String> webFilterBlacklist = new List<String>();
        protected byte[] imageData = null;
        /// <summary>
        /// Built lazily by Attributes and then reused, so it reflects the field values at the time
        /// of the first call.
        /// </summary>
        protected Dictionary<String, Object> attributes;
        /// <summary>
        /// Set only at the end of InitWithShortnameAndSID and used by Attributes to build the
        /// RootURL entry.
        /// </summary>
        protected String shortname;
        
        #region Interface Methods
        /// <summary>
        /// The SID selects the hive under HKEY_USERS, and the short name appears in log messages
        /// and later in RootURL. Returns false only when that hive cannot be opened. Any loader
        /// failure is logged and ignored, leaving its fields at their defaults or partly filled,
        /// and the method still returns true.
        /// </summary>
        public bool InitWithShortnameAndSID(String shortname, String sid)
        {
            RegistryKey key = null;

            // Try and load the registry, if that fails, we know that something has gone horribly wrong
            try {key = Registry.Users.OpenSubKey(sid);}
            catch {}
            if (key == null)
                return false;
            
            // Each loader runs in its own try block, so a missing or malformed value in one area
            // cannot stop the remaining areas from loading.
            try
            {
                this.LoadDesktop(key, shortname, sid);
            }
            catch (Exception ex)
            {
                SMLogging.Log("Exception loading {0}'s desktop: {1}", shortname, ex);
            }

            try
            {
                this.LoadLocale(key);
            }
            catch (Exception ex)
            {
                SMLogging.Log("Exception loading {0}'s locale: {1}", shortname, ex);
            }

            try
            {
                this.LoadLanguage(key);
            }
            catch (Exception ex)
            {
                SMLogging.Log("Exception loading {0}'s language: {1}", shortname, ex);
            }

            try
            {
                this.LoadKeyboardSettings(key);
            }
            catch (Exception ex)
            {
                SMLogging.Log("Exception loading {0}'s keyboard settings: {1}", shortname, ex);
            }

            try
            {
                this.LoadMouseSettings(key);
            }
            catch (Exception ex)
            {
                SMLogging.Log("Exception loading {0}'s mouse settings: {1}", shortname, ex);
            }

            try
            {
                this.LoadScreensaverSettings(key);
            }
            catch (Exception ex)
            {
                SMLogging.Log("Exception loading {0}'s screensaver settings: {1}", shortname, ex);
            }
            
            try
            {
                // The SID is passed separately because LoadHomepage first asks which default
                // browser is set for that SID before it reads the hive.
                this.LoadHomepage(sid, key);
            }
            catch (Exception ex)
            {
                SMLogging.Log("Exception loading {0}'s homepage: {1}", shortname, ex);
            }
            
            try
            {
                this.LoadUniversalAccess(shortname, sid, key);
            }
            catch (Exception ex)
            {
                SMLogging.Log("Exception loading {0}'s ua settings: {1}", shortname, ex);
            }

            // Parental controls are read only when the OS major version is above 5.
            // LoadParentalControls reads from HKEY_LOCAL_MACHINE rather than the user's hive, so
            // it receives the SID but not the key.
            if (System.Environment.OSVersion.Version.Major > 5)
            {
                try
                {
                    this.LoadParentalControls(sid);
                }
                catch (Exception ex)
                {
                    SMLogging.Log("Exception loading {0}'s parental control settings: {1}", shortname, ex);
                }
            }

            // The hive key is closed only after every loader that takes it as an argument has run;
            // using a closed RegistryKey throws, so moving this earlier would make those loaders
            // fail.
            key.Close();

            // Assigned only on the success path, so a false return leaves shortname unchanged.
            this.shortname = shortname;

            return true;
        }

        public void PopulateFiles(ref bool cancel)
        {

        }

        /// <summary>
        /// Returns the settings as a name-to-value map. The dictionary is built on the first call
        /// and cached, so later calls return that same dictionary even if fields have changed
        /// since.
        /// </summary>
        public Dictionary<String, Object> Attributes()
        {
            if (this.attributes != null)
                return this.attributes;

            attributes = new Dictionary<String, Object>();

            // Strings, ints and bools are stored as their current values, while the keyboard
            // layout and browser lists are stored as references to the live field lists.
            attributes["Desktop Picture Path"] = this.desktopResultPath;
            attributes["User Picture Path"] = this.userPictureResultPath;
            attributes["User Language"] = this.languageName;
            attributes["User Locale"] = this.localeName;
            attributes["Numerical Decimal Point"] = this.numberDecimal;
            attributes["Numerical Seperator"] = this.numberSeperator;
            attributes["Currency Decimal Point"] = this.currencyDecimal;
            attributes["Currency Seperator"] = this.currencySeperator;
            attributes["Medium Time Format"] = this.mediumTimeFormat;
            attributes["Time Seperator"] = this.timeSeperator;
            attributes["AM String"] = this.amWording;
            attributes["PM String"] = this.pmWording;
            attributes["Short Date"] = this.shortDateFormat;
            attributes["Long Date"] = this.longDateFormat;
            // The calendar type is stored as its enum name rather than as the enum value.
            attributes["Calendar Type"] = this.calendarType.ToString();
            attributes["First Day Of The Week"] = this.firstDayOfTheWeek;
            attributes["Screen Saver Active"] = this.screenSaverActive;
            attributes["Screen Saver Locks"] = this.screenSaverLocks;
            attributes["Screen Saver Start Wait"] = this.screenSaverWaitTime;
            attributes["Mouse Double Click"] = this.doubleClickMillis;
            attributes["Mouse Is Left Handed"] = this.mouseIsLeftHanded;
            attributes["Keyboard Delay Millis"] = this.keyboardDelayMillis;
            attributes["Keyboard Repeat Millis"] = this.keyboardRepeatMillis;
            attributes["Keyboard Layouts"] = this.keyboardLayouts;
            attributes["High Contrast Active"] = this.highContrastIsActive;
            attributes["VoiceOver Active"] = this.voiceOverIsActive;
            attributes["Zoom Enabled"] = this.screenZoomIsEnabled;
            attributes["Flash screen on alert sound"] = this.flashScreenForAlertSound;
            attributes["Parental Controls Enabled"] = this.parentalControlsEnabled;
            attributes["Filter Web Content"] = this.filterWebContent;
            attributes["Browse Whitelist Only"] = this.shouldOnlyAllowWhitelistedSites;
            attributes["Browser Whitelist"] = this.webFilterWhitelist;
            attributes["Browser Blacklist"] = this.webFilterBlacklist;

            // This entry exists only when LoadHomepage found an Internet Explorer start page, so
            // consumers must treat "Browser Homepage" as optional.
            if (this.browserHomepage != null)
                attributes["Browser Homepage"] = this.browserHomepage;

            // The root URL combines the shortname set by InitWithShortnameAndSID with a single
            // "settings" path component.
            attributes["RootURL"] = SMFile.EncodedArchiveURLString(this.shortname, new String[] { "settings" }, null);

            return attributes;
        }

        /// <summary>
        /// Returns the same list instance that LoadDesktop appends to, not a copy.
        /// </summary>
        public LinkedList<SMFile> Files ()
        {
            return files;
        }
        #endregion

        #region Regsistry Reading
        /// <summary>
        /// Finds the user's wallpaper and, if it lies outside the built-in wallpaper locations,
        /// registers it as a file to archive and records its archive path. Returns without changes
        /// when the Desktop key or the WallPaper value is missing.
        /// </summary>
        private void LoadDesktop(RegistryKey sidKey, String shortname, String sid)
        {
            RegistryKey desktopKey = sidKey.OpenSubKey("Control Panel\\Desktop");
            if (desktopKey == null)
                return;

            String pictureResult = (String)desktopKey.GetValue("WallPaper");
            // The untouched value is kept because the checks below run on a lowercased copy, while
            // the file lookup needs the path as stored.
            String originalPath = pictureResult;
            String isTiled = (String)desktopKey.GetValue("TileWallPaper", "0");

            // Apparently wallpaper can be none, so let's exit
            if (pictureResult == null) { desktopKey.Close(); return; }

            // Lowercasing makes the Contains and StartsWith checks below case-insensitive, since
            // the expanded environment paths are lowercased too.
            pictureResult = pictureResult.ToLower();

            // In Windows 7, the actual wallpaper gets moved and copied here
            if (Environment.OSVersion.Version >= new Version(6, 1) && pictureResult.Contains(@"\roaming\microsoft\windows\themes\transcodedwallpaper.jpg"))
            {
                desktopKey.Close();
                // On Windows 7 and later the WallPaper value can point at a transcoded copy, so
                // the source path is read from WallpaperSource, defaulting to empty. If this key
                // does not exist, the GetValue call throws and the caller logs it. Only
                // pictureResult is replaced here; the file registered below still comes from
                // originalPath.
                desktopKey = sidKey.OpenSubKey("Software\\Microsoft\\Internet Explorer\\Desktop\\General");
                pictureResult = (String)desktopKey.GetValue("WallpaperSource", "");
                pictureResult = pictureResult.ToLower();
            }

            // Exit early if the user is just using builtin wallpaper
            if (pictureResult.Equals("") || pictureResult.StartsWith(Environment.ExpandEnvironmentVariables("%windir%").ToLower()) || pictureResult.StartsWith(Environment.ExpandEnvironmentVariables("%ProgramFiles%").ToLower()) || pictureResult.StartsWith(Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%").ToLower()) || Environment.OSVersion.Version >= new Version(6, 1) && pictureResult.Contains(@"users\public\pictures\sample pictures"))
            {
                // Because && binds tighter than ||, the Windows 7 version test applies only to the
                // sample pictures check. The empty, %windir% and Program Files prefix checks apply
                // on every version. For example, with %windir% expanding to C:\Windows, a value of
                // "C:\Windows\Web\x.jpg" is lowercased, matches that prefix and returns here.
                desktopKey.Close();
                return;
            }

            // The lookup uses the path with its original casing; a null result leaves
            // desktopResultPath empty and files unchanged.
            SMFile wallpaperFile = SMFileSystemFile.FileForOnDiskFile(originalPath);
            if (wallpaperFile != null)
            {
                this.desktopResultPath = wallpaperFile.GetArchivePath();
                this.files.AddLast(wallpaperFile);
            }
            
            desktopKey.Close();
        }

        /// <summary>
        /// Reads regional formats from Control Panel\International. The locale name comes from
        /// LocaleName if present, otherwise from the numeric Locale value looked up in
        /// sLocaleStringMapping, otherwise "en_US". Number, time and date formats each use their
        /// own default when absent. If the International key is missing, every field keeps its
        /// initial value.
        /// </summary>
        private void LoadLocale(RegistryKey sidKey)
        {
            RegistryKey internationalSubKey = sidKey.OpenSubKey("Control Panel\\International");
            if (internationalSubKey == null)
                return;

            this.localeName = (String)internationalSubKey.GetValue("LocaleName");
            // A present LocaleName only has its hyphens turned into underscores, so "de-DE"
            // becomes "de_DE".
            if (this.localeName != null)
                this.localeName = this.localeName.Replace("-", "_");
            else
            {
                try
                {
                    String localeCode = (String)internationalSubKey.GetValue("Locale");
                    // Locale is parsed as hexadecimal and masked to its low 16 bits before the
                    // table lookup. For example, "00000409" parses to 0x409, stays 0x409 after the
                    // mask, and maps to "en_US".
                    UInt32 decoded = Convert.ToUInt32(localeCode, 16);
                    decoded &= 0xFFFF;

                    if (sLocaleStringMapping.ContainsKey(decoded))
                        this.localeName = sLocaleStringMapping[decoded];
                }
                catch {}
                finally
                {
                    // Parse failures are swallowed. This finally block runs both after a failed
                    // parse and after a lookup miss, so localeName is never left null.
                    if (localeName == null)
                        localeName = "en_US";
                }
            }

            // The second GetValue argument is used only when the value name is missing; a present
            // value is taken as stored.
            this.numberDecimal = (String)internationalSubKey.GetValue("sDecimal", ".");
            this.numberSeperator = (String)internationalSubKey.GetValue("sThousand", ",");
            this.currencyDecimal = (String)internationalSubKey.GetValue("sMonDecimalSep", ".");
            this.currencySeperator = (String)internationalSubKey.GetValue("sMonThousandSep", ",");
            this.mediumTimeFormat = (String)internationalSubKey.GetValue("sTimeFormat", "h:mm:ss tt");
            this.timeSeperator = (String)internationalSubKey.GetValue("sTime", ":");
            this.amWording = (String)internationalSubKey.GetValue("s1159", "AM");
            this.pmWording = (String)internationalSubKey.GetValue("s2359", "PM");
            this.shortDateFormat = (String)internationalSubKey.GetValue("sShortDate", "M/d/yyyy");
            this.longDateFormat = (String)internationalSubKey.GetValue("sLongDate", "dddd, MMMM dd, yyyy");

            // A missing iCalendarType gives 0, which, like 1, 2 and any unlisted number, falls to
            // Gregorian. Values 4 and 7 both map to Taiwan.
            switch (Convert.ToInt32(internationalSubKey.GetValue("iCalendarType", 0)))
            {
                case 1:
                    this.calendarType = CalendarType.Gregorian;
                    break;
                case 2:
                    this.calendarType = CalendarType.Gregorian;
                    break;
                case 3:
                    this.calendarType = CalendarType.JapanImperial;
                    break;
                case 4:
                    this.calendarType = CalendarType.Taiwan;
                    break;
                case 5:
                    this.calendarType = CalendarType.KoreanTangun;
                    break;
                case 6:
                    this.calendarType = CalendarType.HijriLunar;
                    break;
                case 7:
                    this.calendarType = CalendarType.Taiwan;
                    break;
                case 8:
                    this.calendarType = CalendarType.Hebrew;
                    break;
                case 23:
                    this.calendarType = CalendarType.UmAlQura;
                    break;
                default:
                    this.calendarType = CalendarType.Gregorian;
                    break;
            }

            // The registry value is shifted by one and wrapped into 0 to 6: 6 becomes 0, 0 becomes
            // 1, and 5 becomes 6.
            this.firstDayOfTheWeek = Convert.ToInt32(internationalSubKey.GetValue("iFirstDayOfWeek", 6)); 
            this.firstDayOfTheWeek = (this.firstDayOfTheWeek + 1) % 7;

            internationalSubKey.Close();
        }

        /// <summary>
        /// Picks the language tag in two steps. First it looks up the sLanguage abbreviation from
        /// Control Panel\International in sLanguageStringMapping. If that yields nothing, it uses
        /// the first entry of PreferredUILanguages under Control Panel\Desktop. If neither is
        /// found, languageName keeps its previous value.
        /// </summary>
        private void LoadLanguage(RegistryKey sidKey)
        {
            RegistryKey internationalSubKey = sidKey.OpenSubKey("Control Panel\\International");
            if (internationalSubKey != null)
            {
                // The kind check stops the string cast below from being applied to a non-string
                // value.
                if (internationalSubKey.GetValue("sLanguage") != null && RegistryValueKind.String == internationalSubKey.GetValueKind("sLanguage"))
                {
                    // We could use a simple HashMap here but instead we store LibC equivalent lists, and search within them
                    // this will allow us to easily add languages with minimal effort if the need arises.
                    var value = ((String)internationalSubKey.GetValue("sLanguage")).ToLower();
                    // The mapping is keyed by List instances, so a direct key lookup cannot find a
                    // plain string; each alias list is scanned and the first list containing the
                    // value wins. For example, "ENU" is lowercased to "enu" and yields "en_US".
                    foreach (List<String> possibleLanguages in sLanguageStringMapping.Keys)
                    {
                        if (possibleLanguages.Contains(value))
                        {
                            // Returning here skips the PreferredUILanguages fallback below.
                            this.languageName = sLanguageStringMapping[possibleLanguages];
                            internationalSubKey.Close();
                            return;
                        }
                    }
                }

                internationalSubKey.Close();
            }

            // Use this as a fallback, as it allows us to get the correct LibC language as well
            RegistryKey desktopSubKey = sidKey.OpenSubKey("Control Panel\\Desktop");
            if (desktopSubKey != null)
            {
                // PreferredUILanguages is read as a string array and only its first element is
                // used, with hyphens turned into underscores, so "fr-CA" becomes "fr_CA".
                String[] preferredLanguage = (String[])desktopSubKey.GetValue("PreferredUILanguages", null);
                if (preferredLanguage != null)
                {
                    this.languageName = preferredLanguage[0];
                    this.languageName = this.languageName.Replace("-", "_");
                }

                desktopSubKey.Close();
            }
        }

        /// <summary>
        /// Converts keyboard delay and repeat settings to milliseconds, then collects the preloaded
        /// input layouts as BCP 47 tags.
        /// </summary>
        private void LoadKeyboardSettings(RegistryKey sidKey)
        {
            RegistryKey kbKey = sidKey.OpenSubKey("Control Panel\\Keyboard");
            String value;
            if (kbKey != null)
            {
                value = (String)kbKey.GetValue("KeyboardDelay", "1");
                // The delay steps by 250: "0" gives 250, the default "1" gives 500, and "3" gives
                // 1000.
                this.keyboardDelayMillis = (Convert.ToInt32(value) + 1) * 250;

                // Speed maps inversely onto milliseconds: "31" gives 500 - 467 = 33, "0" gives
                // 500, and "15" gives 500 - (int)(15 / 31.0 * 467) = 500 - 225 = 275.
                value = (String)kbKey.GetValue("KeyboardSpeed", "31");
                // For some reason when getting keyboard settings they top out at 467ms, so scaling here is needed
                // Formula: Number of millis, scaled to a range of [31, 1]
                this.keyboardRepeatMillis = 500 - (int)((Convert.ToInt32(value) / 31.0) * 467);

                kbKey.Close();
            }

            // Preload holds values named "1", "2" and so on, each containing a hexadecimal layout
            // id.
            RegistryKey kbLayoutKey = sidKey.OpenSubKey("Keyboard Layout\\Preload");
            if (kbLayoutKey != null)
            {
                Int32 i;
                String keyboardLayout = null;
                // The loop ends at the first missing number, so layouts after a gap in the
                // numbering are not read.
                for (i = 1; (keyboardLayout = (String)kbLayoutKey.GetValue((i).ToString())) != null; i++)
                {
                    // Each hex string becomes an Int32 and is converted by native code; layouts
                    // without a BCP 47 equivalent come back null and are left out.
                    Int32 windowsLocale = SMUtilities.Others.HexStringToInt32(keyboardLayout);
                    var bcp47 = SMNativeUtils.SMNativeUtilities.ConvertWindowsLocaleToBCP47(windowsLocale);

                    if (bcp47 != null)
                        this.keyboardLayouts.Add(bcp47);
                }
                kbLayoutKey.Close();
            }
        }

        /// <summary>
        /// Reads button swapping and double click speed from Control Panel\Mouse.
        /// </summary>
        private void LoadMouseSettings(RegistryKey sidKey)
        {
            RegistryKey mouseKey = sidKey.OpenSubKey("Control Panel\\Mouse");
            if (mouseKey == null)
                return;

            String value;
            // GetValue returns an object, so this compares it with the string "0". Any other
            // value, including a non-string one, counts as swapped buttons and sets left-handed.
            if (mouseKey.GetValue("SwapMouseButtons", "0").Equals("0"))
                this.mouseIsLeftHanded = false;
            else
                this.mouseIsLeftHanded = true;

            value = (String)mouseKey.GetValue("DoubleClickSpeed", "500");
            // A non-numeric value makes Convert.ToInt32 throw. The caller logs it, and
            // mouseIsLeftHanded keeps the value already set above.
            this.doubleClickMillis = Convert.ToInt32(value);

            mouseKey.Close();
        }

        /// <summary>
        /// Uses the same rule as the mouse buttons: anything other than the string "0" counts as
        /// on.
        /// </summary>
        private void LoadScreensaverSettings(RegistryKey sidKey)
        {
            RegistryKey desktopKey = sidKey.OpenSubKey("Control Panel\\Desktop");
            if (desktopKey == null)
                return;

            if (desktopKey.GetValue("ScreenSaveActive", "0").Equals("0"))
                this.screenSaverActive = false;
            else
                this.screenSaverActive = true;

            if (desktopKey.GetValue("ScreenSaverIsSecure", "0").Equals("0"))
                this.screenSaverLocks = false;
            else
                this.screenSaverLocks = true;

            String value = (String)desktopKey.GetValue("ScreenSaveTimeOut", "600");
            // The timeout is stored without unit conversion; the default "600" matches the field's
            // initial value.
            this.screenSaverWaitTime = Convert.ToInt32(value);

            desktopKey.Close();
        }

        /// <summary>
        /// Reads the homepage only when the default browser for this SID is exactly "IEXPLORE.EXE",
        /// compared case-sensitively; otherwise browserHomepage stays null.
        /// </summary>
        private void LoadHomepage(String sid, RegistryKey sidKey)
        {
            if (!UserProfile.DefaultWebBrowserForSID(sid).Equals("IEXPLORE.EXE"))
                return;

            RegistryKey IEMainSubKey = sidKey.OpenSubKey("Software\\Microsoft\\Internet Explorer\\Main");
            if (IEMainSubKey == null)
                return;

            // A missing Start Page value also leaves browserHomepage null.
            this.browserHomepage = (String)IEMainSubKey.GetValue("Start Page", null);
            IEMainSubKey.Close();
        }

        /// <summary>
        /// Each accessibility flag is only ever set to true here, so it stays false unless a
        /// matching setting is found.
        /// </summary>
        private void LoadUniversalAccess(String shortname, String sid, RegistryKey sidKey)
        {
            // Whether the SID belongs to the process owner is passed to the native high contrast
            // check below.
            bool isLoggedInUserOrProcessOwner = SystemProfiler.IsProcessOwner(sid);

            RegistryKey accesibilitySubKey = sidKey.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\Accessibility");
            RegistryKey  soundSentrySubKey = sidKey.OpenSubKey("Control Panel\\Accessibility\\SoundSentry");
            
            if (accesibilitySubKey != null)
            {
                String configuration = (String)accesibilitySubKey.GetValue("Configuration", "");
                // Configuration is a comma-separated list. An absent value becomes an empty
                // string, whose split yields one empty entry that matches nothing.
                String[] configurationBreakdown = configuration.Split(new[] { ',' });
                
                foreach (String s in configurationBreakdown)
                {
                    // Entries are compared case-insensitively: "magnifierpane" enables zoom and
                    // "narrator" marks VoiceOver active, while other entries are ignored.
                    if (s.Equals("magnifierpane", StringComparison.CurrentCultureIgnoreCase))
                        this.screenZoomIsEnabled = true;
                    else if (s.Equals("narrator", StringComparison.CurrentCultureIgnoreCase))
                        this.voiceOverIsActive = true;
                }
                accesibilitySubKey.Close();
            }

            // High contrast comes from native code rather than from the registry keys opened here.
            this.highContrastIsActive = SMNativeUtils.SMNativeUtilities.IsHighContrastEnabled(isLoggedInUserOrProcessOwner, sid);

            if (soundSentrySubKey != null)
            {
                String sentryFlags = (String)soundSentrySubKey.GetValue("Flags", "0");
                // Only bit 0 of Flags is tested: "3" gives 3 & 1 = 1 and turns the flash on, while
                // "2" gives 0 and leaves it off.
                if((Convert.ToInt32(sentryFlags) & 1) != 0)
                    this.flashScreenForAlertSound = true;
                soundSentrySubKey.Close();
            }
        }

        /// <summary>
        /// Reads parental controls from HKEY_LOCAL_MACHINE under the user's SID. It stops at the
        /// first missing key or disabled switch, so later fields keep their defaults. Each child
        /// key is opened before its parent is closed.
        /// </summary>
        private void LoadParentalControls(String sid)
        {
            String parentalControlsPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Parental Controls\\Users\\" + sid;
            RegistryKey parentalControlsKey = Registry.LocalMachine.OpenSubKey(parentalControlsPath);
            if (parentalControlsKey == null)
                return;

            Int32 isParentalControlsOn = Convert.ToInt32(parentalControlsKey.GetValue("Parental Controls On", 0));
            // Zero or a missing value means controls are off, and nothing else is read.
            if (isParentalControlsOn == 0)
            {
                parentalControlsKey.Close();
                return;
            }

            // Woo Parental Controls are enabled!
            this.parentalControlsEnabled = true;

            // Check and load protected content facitors
            RegistryKey webParentalControlsKey = parentalControlsKey.OpenSubKey("Web");
            parentalControlsKey.Close();
            if (webParentalControlsKey == null)
                return;

            Int32 isWebFilteringOn = Convert.ToInt32(webParentalControlsKey.GetValue("Filter On", 0));
            // Any nonzero Filter On value turns web filtering on.
            this.filterWebContent = isWebFilteringOn == 0 ? false : true;

            if (this.filterWebContent)
            {
                // Only filter level 1 means whitelist-only browsing; a missing level defaults to
                // 3, which leaves it off.
                Int32 webFilterLevel = Convert.ToInt32(webParentalControlsKey.GetValue("Filter Level", 3));
                if (webFilterLevel == 1)
                    this.shouldOnlyAllowWhitelistedSites = true;
            }

            // The overrides key where they store their whitelist/blacklist sites
            RegistryKey webFilterOverridesKey = webParentalControlsKey.OpenSubKey("Overrides");
            webParentalControlsKey.Close();
            if (webFilterOverridesKey == null)
                return;

            // Each value name is a site entry, and its data says which list it belongs to.
            String[] overridesSlugNames = webFilterOverridesKey.GetValueNames();
            foreach (String overrideSlug in overridesSlugNames)
            {
                // Data that converts to anything other than 1 or 2 is logged and the site is
                // skipped.
                Int32 isWhiteListedSite = Convert.ToInt32(webFilterOverridesKey.GetValue(overrideSlug));
                if (isWhiteListedSite == 1)
                    this.webFilterWhitelist.Add(overrideSlug);
                else if (isWhiteListedSite == 2)
                    this.webFilterBlacklist.Add(overrideSlug);
                else
                    SMLogging.Log("Found unknown value in parental control white / blacklist: {0}", isWhiteListedSite);
            }
            webFilterOverridesKey.Close();
        }
        #endregion

        public virtual void CleanUp()
        {
        }

        #region Mappings
        /// <summary>
        /// Lowercase alias lists of language abbreviations and names, each mapped to one tag.
        /// LoadLanguage lowercases its input before scanning. Several lists share one result, so
        /// "enc" and "enz" both give "en".
        /// </summary>
        private static Dictionary<List<String>, String> sLanguageStringMapping = new Dictionary<List<String>, String>()
        {
            { new List<String>() { "chs", "chinese", "chinese-simplified" }, "zh_CN"},
            { new List<String>() { "cht", "chinese-traditional" }, "zh_TW"},
            { new List<String>() { "csy", "czech" }, "cs"},
            { new List<String>() { "dan", "danish" }, "da"},
            { new List<String>() { "nld", "dutch" }, "nl"},
            { new List<String>() { "nlb", "belgian", "dutch-belgian" }, "nl_BE"},
            { new List<String>() { "english" }, "en"},
            { new List<String>() { "ena", "australian", "english-aus" }, "en_AU"},
            { new List<String>() { "enc", "canadian", "english-can" }, "en"},
            { new List<String>() { "enz", "english-nz" }, "en"},
            { new List<String>() { "eng", "english-uk", "uk" }, "en_GB"},
            { new List<String>() { "enu", "american", "american english", "american-english", "english-american", "english-us", "english-usa", "us", "usa" }, "en_US"},
            { new List<String>() { "fin", "finnish" }, "fi"},
            { new List<String>() { "fra", "french" }, "fr"},
            { new List<String>() { "frb", "french-belgian" }, "fr"},
            { new List<String>() { "frc", "french-canadian" }, "fr_CA"},
            { new List<String>() { "frs", "french-swiss" }, "fr_CH"},
            { new List<String>() { "deu", "german" }, "de"},
            { new List<String>() { "dea", "german-austrian" }, "de_AT"},
            { new List<String>() { "des", "german-swiss", "swiss" }, "de_CH"},
            { new List<String>() { "ell", "greek" }, "el"},
            { new List<String>() { "hun", "hungarian" }, "hu"},
            { new List<String>() { "isl", "icelandic" }, "is"},
            { new List<String>() { "ita", "italian" }, "it"},
            { new List<String>() { "its", "italian-swiss" }, "it"},
            { new List<String>() { "jpn", "japanese" }, "ja"},
            { new List<String>() { "kor", "korean" }, "ko"},
            { new List<String>() { "nor", "norwegian-bokmal", "non", "norwegian-nynorsk", "norwegian" }, "no"},
            { new List<String>() { "plk", "polish" }, "pl"},
            { new List<String>() { "ptg", "portuguese" }, "pt_PT"},
            { new List<String>() { "ptb", "portuguese-brazil" }, "pt"},
            { new List<String>() { "rus", "russian" }, "ru"},
            { new List<String>() { "sky", "slovak" }, "sk"},
            { new List<String>() { "esp", "spanish" }, "es"},
            { new List<String>() { "esm", "spanish-mexican" }, "es"},
            { new List<String>() { "esn", "spanish-modern" }, "es"},
            { new List<String>() { "sve", "swedish" }, "sv"},
            { new List<String>() { "trk", "turkish" }, "tr"},
            { new List<String>() { "ara", "arabic" }, "ar"},
        };

        /// <summary>
        /// Maps numeric locale ids, as masked to 16 bits in LoadLocale, to underscore-style names.
        /// Several ids can share a name, and ids not listed leave LoadLocale on "en_US".
        /// </summary>
        private static Dictionary<UInt32, String> sLocaleStringMapping = new Dictionary<UInt32, String>()
        {
            { 0x436, "af_ZA" },
            { 0x41C, "sq_AL" },
            { 0x484, "gsw_FR" },
            { 0x45e, "am_ET" },
            { 0x1401, "ar_DZ" },
            { 0x3C01, "ar_BH" },
            { 0x0c01, "ar_EG" },
            { 0x801, "ar_IQ" },
            { 0x2c01, "ar_JO" },
            { 0x3401, "ar_KW" },
            { 0x3001, "ar_LB" },
            { 0x1001, "ar_LY" },
            { 0x1801, "ar_MA" },
            { 0x2001, "ar_OM" },
            { 0x4001, "ar_QA" },
            { 0x0401, "ar_SA" },
            { 0x2801, "ar_SY" },
            { 0x1c01, "ar_TN" },
            { 0x3801, "ar_AE" },
            { 0x2401, "ar_YE" },
            { 0x42B, "hy_AM" },
            { 0x44d, "as_IN" },
            { 0x82c, "az_AZ" },
            { 0x42c, "az_AZ" },
            { 0x46d, "ba_RU" },
            { 0x42D, "eu_ES" },
            { 0x423, "be_BY" },
            { 0x445, "bn_BD" },
            { 0x781A, "bs_BA" },
            { 0x201A, "bs_BA" },
            { 0x141A, "bs_BA" },
            { 0x47e, "br_FR" },
            { 0x0402, "bg_BG" },
            { 0x403, "ca_ES" },
            { 0xC04, "zh_HK" },
            { 0x1404, "zh_MO" },
            { 0x1004, "zh_SG" },
            { 0x004, "zh_CN" },
            { 0x7C04, "zh_TW" },
            { 0x483, "co_FR" },
            { 0x101A, "hr_BA" },
            { 0x41A, "hr_HR" },
            { 0x405, "cs_CZ" },
            { 0x406, "da_DK" },
            { 0x048c, "prs_AF" },
            { 0x465, "dv_MV" },
            { 0x813, "nl_BE" },
            { 0x413, "nl_NL" },
            { 0xc09, "en_AU" },
            { 0x2809, "en_BZ" },
            { 0x1009, "en_CA" },
            { 0x2409, "en_029" },
            { 0x4009, "en_IN" },
            { 0x1809, "en_IE" },
            { 0x2009, "en_JM" },
            { 0x4409, "en_MY" },
            { 0x1409, "en_NZ" },
            { 0x3409, "en_PH" },
            { 0x4809, "en_SG" },
            { 0x1c09, "en_SA" },
            { 0x2C09, "en_TT" },
            { 0x0809, "en_GB" },
            { 0x0409, "en_US" },
            { 0x3009, "en_ZW" },
            { 0x425, "et_EE" },
            { 0x438, "fo_FO" },
            { 0x464, "fil_PH" },
            { 0x040b, "fi_FI" },
            { 0x080C, "fr_BE" },
            { 0x0C0C, "fr_CA" },
            { 0x040C, "fr_FR" },
            { 0x140C, "fr_LU" },
            { 0x180C, "fr_MC" },
            { 0x100C, "fr_CH" },
            { 0x462, "fy_NL" },
            { 0x456, "gl_ES" },
            { 0x437, "ka_GE" },
            { 0x0C07, "de_AT" },
            { 0x407, "de_DE" },
            { 0x1407, "de_LI" },
            { 0x1007, "de_LU" },
            { 0x807, "de_CH" },
            { 0x408, "el_GR" },
            { 0x46F, "kl_GL" },
            { 0x447, "gu_IN" },
            { 0x468, "ha_NG" },
            { 0x40D, "he_IL" },
            { 0x439, "hi_IN" },
            { 0x040E, "hu_HU" },
            { 0x40F, "is_IS" },
            { 0x470, "ig_NG" },
            { 0x421, "id_ID" },
            { 0x085d, "iu_CA" },
            { 0x045d, "iu_CA" },
            { 0x083c, "ga_IE" },
            { 0x434, "xh_ZA" },
            { 0x435, "zu_ZA" },
            { 0x410, "it_IT" },
            { 0x810, "it_CH" },
            { 0x411, "ja_JP" },
            { 0x44b, "kn_IN" },
            { 0x043F, "kk_KZ" },
            { 0x453, "kh_KH" },
            { 0x486, "qut_GT" },
            { 0x487, "rw_RW" },
            { 0x457, "kok_IN" },
            { 0x412, "ko_KR" },
            { 0x440, "ky_KG" },
            { 0x454, "lo_LA" },
            { 0x426, "lv_LV" },
            { 0x427, "lt_LT" },
            { 0x082e, "dsb_DE" },
            { 0x46e, "lb_LU" },
            { 0x42F, "mk_MK" },
            { 0x083e, "ms_BN" },
            { 0x043e, "ms_MY" },
            { 0x44c, "ml_IN" },
            { 0x43a, "mt_MT" },
            { 0x481, "mi_NZ" },
            { 0x047a, "arn_CL" },
            { 0x44e, "mr_IN" },
            { 0x047c, "moh_CA" },
            { 0x450, "mn_MN" },
            { 0x0850, "mn_MN" },
            { 0x461, "ne_NP" },
            { 0x414, "no_NO" },
            { 0x814, "no_NO" },
            { 0x482, "oc_FR" },
            { 0x448, "or_IN" },
            { 0x463, "ps_AF" },
            { 0x429, "fa_IR" },
            { 0x415, "pl_PL" },
            { 0x816, "pt_PT" },
            { 0x416, "pt_BR" },
            { 0x446, "pa_IN" },
            { 0x046B, "quz_BO" },
            { 0x086B, "quz_EC" },
            { 0x0C6B, "quz_PE" },
            { 0x418, "ro_RO" },
            { 0x417, "rm_CH" },
            { 0x419, "ru_RU" },
            { 0x243B, "smn_FI" },
            { 0x103B, "smj_NO" },
            { 0x143B, "smj_SE" },
            { 0x0C3B, "se_FI" },
            { 0x043B, "se_NO" },
            { 0x083B, "se_SE" },
            { 0x203B, "sms_FI" },
            { 0x183B, "sma_NO" },
            { 0x1C3B, "sma_SE" },
            { 0x44F, "sa_IN" },
            { 0x7C1A, "sr" },
            { 0x1C1A, "sr_BA" },
            { 0x181A, "sr_BA" },
            { 0xC1A, "sr_CS" },
            { 0x081A, "sr_CS" },
            { 0x46C, "nso_ZA" },
            { 0x432, "tn_ZA" },
            { 0x45B, "si_LK" },
            { 0x041B, "sk_SK" },
            { 0x424, "sl_SI" },
            { 0x2C0A, "es_AR" },
            { 0x400A, "es_BO" },
            { 0x340A, "es_CL" },
            { 0x240A, "es_CO" },
            { 0x140A, "es_CR" },
            { 0x1C0A, "es_DO" },
            { 0x300A, "es_EC" },
            { 0x440A, "es_SV" },
            { 0x100A, "es_GT" },
            { 0x480A, "es_HN" },
            { 0x080A, "es_MX" },
            { 0x4C0A, "es_NI" },
            { 0x180A, "es_PA" },
            { 0x3C0A, "es_PY" },
            { 0x280A, "es_PE" },
            { 0x500A, "es_PR" },
            { 0x0C0A, "es_ES" },
            { 0x040A, "es_ES" },
            { 0x540A, "es_US" },
            { 0x380A, "es_UY" },
            { 0x200A, "es_VE" },
            { 0x441, "sw_KE" },
            { 0x081D, "sv_FI" },
            { 0x041D, "sv_SE" },
            { 0x45A, "syr_SY" },
            { 0x428, "tg_TJ" },
            { 0x085F, "tzm_DZ" },
            { 0x449, "ta_IN" },
            { 0x444, "tt_RU" },
            { 0x44A, "te_IN" },
            { 0x041E, "th_TH" },
            { 0x451, "bo_CN" },
            { 0x041F, "tr_TR" },
            { 0x442, "tk_TM" },
            { 0x422, "uk_UA" },
            { 0x042e, "hsb_DE" },
            { 0x0820, "ur_IN" },
            { 0x0420, "ur_PK" },
            { 0x480, "ug_CN" },
            { 0x843, "uz_UZ" },
            { 0x443, "uz_UZ" },
            { 0x42A, "vi_VN" },
            { 0x452, "cy_GB" },
            { 0x488, "wo_SN" },
            { 0x485, "sah_RU" },
            { 0x478, "ii_CN" },
            { 0x046A, "yo_NG" },
        };
        #endregion
    }
}
