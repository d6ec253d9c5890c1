namespace PBAP
{
    /// <summary>
    /// The outcome of a PBAP run, as the worker and the pages read it.
    /// </summary>
    public enum ErrorStatus
    {
        SUCCESS = 0,
        FAIL,
        CANCELLED,
        PASSCODE_REQUIRED,
        NO_CONTACTS,
        EMPTY_VCARD,
        MALFORMED_VCARD,
        PARTIAL_IMPORT,
        CURRENTLY_BUSY
    }

    public enum RetVal
    {
        kRETURN_SUCCESS = 0,
        kPBAP_E_INVALID_PARAMETER = -1,
        kPBAP_E_GENERIC_UNHANDLED_EXCEPTION = -2
    }

    public static class GUID
    {
        /// <summary>The PBAP target of the OBEX connection.</summary>
        public const string PBAP_GUID_UUID128_STRING = "796135f0-f0c5-11d8-0966-0800200c9a66";
        /// <summary>The phonebook server's service class, 0x112F, on the Bluetooth base UUID.</summary>
        public const string SERVICE_UUID128_STRING = "0000112f-0000-1000-8000-00805f9b34fb";
    }

    public enum DataFlags : uint
    {
        kDATA_SPECIFY_LIST_OF_ENTRIES = 0x1,
        kDATA_SPECIFY_ONLY_COUNT = 0x2
    }

    public struct PBAP_PULLPHONEBOOKCFG
    {
        public ushort max;
        public ushort offset;
        public uint flags;
        public string storeVal;
        public string handleVal;
        public ulong filter;
    }

    public delegate void CountFound(int total);
}
