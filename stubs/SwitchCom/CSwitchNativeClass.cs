// Stand-in for the native COM class of SwitchCom.dll, which the app reaches through ISwitchNativeInterface.
// It answers from the phone's Bluetooth radio and opens the People hub; members that no file calls return
// E_NOTIMPL.
namespace Switch
{
    using System.Text;
    using Microsoft.Phone.InteropServices;

    public class CSwitchNativeClass : ISwitchNativeInterface
    {
        private const int S_OK = 0;
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int E_FAIL = unchecked((int)0x80004005);

        private static BluetoothRadio Radio
        {
            get { return Devices.Bluetooth; }
        }

        public int GetSwitchNativeString(string text, out int stringLength)
        {
            stringLength = 0;
            return E_NOTIMPL;
        }

        public int LaunchPeopleHub()
        {
            Stubs.Phone.Current.ShowPeopleHub();
            return S_OK;
        }

        public int RestoreBTUXConfiguration()
        {
            return E_NOTIMPL;
        }

        public int UnPairUnsupportedDevice()
        {
            Radio.Paired = null;
            return S_OK;
        }

        public int GetUnsupportedDeviceName(StringBuilder deviceName)
        {
            return Append(deviceName, Radio.Paired?.Name);
        }

        public int RegSetDisplayNotSupportedAsConnected(bool DisplayNotSupportedAsConnected)
        {
            Radio.DisplayNotSupportedAsConnected = DisplayNotSupportedAsConnected;
            return S_OK;
        }

        public int GetBTStatus(out int BTStatus)
        {
            BTStatus = (int)(Radio.Enabled ? Switch.BTStatus.Enabled : Switch.BTStatus.Disabled);
            return S_OK;
        }

        public int GetBTPairingStatus(out int BTPairingStatus)
        {
            bool paired = Radio.Monitoring && Radio.Paired != null;
            BTPairingStatus = (int)(paired ? Native.BTPairingStatus.PairingCompleted : Native.BTPairingStatus.Unpaired);
            return S_OK;
        }

        public int IsPBAPSupported(out bool supported)
        {
            supported = Radio.Paired != null && Radio.Paired.OffersPbap;
            return Radio.Paired == null ? E_FAIL : S_OK;
        }

        public int GetProvider(StringBuilder provider)
        {
            return Append(provider, Radio.Paired?.Provider);
        }

        public int GetUnsupportedDeviceBluetoothAddress(StringBuilder btAddr)
        {
            return Append(btAddr, Radio.Paired?.Address);
        }

        public int ActivateBTMonitoring()
        {
            Radio.Monitoring = true;
            return S_OK;
        }

        public int ActivePCESDPRecord()
        {
            return E_NOTIMPL;
        }

        public int ActiveA2DPSDPRecord(out ulong recordHandle)
        {
            recordHandle = Radio.AddSdpRecord();
            return S_OK;
        }

        public int RemoveA2DPSDPRecord(ulong recordHandle)
        {
            return Radio.SdpRecords.Remove(recordHandle) ? S_OK : E_FAIL;
        }

        /// <summary>Writes into the caller's buffer, as the native side does; fails when there is nothing to write.</summary>
        private static int Append(StringBuilder buffer, string value)
        {
            if (value == null) return E_FAIL;
            buffer.Append(value);
            return S_OK;
        }
    }
}
