using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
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
        /// FAIL when the text is no vCard, has a line without a value or names an unknown charset; DISCARD when
        /// it has neither a first nor a last name; else the contact is saved.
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
            string[] body = lines.Skip(1).Take(lines.Length - 2).ToArray();
            for (int i = 0; i < body.Length; i++)
            {
                string line = body[i];
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    return ImportStatus.FAIL;
                }
                // "item1.TEL;TYPE=CELL" is the property TEL.
                string[] parameters = line.Substring(0, colon).ToUpperInvariant().Split(';');
                string property = parameters[0].Substring(parameters[0].LastIndexOf('.') + 1);
                string value = line.Substring(colon + 1).Trim();
                if (parameters.Contains("QUOTED-PRINTABLE") || parameters.Contains("ENCODING=QUOTED-PRINTABLE"))
                {
                    // A value that ends in "=" goes on in the next line (a soft line break).
                    while (value.EndsWith("=") && i + 1 < body.Length)
                    {
                        value = value.Substring(0, value.Length - 1) + body[++i];
                    }
                    string charset = parameters.FirstOrDefault(p => p.StartsWith("CHARSET="));
                    try
                    {
                        value = DecodeQuotedPrintable(value, charset == null ? "UTF-8" : charset.Substring(8)).Trim();
                    }
                    catch (ArgumentException)
                    {
                        return ImportStatus.FAIL;
                    }
                }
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

        /// <summary>
        /// Turns each "=XX" of a quoted-printable value into the byte XX and reads the bytes in the charset.
        /// </summary>
        private static string DecodeQuotedPrintable(string value, string charset)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '=' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
                {
                    bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    bytes.Add((byte)value[i]);
                }
            }
            return Encoding.GetEncoding(charset).GetString(bytes.ToArray());
        }
    }
}
