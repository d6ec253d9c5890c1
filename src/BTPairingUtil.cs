using System.Threading;
using System.ComponentModel;
using Microsoft.Phone.Info;
using System;
using System.Windows.Threading;
using Microsoft.Devices;
using BTPairingStatus = Switch.Native.BTPairingStatus;

namespace Switch
{
    public enum BTStatus
    {
        Disabled = 0,
        Enabled = 1
    }

    /// <summary>
    /// Polls the Bluetooth and pairing state on a background worker and reports the result once
    /// through PairingStatusQueryComplete.
    /// </summary>
    public class BTPairingUtil
    {
        /// <summary>
        /// btstatus carries a BTStatus value as an int; paired is true only when the final pairing
        /// status equals BTPairingStatus.Paired.
        /// </summary>
        public delegate void PairingStatusQueryHandler(int btstatus, bool paired);
        public event PairingStatusQueryHandler PairingStatusQueryComplete;

        private BackgroundWorker btworker = null;

        /// <summary>
        /// Written by the worker thread and by the timer tick, then read in the completion handler.
        /// </summary>
        private int btStatus;
        private int pairingStatus;

        private DispatcherTimer pairingTimer = new DispatcherTimer();

        // we want to query the Bluetooth information repeatedly
        // over a period of time. These constants help us do this.
        private static int CYCLES = 10;            // # of cycles
        private static int granularity = 120;      // in milliseconds
        /// <summary>
        /// Integer arithmetic: 10 * 120 / 1000 = 1200 / 1000 = 1, so the timer waits whole seconds,
        /// here one.
        /// </summary>
        private static int SOME_TIME = CYCLES * granularity/1000;


        /// <summary>
        /// Cancellation is enabled so Abort can stop the polling loop between cycles.
        /// </summary>
        public BTPairingUtil()
        {
            btworker = new BackgroundWorker();
            btworker.DoWork += new DoWorkEventHandler(Worker_QueryPairingStatus);
            btworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_QueryPairingStatusCompleted);
            btworker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Resets both states first, so a run that ends without reading anything reports Disabled
        /// and not paired.
        /// </summary>
        public void StartPairingStatusQuery()
        {
            // init:
            btStatus = (int)BTStatus.Disabled;
            pairingStatus = (int)BTPairingStatus.Unpaired;

            // workaround for bug SIV-62:
            // pairing query hangs the SendData, ReceiveData until completed.
            // Since the native code is not accessible in public interface,
            // we just wait for some some time and assume pairing has been completed:
            if (Microsoft.Devices.Environment.DeviceType == DeviceType.Device)
            {
                pairingTimer.Tick -= PairingTimer_Tick;
                pairingTimer.Tick += PairingTimer_Tick;
                // TimeSpan(hours, minutes, seconds): SOME_TIME is taken as seconds.
                pairingTimer.Interval = new System.TimeSpan(0, 0, SOME_TIME);
                pairingTimer.Start();
            }

            // RunWorkerAsync throws if the worker is still running, so a second call during a
            // query only restarts the timer.
            if (!btworker.IsBusy)
            {
                btworker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Only asks for cancellation. The loop sees it at its next check, and the completion event
        /// is then not raised.
        /// </summary>
        public void Abort()
        {
            btworker.CancelAsync();
        }

        /// <summary>
        /// Runs on a worker thread. It takes at most CYCLES polls with a pause of granularity
        /// between them, about 10 x 120 ms = 1.2 s plus the native calls.
        /// </summary>
        private void Worker_QueryPairingStatus(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // query pairing and bt status x times in the specified interval.
            // if the currently connected device fires an event after pairing is done,
            // breakout of the loop to continue processing.
            for (int i = 0; i < CYCLES; i++)
            {
                if (worker.CancellationPending) break;

                // On the emulator pairingStatus is never read, so the loop runs all cycles unless
                // the timer marks it paired first.
                if (Native.IsNativeEnvironment())
                {
                    Native.Instance().GetBTStatus(out btStatus);
                    // The read replaces only the status seen before it, so a Paired that the timer
                    // sets meanwhile stays.
                    int seenStatus = pairingStatus, nativeStatus;
                    Native.Instance().GetBTPairingStatus(out nativeStatus);
                    if (seenStatus != (int)BTPairingStatus.Paired)
                    {
                        Interlocked.CompareExchange(ref pairingStatus, nativeStatus, seenStatus);
                    }
                }
                else
                {
                    // for testing on the emulator:
                    btStatus = (int)BTStatus.Enabled;
                }

                // Stops early once Bluetooth is off or the device is paired, because neither
                // result will change within the remaining cycles.
                if ((btStatus == (int)BTStatus.Disabled) || (pairingStatus == (int)BTPairingStatus.Paired))
                    break;

                Thread.Sleep(granularity);
            }
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Not raised on cancellation. A subscriber gets no callback at all for an aborted query.
        /// </summary>
        private void Worker_QueryPairingStatusCompleted(object sender,
                                              RunWorkerCompletedEventArgs e)
        {
            if ((PairingStatusQueryComplete != null) && !e.Cancelled)
            {
                bool paired = (pairingStatus == (int)BTPairingStatus.Paired);
                PairingStatusQueryComplete(btStatus, paired);
            }
        }

        // workaround for bug SIV-62:
        // pairing query hangs the SendData, ReceiveData until completed.
        // Since the native code is not accessible in public interface,
        // we just wait for some some time and assume pairing has been completed:
        private void PairingTimer_Tick(object sender, EventArgs e)
        {
            // Marks the link paired after the interval whatever the native state is, so a poll
            // still running then sees Paired and exits.
            pairingStatus = (int)BTPairingStatus.Paired;
            pairingTimer.Stop();
        }
    }
}
