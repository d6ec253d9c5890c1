/*
 * Sets up and caches the single native interface instance, registering the native COM DLL on first
 * use. Init creates a Contacts object, initializes Devices and then calls Instance. Instance
 * stores the interface only after registration succeeds, so it returns null until that happens. A
 * static localization object is also exposed to every LocalizedResources instance.
 */
namespace Switch
{
    using System;
    using System.IO.IsolatedStorage;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;
    using System.Diagnostics;
    using System.Windows.Resources;
    using Switch.Resources;    
    using System.Xml.Serialization;

    using Microsoft.Phone;
    using Microsoft.Phone.InteropServices;
    using Microsoft.Phone.UserData;

    using Microsoft.Phone.CallHistory;
    using Microsoft.Phone.Telephony;
    using Microsoft.Phone.Tasks;

    using Microsoft.Phone.Info;

    using SwitchUtils;

    public class Native
    {
        /// <summary>
        /// Paired is an alias of PairingCompleted, so both equal 3 (Unpaired 0, PairingStarted 1,
        /// PairingOngoing 2, PairingFailed 4).
        /// </summary>
        public enum BTPairingStatus
        {
            Unpaired = 0,
            PairingStarted = 1,
            PairingOngoing,
            PairingCompleted,
            PairingFailed,
            Paired = PairingCompleted
        }

        /// <summary>
        /// HRESULTs are kept as uint so they compare directly with the uint that
        /// ComBridge.RegisterComDll returns.
        /// </summary>
        public const uint S_OK = 0x00000000u;
        public const uint E_OUTOFMEMORY = 0x8007000Eu;
        public const uint E_UNEXPECTED = 0x8000FFFFu;

        /// <summary>
        /// Stays null when registration fails, so the next Instance call tries registering again.
        /// </summary>
        private static ISwitchNativeInterface mNativeInterface;

        // Method to create an instance of the managed object

        public static void Init()
        {
            new Contacts();
            Devices.Initialize();
            Native.Instance();
        }

        public static ISwitchNativeInterface Instance()
        {
            // Lazy creation without locking; two threads calling at once could each register and
            // create an instance.
            if (mNativeInterface == null)
            {
                if (InitializeNativeInterface())
                {
                    mNativeInterface = new CSwitchNativeClass();
                }
            }

            return mNativeInterface;
        }

        // On native environment no emulation
        public static bool IsNativeEnvironment()
        {
            return (Microsoft.Devices.Environment.DeviceType != Microsoft.Devices.DeviceType.Emulator);
        }

        public static bool InitializeNativeInterface()
        {
            bool rc = false;
            uint hr = ComBridge.RegisterComDll(
                "SwitchCom.dll",
                new Guid(ComGuids.CLSID_SwitchNativeClass));
            // Only an exact S_OK counts as success; any other code, including other success codes,
            // returns false.
            if (hr == S_OK)
            {
                rc = true;
            }
            
            return rc;
        }
    }

    public class LocalizedResources
    {
        /// <summary>
        /// Static, so every LocalizedResources instance returns the same L10n object.
        /// </summary>
        private static L10n localizedresources = new L10n();
        public L10n Localizedresources
        {
            get { return localizedresources; }
        }
    }
}
