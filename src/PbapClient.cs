/*
 * Starts and tracks one phonebook operation at a time for a Bluetooth address, either a full vCard
 * pull or a contact count. Each call builds a fresh BackgroundWorker and wraps it in a
 * PbapClientWorker, which attaches the work itself. It then starts the worker with an argument
 * carrying the option, the address and any OBEX passcode found in the application resources.
 * Worker progress is forwarded through PbapProgressUpdate, and completion is turned into an
 * ErrorStatus through PbapPullPhonebookComplete. The mWorker field is shared by every member: each
 * start replaces it, and VCardCount and VCardTotal read it after a run, so they need a prior
 * start.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using PBAP;

namespace Switch
{
    public class PbapClient
    {
        ~PbapClient()
        {
        }

        public void StartPhonebookPull(string btAddress, int total)
        {
            // The worker and its handlers are built before the busy check, so if a run is already
            // going this new worker is dropped and the running one keeps mWorker.
            System.ComponentModel.BackgroundWorker worker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerEventComplete);
            worker.ProgressChanged += new ProgressChangedEventHandler(WorkerEventVCardImportsProgressChanged);
            if(!IsBusy())
            {
                // The total seeds the worker's loop bound on a native device. For example, 250
                // gives chunked pulls at offsets 0, 100 and 200.
                mWorker = new PbapClientWorker(worker, total);
                // Progress reporting is turned on only for pulls, because the worker reports each
                // imported card through ReportProgress.
                worker.WorkerReportsProgress = true;
                PbapWorkerArg workerArg = CreatePbapWorkerArg(PbapApiOption.PullPhonebook, btAddress);
                worker.RunWorkerAsync(workerArg);
            }
            else 
            {
                Warning("Attempt to call StartPhonebookPull while worker was busy!!");
            }
        }

        public void GetNumberOfContacts(string btAddress)
        {
            BackgroundWorker worker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerEventComplete);
            worker.ProgressChanged += new ProgressChangedEventHandler(WorkerEventVCardImportsProgressChanged);
            if (!IsBusy())
            {
                // No total is passed, so it starts at 0 and the worker fills it in when the count
                // arrives.
                mWorker = new PbapClientWorker(worker);
                PbapWorkerArg workerArg = CreatePbapWorkerArg(PbapApiOption.GetVcardCount, btAddress);
                worker.RunWorkerAsync(workerArg);
            }
            else
            {
                Warning("Attempt to call GetNumberOfContacts while worker was busy!!");
            }
        }

        public void Abort()
        {
            // Cancellation is only requested here; the worker checks CancellationPending and the
            // completion handler then reports CANCELLED.
            if (mWorker != null && mWorker.Worker.WorkerSupportsCancellation)
            {
                mWorker.Worker.CancelAsync();
            }
            else
            {
                Warning("Attempt to cancel null worker!!");
            }
        }

        public int VCardCount()
        {
            if (IsBusy()) 
            {
                Warning("Attempt to obtain vCard count while worker is running.");
            }
            // Returns the number of cards the last started run imported successfully.
            return (mWorker.Count);
        }

        public int VCardTotal()
        {
            if (IsBusy())
            {
                Warning("Attempt to obtain vCard total while worker is running.");
            }
            return (mWorker.Total);
        }

        #region Event_Handling
        private void WorkerEventVCardImportsProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // ProgressPercentage carries the worker's running count of imported cards, not a
            // percentage, e.g. 42 after 42 successful imports.
            PbapProgressUpdate(e.ProgressPercentage);
        }

        /// <summary>
        /// Completion is reported once per subscription: the handler list is cleared before the
        /// call, so callers must subscribe again before each operation, count runs included.
        /// </summary>
        private void WorkerEventComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (PbapPullPhonebookComplete != null)
            {
                // The handler is copied before the event is cleared so it can still be invoked
                // afterwards.
                PbapClient.PbapPhonebookProgressCompleteHandler response = PbapPullPhonebookComplete;
                ErrorStatus status = ErrorStatus.CANCELLED;
                // Cancellation wins over any result the worker stored. Otherwise the worker's
                // ErrorStatus is reported, with SUCCESS kept if reading the result throws
                // InvalidOperationException, and CURRENTLY_BUSY, as the worker reports its own
                // exceptions, if the worker threw.
                if (!e.Cancelled)
                {
                    status = ErrorStatus.SUCCESS ;
                    try
                    {
                        status = (ErrorStatus)e.Result;
                    }
                    catch (System.InvalidOperationException) 
                    {
                        //keep status
                    }
                    catch (System.Reflection.TargetInvocationException)
                    {
                        status = ErrorStatus.CURRENTLY_BUSY;
                    }
                }
                PbapPullPhonebookComplete = null;
                response(status);
            }
        }
        #endregion

        private void Warning(string text)
        {
        }

        private PbapWorkerArg CreatePbapWorkerArg(PbapApiOption option, string btAddress)
        {
            PbapWorkerArg workerArg;
            workerArg.option = option;
            workerArg.btAddress = btAddress;
            // When the resource is missing, the passcode stays null and is handed to the worker's
            // client API as is.
            if (Application.Current.Resources.Contains(GlobalData.ObexPassCode))
            {
                workerArg.obexPasscode = (string)Application.Current.Resources[GlobalData.ObexPassCode];
            }
            else
            {
                workerArg.obexPasscode = null;
            }
            return (workerArg);
        }

        public bool IsBusy()
        {
            // Returns false before any operation has started, so the first start can proceed.
            if (mWorker != null && mWorker.Worker.IsBusy)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The most recently started worker wrapper; null until the first start.
        /// </summary>
        PbapClientWorker mWorker;

        #region Event_Handling
        public delegate void PbapPhonebookProgressUpdateHandler(double progress);
        public event PbapPhonebookProgressUpdateHandler PbapProgressUpdate;
        public delegate void PbapPhonebookProgressCompleteHandler(ErrorStatus importStatus);
        public event PbapPhonebookProgressCompleteHandler PbapPullPhonebookComplete;
        #endregion Event_Handling
    }
}
