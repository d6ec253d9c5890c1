using System;
using System.Linq;
using Microsoft.Phone.UserData;

namespace PBAP
{
    /// <summary>
    /// Reads one vCard (N, FN, TEL, EMAIL) and saves it as a contact in the phone's contact database.
    /// </summary>
    public class VCardImporter
    {
        public enum ImportStatus
        {
            SUCCESS,
            FAIL,
            DISCARD
        }

        /// <summary>
        /// FAIL when the text is no vCard or has a line without a value; DISCARD when it has neither a first nor
        /// a last name; else the contact is saved.
        /// </summary>
        public ImportStatus ImportVCard(string vCard)
        {
            // Folded lines continue with a space or a tab.
            string[] lines = vCard.Replace("\r\n", "\n").Replace("\n ", "").Replace("\n\t", "").Split('\n')
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            if (lines.Length < 2 || !lines[0].Equals("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase)
                || !lines[lines.Length - 1].Equals("END:VCARD", StringComparison.OrdinalIgnoreCase))
            {
                return ImportStatus.FAIL;
            }
            Contact contact = new Contact();
            string[] name = { "", "" };
            foreach (string line in lines.Skip(1).Take(lines.Length - 2))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    return ImportStatus.FAIL;
                }
                // "item1.TEL;TYPE=CELL" is the property TEL.
                string property = line.Substring(0, colon).Split(';')[0];
                property = property.Substring(property.LastIndexOf('.') + 1).ToUpperInvariant();
                string value = line.Substring(colon + 1).Trim();
                if (property == "N")
                {
                    name = (value + ";").Split(';');
                }
                else if (property == "FN")
                {
                    contact.DisplayName = value;
                }
                else if (property == "TEL" && value.Length > 0)
                {
                    contact.PhoneNumbers.Add(value);
                }
                else if (property == "EMAIL" && value.Length > 0)
                {
                    contact.EmailAddresses.Add(value);
                }
            }
            contact.LastName = name[0].Trim();
            contact.FirstName = name[1].Trim();
            if (contact.FirstName.Length == 0 && contact.LastName.Length == 0)
            {
                return ImportStatus.DISCARD;
            }
            if (string.IsNullOrEmpty(contact.DisplayName))
            {
                contact.DisplayName = (contact.FirstName + " " + contact.LastName).Trim();
            }
            new Contacts().Save(contact);
            return ImportStatus.SUCCESS;
        }
    }
}
