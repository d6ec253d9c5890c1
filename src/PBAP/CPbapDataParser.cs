using System;
using System.Text;

namespace PBAP
{
    /// <summary>
    /// Collects the phonebook's body across packets and raises VCardFound once for each complete
    /// BEGIN:VCARD..END:VCARD; a card or a character split between packets waits for the rest.
    /// </summary>
    public class CPbapDataParser
    {
        private const string kBegin = "BEGIN:VCARD";
        private const string kEnd = "END:VCARD";
        private readonly Decoder mDecoder = Encoding.UTF8.GetDecoder();
        private string mBuffer = "";

        public delegate void VCardFoundHandler(string vCard);
        public event VCardFoundHandler VCardFound;

        public void ParseData(byte[] data)
        {
            char[] chars = new char[mDecoder.GetCharCount(data, 0, data.Length)];
            mDecoder.GetChars(data, 0, data.Length, chars, 0);
            mBuffer += new string(chars);
            while (true)
            {
                int begin = mBuffer.IndexOf(kBegin, StringComparison.OrdinalIgnoreCase);
                int end = begin < 0 ? -1 : mBuffer.IndexOf(kEnd, begin, StringComparison.OrdinalIgnoreCase);
                if (end < 0)
                {
                    // Keeps an unfinished card, or a tail that may be the start of the next one.
                    mBuffer = begin >= 0 ? mBuffer.Substring(begin) : mBuffer.Substring(Math.Max(0, mBuffer.Length - kBegin.Length));
                    return;
                }
                end += kEnd.Length;
                string vCard = mBuffer.Substring(begin, end - begin);
                mBuffer = mBuffer.Substring(end);
                if (VCardFound != null)
                {
                    VCardFound(vCard);
                }
            }
        }
    }
}
