/*
 * Shared vocabulary for profile data: enums classifying bookmarks, calendars, contacts, mail
 * accounts and their connection settings, plus an interface for objects that expose attributes and
 * a file list filled by a separate call. The bookmark and calendar enums are internal to the
 * assembly; the rest are public.
 */
using System.Collections.Generic;
using SMArchives;

namespace SMProfiles
{
    internal enum BookmarkDictionaryType
    {
        List = 0,
        Url = 1
    }

    internal enum CalendarType
    {
        Gregorian = 0,
        JapanImperial = 1,
        Taiwan = 2,
        KoreanTangun = 3,
        HijriLunar = 4,
        Thai = 5,
        Hebrew = 6,
        UmAlQura = 7
    }

    public enum ContactEntryType
    {
        SingleValue = 0,
        MultiValue = 1
    }

    public enum ContactType
    {
        /// <summary>
        /// Error is the zero member here, as in the mail account source and type enums, so an
        /// unassigned field of these types reads as Error rather than a real kind.
        /// </summary>
        Error = 0,
        WindowsAddressBook = 1,
        WindowsContact = 2,
        Outlook = 3
    }

    public interface IBackingObject
    {
        Dictionary<string, object> Attributes();
        LinkedList<SMFile> Files();
        /// <summary>
        /// cancel is passed by reference, so caller and implementation share one flag for the whole
        /// call.
        /// </summary>
        void PopulateFiles(ref bool cancel);
        void CleanUp();
    }

    public enum MailAccountSource
    {
        Error = 0,
        OutlookExpress5 = 1,
        WindowsMail = 2,
        WindowsLiveMail = 3,
        Outlook = 4,
        Orphanage = 5
    }

    public enum MailAccountType
    {
        Error = 0,
        POP3 = 1,
        IMAP = 2,
        Exchange = 3
    }

    public enum MailAuthenticationMethod
    {
        None = 0,
        Password = 1,
        NTLM = 2,
        SPA = 3
    }

    public enum MailSecureConnectionType
    {
        None = 0,
        SSL = 1,
        TLS = 2,
        Auto = 3
    }

    public enum SicilySetting
    {
        None = 0,
        Sicily = 1,
        UseIMAPOrPopSettings = 2,
        UseSMTPSetting = 3
    }
}
