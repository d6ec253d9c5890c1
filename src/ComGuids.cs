/*
 * Declares the native COM contract for the phone's Bluetooth and people-hub features: two GUID
 * strings and an interface whose methods map onto a native object's vtable. Native registers the
 * native DLL under the class GUID and hands out instances that are used through this interface.
 */
namespace Switch
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    internal static class ComGuids
    {
        internal const string IID_ISwitchNativeInterface = "CD4F976E-3E7B-4c4a-A3A5-81D2D01DABF4";
        internal const string CLSID_SwitchNativeClass    = "3B6F80B5-185D-4a35-AC0C-12ED417F1E9E";
    }

    /// <summary>
    /// Because the interface is IUnknown-based and imported, calls go through vtable slots in
    /// declaration order, so members must stay in the same order as the native definition.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid(ComGuids.IID_ISwitchNativeInterface)]
    public interface ISwitchNativeInterface
    {
        /// <summary>
        /// PreserveSig makes each method return the raw HRESULT as an int instead of throwing, so
        /// callers must check the result themselves.
        /// </summary>
        [PreserveSig]
        int GetSwitchNativeString([MarshalAs(UnmanagedType.LPWStr)] string text, out int stringLength);

        [PreserveSig]
        int LaunchPeopleHub();

        [PreserveSig]
        int RestoreBTUXConfiguration();

        [PreserveSig]        
        int UnPairUnsupportedDevice();

        /// <summary>
        /// The native side writes into the StringBuilder's buffer, so the caller must give it
        /// enough capacity first.
        /// </summary>
        [PreserveSig]
        int GetUnsupportedDeviceName(StringBuilder deviceName);

        [PreserveSig]
        int RegSetDisplayNotSupportedAsConnected(bool DisplayNotSupportedAsConnected);

        [PreserveSig]
        int GetBTStatus(out Int32 BTStatus);

        [PreserveSig]
        int GetBTPairingStatus(out Int32 BTPairingStatus);

        [PreserveSig]
        int IsPBAPSupported(out bool supported);

        [PreserveSig]
        int GetProvider(StringBuilder provider);

        [PreserveSig]
        int GetUnsupportedDeviceBluetoothAddress(StringBuilder btAddr);

        [PreserveSig]
        int ActivateBTMonitoring();

        [PreserveSig]
        int ActivePCESDPRecord();

        /// <summary>
        /// The returned handle is the value RemoveA2DPSDPRecord expects later.
        /// </summary>
        [PreserveSig]
        int ActiveA2DPSDPRecord(out ulong recordHandle);

        [PreserveSig]
        int RemoveA2DPSDPRecord(ulong recordHandle);
    }
}
