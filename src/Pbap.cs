/*
 * Describes one PBAP request: which operation to run, the target Bluetooth address and the OBEX
 * passcode, packed into a single struct value.
 */
namespace Switch
{
    using System.IO.IsolatedStorage;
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


    internal struct PbapWorkerArg
    {
        public PbapApiOption option;
        public string btAddress;
        public string obexPasscode;
    }

    internal enum PbapApiOption
    {
        /// <summary>
        /// GetVcardCount is 0 and PullPhonebook follows as 1.
        /// </summary>
        GetVcardCount = 0,
        PullPhonebook,
    }
}
