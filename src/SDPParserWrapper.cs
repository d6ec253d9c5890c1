/*
 * Runs two background queries about the connected phone: whether it offers PBAP, and which
 * provider string it reports. When each finishes, it raises an event with a bool. Each query has
 * its own BackgroundWorker, made once in the constructor, and a start is skipped while that worker
 * is busy. The work handlers write into the shared supported and provider fields, which only the
 * native environment fills. The completion handlers run after the work, read those fields and
 * apply device-type rules before raising ServiceQueryCompleted or ProviderQueryCompleted.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Text;

namespace Switch
{
    public class SDPParserWrapper
    {
        BackgroundWorker serviceworker ;
        BackgroundWorker providerworker ;
        bool supported;
        /// <summary>
        /// Receives the provider text from the native call; 80 is only the builder's initial
        /// capacity.
        /// </summary>
        StringBuilder provider = new StringBuilder(80);

        public SDPParserWrapper()
        {
            serviceworker = new BackgroundWorker();
            serviceworker.DoWork += new DoWorkEventHandler(Worker_ServiceQuery);
            serviceworker.RunWorkerCompleted +=new RunWorkerCompletedEventHandler(Worker_ServiceQueryCompleted);

            providerworker = new BackgroundWorker();
            providerworker.DoWork += new DoWorkEventHandler(Worker_QueryProvider);
            providerworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_QueryProviderCompleted);
        }

        public void StartServiceQuery()
        {
            // Reset before each start, so outside the native environment the reported value stays
            // false unless a real device forces it to true.
            supported = false ;
            if (!serviceworker.IsBusy)
            {
                serviceworker.RunWorkerAsync();
            }
        }

        public void StartQueryProvider()
        {
            if (!providerworker.IsBusy)
            {
                providerworker.RunWorkerAsync();
            }
        }

        private void Worker_ServiceQuery(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            if (worker.CancellationPending == true)
            {
                e.Cancel = true;
            }
            else
            {
                if (Native.IsNativeEnvironment())
                {
                    Native.Instance().IsPBAPSupported(out supported);
                }
            }
        }

        private void Worker_QueryProvider(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            if (worker.CancellationPending == true)
            {
                e.Cancel = true;
            }
            else
            {
                if (Native.IsNativeEnvironment())
                {
                    Native.Instance().GetProvider(provider);
                }
            }
        }

        private void Worker_ServiceQueryCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (ServiceQueryCompleted != null)
            {
                // On a real device the result is reported as true, whatever the query found.
                if (Microsoft.Devices.Environment.DeviceType == Microsoft.Devices.DeviceType.Device) //bug 112321 special casing for real device
                {
                    supported = true;
                }
                SDPParserWrapper.SDPServiceQueryHandler response = ServiceQueryCompleted;
                response(supported); 
            }
        }

        private void Worker_QueryProviderCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (ProviderQueryCompleted != null)
            {
                bool found = false;
                // The provider is matched only on the emulator; on any other device type, found
                // stays false.
                if (Microsoft.Devices.Environment.DeviceType == Microsoft.Devices.DeviceType.Emulator) //bug 112321 special casing for only emulator
                {
                    found = IsSupportedProvider(provider.ToString());
                }
                SDPParserWrapper.SDPProviderQueryHandler response = ProviderQueryCompleted;
                response(found);
            }
        }

        /// <summary>
        /// Case-sensitive substring match against five family names; for example, a provider
        /// containing Android yields true, while one containing only android yields false.
        /// </summary>
        private bool IsSupportedProvider(string provider)
        {
            String [] supportedPhoneFamily = {"Symbian", "S40", "Android", "iPhone", "BlackBerry"} ;
            for (int i = 0; i < supportedPhoneFamily.Length; i++)
            {
                if (provider.Contains(supportedPhoneFamily[i]))
                {
                    return true;
                }
            }
            return false;
        }

        #region Event_Handling
        public delegate void SDPServiceQueryHandler(bool supported);
        public event SDPServiceQueryHandler ServiceQueryCompleted;
        public delegate void SDPProviderQueryHandler(bool found);
        public event SDPProviderQueryHandler ProviderQueryCompleted;
        #endregion Event_Handling
    }
}
