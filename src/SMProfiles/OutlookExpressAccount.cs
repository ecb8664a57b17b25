/*
 * Reads one Outlook Express mail account from a user's registry hive under Internet Account
 * Manager\Accounts and fills the inherited MailAccount fields for incoming IMAP or POP3 and
 * outgoing SMTP. It can then turn that account's locally stored POP3 messages into archive file
 * entries. InitWithSIDAndAccountNumber must run first: it picks the incoming loader by value names
 * and records the email address in sVendedOLOEAddresses. For POP3 it also copies default folder
 * paths from the OEManager shared manager. PopulateFiles later hands that address list to the
 * manager's CreateMap and wraps each of the account's messages as an emlx entry with an encoded
 * archive URL. CriticalConflictName reports Outlook Express as a conflict when its process is
 * running or the shared manager is unavailable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SMArchives;
using Microsoft.Win32;
using SMOESupport;
using SMProfiles.Resources;
using SMUtilities;

namespace SMProfiles
{
    public class OutlookExpressAccount : MailAccount
    {
        public OutlookExpressAccount(string shortname) : base(shortname)
        {}

        /// <summary>
        /// Returns the localized Outlook Express name when a process named msimn is running
        /// (compared after ToLower) or when OEManager.SharedManager returns null; otherwise returns
        /// null.
        /// </summary>
        public static string CriticalConflictName()
        {
            // Check Outlook Express.
            foreach (Process process in Process.GetProcesses())
                if (process.ProcessName.ToLower().Equals("msimn")) return Localizable.OUTLOOK_EXPRESS;
            OEManager oem = OEManager.SharedManager();
            return oem == null ? Localizable.OUTLOOK_EXPRESS : null;
        }

        public static string RecommendedConflictName()
        {
            return null;
        }

        /// <summary>
        /// Opens HKEY_USERS\&lt;sid&gt;\Software\Microsoft\Internet Account
        /// Manager\Accounts\&lt;accountNumber&gt; and returns false if the connection type is not
        /// mail, the type is neither IMAP nor POP3, or any loader or read throws. Every failure
        /// path after the open closes the key before returning. _files is created first, so it
        /// exists as an empty list even when loading fails.
        /// </summary>
        public bool InitWithSIDAndAccountNumber(string sid, string accountNumber)
        {
            _files = new LinkedList<SMFile>();

            RegistryKey baseKey = Registry.Users;
            RegistryKey accountKey = null;
            try
            {
                string newKeyName = sid + @"\Software\Microsoft\Internet Account Manager\Accounts\" + accountNumber;
                accountKey = baseKey.OpenSubKey(newKeyName);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Could not read account key: ", e);
                return false;
            }

            try
            {
                accountSource = MailAccountSource.OutlookExpress5;

                // A missing value defaults to 0, which fails the mail check below. A value that is
                // not a DWORD makes the cast throw, and the outer catch turns that into false.
                int connectionType = (int)accountKey.GetValue("Connection Type", 0);
                
                const int ACCT_TYPE_MAIL = 0x03;
                bool dRet = true;

                if (connectionType != ACCT_TYPE_MAIL)
                {
                    Console.Out.WriteLine("Invalid Connection Type");
                    accountKey.Close();
                    return false;
                }

                accountName = (string) accountKey.GetValue("Account Name", null);
                // The type comes from which value names the key holds, not from a stored type
                // field; an Error result reaches the default case and fails.
                accountType = AccountTypeFromKey(accountKey);

                switch (accountType)
                {
                    case MailAccountType.IMAP:
                    {
                        dRet = LoadIMAPSettings(accountKey);
                        break;
                    }
                    case MailAccountType.POP3:
                    {
                        dRet = LoadPOP3Settings(accountKey);
                        break;
                    }
                    default:
                        Console.Out.WriteLine("Exception: e");
                        accountKey.Close();
                        return false;
                }

                if (dRet == false)
                {
                    accountKey.Close();
                    return false;
                }

                // SMTP must load after the incoming settings, because UseIMAPOrPopSettings and an
                // empty SMTP user name copy from incomingAuthentication and incomingUsername.
                dRet = LoadSMTPSettings(accountKey);

                if (dRet == false)
                {
                    accountKey.Close();
                    return false;
                }

            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Exception: ", e);
                if (accountKey != null) accountKey.Close();
                return false;
            }
            
            accountKey.Close();

            // The address is added once and duplicates are skipped. PopulateFiles passes this
            // whole list to CreateMap.
            if (sVendedOLOEAddresses == null) sVendedOLOEAddresses = new List<string>();
            if (!sVendedOLOEAddresses.Contains(EmailAddress())) sVendedOLOEAddresses.Add(EmailAddress());

            // Get the default inbox and outbox, when the store opens.
            if (accountType == MailAccountType.POP3 && OEManager.SharedManager() != null)
            {
                // The default folder names are mapped first, and then each default box path is
                // copied from the manager; IMAP accounts leave these paths unset here.
                OEManager manager = OEManager.SharedManager();
                manager.MapDefaultFolderNames();
                defaultInboxPath = manager.InboxPath();
                defaultDraftboxPath = manager.DraftboxPath();
                defaultJunkboxPath = manager.JunkboxPath();
                defaultOutboxPath = manager.OutboxPath();
                defaultSentboxPath = manager.SentboxPath();
                defaultTrashboxPath = manager.TrashboxPath();
            }

            return true;
        }

        public override string GetSourceMailClientName()
        {
            return "Outlook Express Accounts";
        }

        /// <summary>
        /// For example, account name Work with type POP3 gives the localized FROM_OUTLOOK_EXPRESS
        /// text for Work followed by " (POP3)", using the enum member name.
        /// </summary>
        public override string DisplayName()
        {
            return String.Format(Localizable.FROM_OUTLOOK_EXPRESS, accountName) + String.Format(" ({0})", accountType);
        }

        #region Private Methods
        /// <summary>
        /// Scans value names in the order the registry returns them and stops at the first name
        /// containing "IMAP" or "POP3" (case-sensitive). For example, "POP3 Server" yields POP3,
        /// and a key with neither gives MailAccountType.Error.
        /// </summary>
        private MailAccountType AccountTypeFromKey(RegistryKey key)
        {
            string[] valueNames = key.GetValueNames();
            MailAccountType ret = MailAccountType.Error;

            foreach (string valueName in valueNames)
            {
                if (valueName.Contains("IMAP"))
                {
                    ret = MailAccountType.IMAP;
                    break;
                }
                else if (valueName.Contains("POP3"))
                {
                    ret = MailAccountType.POP3;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Any read or cast exception returns false, which makes InitWithSIDAndAccountNumber abort.
        /// </summary>
        private bool LoadPOP3Settings(RegistryKey key)
        {
            try
            {
                incomingMailServer = (string)key.GetValue("POP3 Server", null);
                incomingUsername = (string)key.GetValue("POP3 User Name", null);

                int security = (int)key.GetValue("POP3 Secure Connection", 0);
                // Any nonzero value turns SSL on, while zero leaves incomingUseSSL at its earlier
                // value.
                if (security != 0) incomingUseSSL = true;

                // Convert.ToBoolean treats any nonzero stored number as true.
                leaveMailOnServer = Convert.ToBoolean(key.GetValue("Leave Mail On Server", 0));
                expireMail = Convert.ToBoolean(key.GetValue("Remove When Expired", 0));
                daysUntilExpiration = (int)key.GetValue("Expire Days", 0);

                int port = (int)key.GetValue("POP3 Port", -1);
                // The port is stored only when it is present and non-standard. For example, 110 or
                // 995 leaves incomingPort untouched, while 1100 sets it.
                if (port != -1 && port != 110 && port != 995)
                    incomingPort = port;


                // Only SicilySetting.Sicily maps to NTLM; every other stored number becomes None
                // here.
                SicilySetting authType = (SicilySetting)key.GetValue("POP3 Use Sicily", 0);
                switch (authType)
                {
                    case SicilySetting.Sicily:
                        incomingAuthentication = MailAuthenticationMethod.NTLM;
                        break;
                    default:
                        incomingAuthentication = MailAuthenticationMethod.None;
                        break;
                }

                // Any non-null user name, even an empty one, upgrades None to Password. NTLM is
                // kept as it is.
                if (incomingUsername != null && incomingAuthentication == MailAuthenticationMethod.None)
                    incomingAuthentication = MailAuthenticationMethod.Password;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Exception Thrown POP3 Settings ", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Follows the same steps as LoadPOP3Settings with IMAP value names, and also reads polling
        /// and the root folder.
        /// </summary>
        private bool LoadIMAPSettings(RegistryKey key)
        {
            try
            {
                incomingMailServer = (string)key.GetValue("IMAP Server", null);
                incomingUsername = (string)key.GetValue("IMAP User Name", null);

                int security = (int)key.GetValue("IMAP Secure Connection", 0);
                if (security != 0) incomingUseSSL = true;

                int port = (int)key.GetValue("IMAP Port", -1);
                // Ports 143 and 993 leave incomingPort unset, as does a missing value.
                if (port != -1 && port != 143 && port != 993)
                    incomingPort = port;

                int activeSync = (int)key.GetValue("IMAP Polling", 0);
                // A nonzero IMAP Polling value turns on checkForNewMail; zero leaves it as it was.
                if (activeSync != 0) checkForNewMail = true;

                rootIMAPFolder = (string)key.GetValue("IMAP Root Folder", null);

                SicilySetting authType = (SicilySetting)key.GetValue("IMAP Use Sicily", 0);
                switch (authType)
                {
                    case SicilySetting.Sicily:
                        incomingAuthentication = MailAuthenticationMethod.NTLM;
                        break;
                    default:
                        incomingAuthentication = MailAuthenticationMethod.None;
                        break;
                }

                if (incomingUsername != null && incomingAuthentication == MailAuthenticationMethod.None)
                    incomingAuthentication = MailAuthenticationMethod.Password;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Exception Thrown IMAP Settings ", e);
                return false;
            }
            return true;
        }

        private bool LoadSMTPSettings(RegistryKey key)
        {
            try
            {
                emailAddress = (string)key.GetValue("SMTP Email Address", null);
                displayName = (string)key.GetValue("SMTP Display Name", null);
                outgoingMailServer = (string)key.GetValue("SMTP Server", null);
                outgoingMailUsername = (string)key.GetValue("SMTP User Name", null);

                int security = (int)key.GetValue("SMTP Secure Connection", 0);
                if (security != 0) outgoingUseSSL = true;

                int port = (int)key.GetValue("SMTP Port", -1);
                // A missing value or port 25, 465 or 587 leaves outgoingPort unset; for example,
                // 2525 is stored.
                if (port != -1 && port != 25 && port != 465 &&
                    port != 587)
                {
                    outgoingPort = port;
                }

                SicilySetting authType = (SicilySetting)key.GetValue("SMTP Use Sicily", 0);
                switch (authType)
                {
                    case SicilySetting.Sicily:
                        outgoingAuthentication = MailAuthenticationMethod.NTLM;
                        break;
                    case SicilySetting.UseIMAPOrPopSettings:
                        // Copies whatever the incoming loader chose, so that loader has to run
                        // before this one.
                        outgoingAuthentication = incomingAuthentication;
                        break;
                    default:
                        outgoingAuthentication = MailAuthenticationMethod.None;
                        break;
                }

                // An empty SMTP user name falls back to the incoming user name. A null one stays
                // null and does not trigger Password below.
                if (outgoingMailUsername != null && outgoingMailUsername.Equals("")) outgoingMailUsername = incomingUsername;
                if (outgoingMailUsername != null && outgoingAuthentication == MailAuthenticationMethod.None)
                    outgoingAuthentication = MailAuthenticationMethod.Password;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("SMTP Read Failure: ", e);
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// _populated is set before any work, so a second call returns immediately even if the
        /// manager was unavailable or cancel was raised. Only POP3 accounts add files; IMAP
        /// accounts leave _files empty.
        /// </summary>
        public override void PopulateFiles(ref bool cancel)
        {
            if (_populated) return;
            _populated = true;

            if (accountType == MailAccountType.POP3)
            {
                OEManager manager = OEManager.SharedManager();
                if (manager == null)
                {
                    SMLogging.Log("Omitting Outlook Express messages due to inaccessibility");
                    return;
                }
                manager.SetScrapeUIDL(true);
                // The map is built from every address in the list, and then only the messages for
                // this account's address are taken.
                manager.CreateMap(sVendedOLOEAddresses, ref cancel);

                LinkedList<OEMessage> messages = manager.AllMessagesForEmail(EmailAddress());
                if (messages != null)
                {
                    // Every entry from this account shares the same tags: "mail", the source enum
                    // name and the account name.
                    string[] tags = { "mail", accountSource.ToString(), accountName };
                    foreach (OEMessage message in messages)
                    {
                        var oeFile = new SMOEFile(message);
                        var oeTextFile = new WindowsTextFile(oeFile);
                        // For example, parent folder Inbox and text file name msg1 give
                        // "Inbox/msg1.emlx".
                        string overridePath = message.GetParentFolderPath() + "/" + oeTextFile.GetName() + ".emlx";
                        string urlString = SMFile.EncodedArchiveURLString(ownerShortname, tags, overridePath);
                        _files.AddLast(new SMEmlxFile(oeTextFile, message.GetAttributes(), message.GetRemoteID(), urlString));
                    }
                }
            }
        }
    }
}
