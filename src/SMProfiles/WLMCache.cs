/*
 * Indexes .eml files found under a mail store directory into lists keyed by folder name, pairing
 * each file path with a derived export folder path. MapFilesAtPath walks each top-level
 * subdirectory and matches its name against the well-known folder names. It hands the folder to
 * the recursive MapFilesAtPathWithRole, which fills wlmEmailMap with one entry per directory
 * visited. The per-folder properties and AllMessages read that map afterwards, so they only have
 * content once mapping has run. A cancel flag passed by reference lets the caller stop the walk
 * between files.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SMProfiles
{
    /// <summary>
    /// Immutable pair of the message file on disk and its derived folder path, such as
    /// "Inbox.mbox/Messages".
    /// </summary>
    internal class WLMessage
    {
        public WLMessage(String realFilePath, String folderPath)
        {
            this.realFilePath = realFilePath;
            this.folderPath = folderPath;
        }

        public String RealFilePath { get { return realFilePath; } }
        public String FolderPath { get { return folderPath; } }

        private String realFilePath = null;
        private String folderPath = null;
    }

    /// <summary>
    /// targetAddress is read only when building log lines.
    /// </summary>
    internal class WindowsLiveMailCache
    {
        public WindowsLiveMailCache(String targetAddress)
        {
            wlmEmailMap = new Dictionary<String, LinkedList<WLMessage>>();
            orphanedMessages = new LinkedList<WLMessage>();
            this.targetAddress = targetAddress;
        }

        public static String DefaultInboxName { get { return sDefaultInboxName; } }
        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException when no folder with exactly this name
        /// was mapped, and the same holds for the other folder properties below.
        /// </summary>
        public IEnumerable<WLMessage> InboxMessages { get { return wlmEmailMap[sDefaultInboxName]; } }

        public static String DefaultDraftsName { get { return sDefaultDraftsName; } }
        public IEnumerable<WLMessage> DraftMessages { get { return wlmEmailMap[sDefaultDraftsName]; } }

        public static String DefaultOutboxName { get { return sDefaultOutboxName; } }
        public IEnumerable<WLMessage> OutboxMessages { get { return wlmEmailMap[sDefaultOutboxName]; } }

        public static String DefaultSentItemsName { get { return sDefaultSentItemsName; } }
        public IEnumerable<WLMessage> SentMessages { get { return wlmEmailMap[sDefaultSentItemsName]; } }

        public static String DefaultJunkEmailName { get { return sDefaultJunkEmailName; } }
        public IEnumerable<WLMessage> JunkMessages { get { return wlmEmailMap[sDefaultJunkEmailName]; } }

        public static String DefaultDeletedItemsName { get { return sDefaultDeletedItemsName; } }
        public IEnumerable<WLMessage> DeletedMessages { get { return wlmEmailMap[sDefaultDeletedItemsName]; } }

        public IEnumerable<WLMessage> AllMessages
        {
            get
            {
                // A fresh list is built on every read: all mapped folders in the dictionary's
                // enumeration order, then orphanedMessages. Changes to the returned list do not
                // affect the cache.
                LinkedList<WLMessage> outList = new LinkedList<WLMessage>();
                foreach (String folder in wlmEmailMap.Keys)
                {
                    foreach (WLMessage message in wlmEmailMap[folder])
                    {
                        outList.AddLast(message);
                    }
                }
                foreach (WLMessage message in orphanedMessages)
                {
                    outList.AddLast(message);
                }
                return outList;
            }
        }

        /// <summary>
        /// Only direct subdirectories of rootFolder are examined here, so files lying directly in
        /// rootFolder are not mapped.
        /// </summary>
        public void MapFilesAtPath(String rootFolder, ref Boolean cancel)
        {
            String[] folders = Directory.GetDirectories(rootFolder);
            foreach (String folder in folders)
            {
                // The last backslash-separated segment becomes the key, so "C:\Store\Inbox" gives
                // "Inbox". If no backslash is found past index 0, the whole path is used.
                int lastSlash = folder.LastIndexOf('\\');
                String name;
                if (lastSlash > 0)
                {
                    name = folder.Substring(lastSlash + 1);
                }
                else
                {
                    name = folder;
                }
                Boolean mapped = false;
                // The match is exact and case-sensitive, so a folder named "inbox" falls through
                // to the Other role under its own name.
                foreach (String known in sDefaultFolders.Keys)
                {
                    if (name.Equals(known))
                    {
                        MapFilesAtPathWithRole(folder, name, sDefaultFolders[known], ref cancel);
                        mapped = true;
                        // The count covers only the top-level entry, because subfolders are stored
                        // under their own keys such as "Inbox/Work".
                        SMUtilities.SMLogging.Log("WLMCache mapped {0} messages for {1}'s {2} folder", wlmEmailMap[name].Count, targetAddress, known);
                        break;
                    }
                }
                if (mapped) { continue; }
                MapFilesAtPathWithRole(folder, name, sDefaultFolders[sNonspecialItemsName], ref cancel);
                SMUtilities.SMLogging.Log("WLMCache mapped {0} messages for {1}'s {2} folder", wlmEmailMap[name].Count, targetAddress, name);
            }
        }

        /// <summary>
        /// Adds a list for folderName and collects the .eml files directly in subDir. It then
        /// recurses into each subdirectory with the key extended by "/" and that subdirectory's
        /// name, passing folderRole along unchanged. Dictionary.Add throws ArgumentException if
        /// folderName is already a key.
        /// </summary>
        private void MapFilesAtPathWithRole(String subDir, String folderName, WLMFolderTypeMembers folderRole, ref Boolean cancel)
        {
            String[] wlmFiles;
            wlmFiles = Directory.GetFiles(subDir, "*.eml");
            wlmEmailMap.Add(folderName, new LinkedList<WLMessage>());
            foreach (String messagePath in wlmFiles)
            {
                // Checked before each file. Once it is set, this call returns without visiting its
                // subfolders, though callers' loops still start later calls.
                if (cancel)
                    return;
                try
                {
                    // For example, the key "Inbox/Work" gives the FolderPath
                    // "Inbox/Work.mbox/Messages".
                    String newFolderName = folderName + ".mbox";
                    String newFolderPath = newFolderName + "/Messages";
                    WLMessage msg = new WLMessage(messagePath, newFolderPath);
                    wlmEmailMap[folderName].AddLast(msg);
                }
                catch (Exception e)
                {
                    SMUtilities.SMLogging.Log("WLMCache unable to map file {0}/{1}: {2}", folderName, messagePath, e);
                }
            }
            String[] dirs = Directory.GetDirectories(subDir);
            foreach (String subfolder in dirs)
            {
                try
                {
                    // Any exception from a subfolder, such as a duplicate key or an unreadable
                    // directory, is swallowed so the sibling folders are still mapped.
                    MapFilesAtPathWithRole(subfolder, folderName + "/" + Path.GetFileName(subfolder), folderRole, ref cancel);
                }
                catch {}
            }
        }

        /// <summary>
        /// Bit flags: SendersAndReceivers equals Senders | Receivers.
        /// </summary>
        private enum WLMFolderTypeMembers
        {
            Senders = 0x1,
            Receivers = 0x2,
            SendersAndReceivers = 0x3,
            Unknown = 0x4
        }

        private static String sDefaultInboxName = "Inbox";
        private static String sDefaultDraftsName = "Drafts";
        private static String sDefaultOutboxName = "Outbox";
        private static String sDefaultSentItemsName = "Sent Items";
        private static String sDefaultJunkEmailName = "Junk E-mail";
        private static String sDefaultDeletedItemsName = "Deleted Items";
        private static String sNonspecialItemsName = "Other";

        /// <summary>
        /// Maps each well-known folder name to its role, and "Other" supplies the role for any
        /// unrecognised folder.
        /// </summary>
        private static Dictionary<String, WLMFolderTypeMembers> sDefaultFolders = new Dictionary<String,WLMFolderTypeMembers>()
        {
            { sDefaultInboxName, WLMFolderTypeMembers.Receivers },
            { sDefaultDraftsName, WLMFolderTypeMembers.Senders },
            { sDefaultOutboxName, WLMFolderTypeMembers.Senders },
            { sDefaultSentItemsName, WLMFolderTypeMembers.Senders },
            { sDefaultJunkEmailName, WLMFolderTypeMembers.Receivers },
            { sDefaultDeletedItemsName, WLMFolderTypeMembers.SendersAndReceivers },
            { sNonspecialItemsName, WLMFolderTypeMembers.Unknown }
        };

        //                                               V                                  folder name          V    message paths
        private Dictionary<String, LinkedList<WLMessage>> wlmEmailMap;
        /// <summary>
        /// AllMessages appends these after all mapped folders.
        /// </summary>
        private LinkedList<WLMessage> orphanedMessages;
        private String targetAddress;
    }
}
