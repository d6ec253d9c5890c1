/*
 * Remembers which Bluetooth addresses have already had their contacts copied, as one list of
 * strings kept under a single key in the app's isolated storage settings. Each call reads the list
 * afresh. StoreDevice adds an address only once, writes the list back and saves the settings
 * straight away.
 */
using System.Collections.Generic;
using System.IO.IsolatedStorage;

namespace ContactsTransfer
{
    /// <summary>
    /// The phones whose contacts were already copied, by Bluetooth address, kept in the app's settings.
    /// </summary>
    public class ContactsTransferDb
    {
        private const string kKnownDevices = "KnownDevices";

        public bool IsKnownDevice(string btAddress)
        {
            // The match is an exact string comparison, so "AA:BB:CC:DD:EE:FF" and
            // "aa:bb:cc:dd:ee:ff" count as different devices.
            return KnownDevices().Contains(btAddress);
        }

        public void StoreDevice(string btAddress)
        {
            List<string> devices = KnownDevices();
            if (!devices.Contains(btAddress))
            {
                devices.Add(btAddress);
            }
            IsolatedStorageSettings.ApplicationSettings[kKnownDevices] = devices;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        private static List<string> KnownDevices()
        {
            object devices;
            IsolatedStorageSettings.ApplicationSettings.TryGetValue(kKnownDevices, out devices);
            // A missing key, or a value that is not a List<string>, gives an empty list, so on a
            // first run no device is known.
            return devices as List<string> ?? new List<string>();
        }
    }
}
