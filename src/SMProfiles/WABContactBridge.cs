/*
 * Adapts a Windows Address Book contact to Contact by taking its single-value, multi-value and
 * label dictionaries and setting ContactType.WindowsAddressBook.
 */
namespace SMProfiles
{
    public class WABContactBridge : Contact
    {
        public WABContactBridge(SMWABContacts.SMWABContact wabContact)
        {
            singleValueDictionary = wabContact.GetSingleValueDictionary();
            multiValueDictionary = wabContact.GetMultipleValueDictionary();
            multiLabelDictionary = wabContact.GetMultipleValueLabelDictionary();
            contactType = ContactType.WindowsAddressBook;
        }
    }
}
