// Stand-in for the phone's OEM device layer (Microsoft.Phone.InteropServices): the device layer that
// Devices.Initialize brings up, ComBridge's registration of the native DLL, and the Bluetooth radio. It also
// holds the stand-in for the phone's contact database (Microsoft.Phone.UserData).
using System;
using System.Collections.Generic;
using System.IO;
using Stubs;

namespace Microsoft.Phone.InteropServices
{
    public static class Devices
    {
        internal static bool Initialized;

        public static void Initialize() { Initialized = true; }

        /// <summary>The phone's Bluetooth radio.</summary>
        public static BluetoothRadio Bluetooth { get { return Stubs.Phone.Current.Radio; } }
    }

    public static class ComBridge
    {
        private const uint S_OK = 0;
        private const uint HRESULT_ERROR_NOT_READY = 0x80070015;

        /// <summary>Fails until the device layer is up.</summary>
        public static uint RegisterComDll(string componentDll, Guid classId)
        {
            return Devices.Initialized ? S_OK : HRESULT_ERROR_NOT_READY;
        }
    }

    /// <summary>
    /// The radio: on or off, the old phones in reach, the paired one, the pairing status seen while monitoring
    /// is on, the phone's own SDP records, and RFCOMM links to a phone in reach.
    /// </summary>
    public class BluetoothRadio
    {
        private ulong nextRecord = 0x10000;

        public bool Enabled { get; set; } = true;
        public List<OldPhone> InReach { get; } = new List<OldPhone>();
        public OldPhone Paired { get; set; }
        public bool Monitoring { get; set; }
        public bool DisplayNotSupportedAsConnected { get; set; }
        public List<ulong> SdpRecords { get; } = new List<ulong>();

        public ulong AddSdpRecord()
        {
            SdpRecords.Add(nextRecord);
            return nextRecord++;
        }

        /// <summary>Opens an RFCOMM link to the service of the phone at that address, or null.</summary>
        public Stream Connect(string address, Guid service)
        {
            OldPhone phone = Enabled ? InReach.Find(p => string.Equals(p.Address, address, StringComparison.OrdinalIgnoreCase)) : null;
            return phone?.Open(service);
        }
    }
}

namespace Microsoft.Phone.UserData
{
    public class Contact
    {
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public List<string> PhoneNumbers { get; } = new List<string>();
        public List<string> EmailAddresses { get; } = new List<string>();
    }

    /// <summary>The phone's contact database; the People hub lists what it holds.</summary>
    public class Contacts
    {
        public void Save(Contact contact)
        {
            lock (Stubs.Phone.Current.ContactDatabase) Stubs.Phone.Current.ContactDatabase.Add(contact);
        }
    }
}
