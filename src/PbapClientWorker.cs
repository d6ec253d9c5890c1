/*
 * Runs one PBAP operation on a BackgroundWorker thread: it connects to the device, pulls vCards or
 * only the contact count, imports each card and leaves an ErrorStatus as the worker's result. The
 * constructor attaches RunWorker as the DoWork handler, so the owner only has to start the worker
 * with a PbapWorkerArg. On a native device the phonebook is pulled in chunks of kPbapMaxPull
 * cards, and a parser event hands each card to the importer. Elsewhere, after a fixed delay, cards
 * are read from an embedded vcards.txt resource and a randomly sized selection of them is
 * imported. Counters for imported, failed and total cards live in fields that the handlers update
 * and that Count and Total expose.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Resources;
using System.IO;
using System.Text;
using System.Collections.Generic;
using PBAP;

namespace Switch
{
    public class PbapClientWorker
    {
        const ushort kPbapPullAllContacts = ushort.MaxValue;
        const ushort kPbapMaxPull = 100;

        public PbapClientWorker(BackgroundWorker worker, int total=0)
        {
            mPullPhoneBookWorker = worker;
            mPullPhoneBookWorker.DoWork += new DoWorkEventHandler(RunWorker);
            mVCardTotal = total;
        }

        private void RunWorker(object sender, DoWorkEventArgs e)
        {
            // A new client API is made for each run; its constructor argument is true outside the
            // native environment.
            mClientApi = new PBAP.ClientApi(!Native.IsNativeEnvironment());
            BackgroundWorker worker = sender as BackgroundWorker;
            mEmptyVCardFound = false;
            try
            {
                mIsConnected = false;
                PbapWorkerArg workerArg = (PbapWorkerArg)e.Argument;
                PbapApiOption option = workerArg.option;

                // FAIL is the starting result, so a run that fails Initialize or SetParameters
                // ends with FAIL unless cancellation overrides it.
                mStatus = ErrorStatus.FAIL;
                mClientApi.ObexPasscode = workerArg.obexPasscode;

                if (!worker.CancellationPending)
                {
                    InitializePullPhonebook(workerArg.btAddress);
                    //Only pull the phonebook if we connected
                    if (mIsConnected)
                    {
                        mParser = new CPbapDataParser();
                        mParser.VCardFound += new CPbapDataParser.VCardFoundHandler(ParserEventVCardFound);

                        SetupConfig(option);
                        if (Native.IsNativeEnvironment())
                        {
                            PullPhonebookInChunks(option);
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(5000);
                            readAllVcardsToList();
                            selectVCardsForCurrentSession();
                            // The selection's size is the run's total; a pull imports the selected cards.
                            mVCardTotal = numberOfContactsInPhoneBookForCurrentSession;
                            if (option != PbapApiOption.GetVcardCount)
                            {
                                // Each selected card goes through the same import handler the
                                // parser uses, so counts and status change the same way on both
                                // paths.
                                mVCardsFound.ForEach(ParserEventVCardFound);
                            }
                        }
                        if (option != PbapApiOption.GetVcardCount) 
                        {
                            // Only non-fatal outcomes can be downgraded to PARTIAL_IMPORT; a
                            // failed pull keeps its own status.
                            if (mStatus == ErrorStatus.SUCCESS || mStatus == ErrorStatus.MALFORMED_VCARD || mStatus == ErrorStatus.EMPTY_VCARD) 
                            {
                                // Empty cards count as one at most. For example, a total of 120
                                // with 110 imported, 5 failed and an empty card seen gives 116, so
                                // the status becomes PARTIAL_IMPORT.
                                if ((mVCardCount + mVCardsFailed + (mEmptyVCardFound ? 1 : 0)) < mVCardTotal) 
                                {
                                    mStatus = ErrorStatus.PARTIAL_IMPORT;
                                }
                            }
                        }

                        if (Native.IsNativeEnvironment())
                        {
                            mClientApi.Disconnect();
                        }
                        
                    }
                }
                e.Result = mStatus;
            }
            catch (System.Exception)
            {            
                // Any exception during the run is reported as CURRENTLY_BUSY, and a link left
                // open is closed.
                e.Result = ErrorStatus.CURRENTLY_BUSY;
                mClientApi.Disconnect();
            }

            // This check runs after the try and catch, so a pending cancellation marks the run
            // cancelled even if it completed or threw, and the client then reports CANCELLED.
            if (worker.CancellationPending)
            {
                e.Cancel = true ;
            }
        }

        /// <summary>
        /// Sets mIsConnected only when Initialize succeeds, SetParameters returns kRETURN_SUCCESS
        /// and SetupConnection succeeds with no cancellation pending; SetupConnection also writes
        /// its status into mStatus.
        /// </summary>
        private void InitializePullPhonebook(string BTAddress)
        {
            bool InitStatus = mClientApi.Initialize() ;
            int setParams = (int)RetVal.kPBAP_E_GENERIC_UNHANDLED_EXCEPTION ;
            //Consider a Bluetooth connection established if Init and SetParams
            //return success result code. 
            if (InitStatus == true)
            {
                setParams = mClientApi.SetParameters(GUID.PBAP_GUID_UUID128_STRING, BTAddress, GUID.SERVICE_UUID128_STRING);
                if (setParams == (int)RetVal.kRETURN_SUCCESS)
                {
                    mIsConnected = mClientApi.SetupConnection(out mStatus, mPullPhoneBookWorker);
                    // A cancellation that arrives during connection setup counts as not connected,
                    // so no pull starts.
                    if (mPullPhoneBookWorker.CancellationPending)
                    {
                        mIsConnected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the pull request for the chosen option. Count mode asks for no entries and
        /// listens for the total. Pull mode resets the counters and asks for up to kPbapMaxPull
        /// entries, starting from offset 0.
        /// </summary>
        private void SetupConfig(PbapApiOption option)
        {
            PBAP_PULLPHONEBOOKCFG pbapConfig;
            if (option == PbapApiOption.GetVcardCount)
            {
                mVCardTotal = 0;
                pbapConfig.max = 0;
                // The count handler is attached to this run's own client API, so each count run
                // subscribes anew.
                mClientApi.mPbapVcardCountFound += new CountFound(PbapEventPbapVcardTotalFound);
                pbapConfig.flags = ((uint)DataFlags.kDATA_SPECIFY_ONLY_COUNT);
            }
            else 
            { 
                mVCardCount = 0;
                mVCardsFailed = 0;
                pbapConfig.max = kPbapMaxPull;
                pbapConfig.flags = ((uint)DataFlags.kDATA_SPECIFY_LIST_OF_ENTRIES);
            }
            pbapConfig.offset = 0; //from the beginning list of entries
            // Requests the main phonebook object as named in PBAP.
            pbapConfig.storeVal = "telecom/pb.vcf";
            pbapConfig.handleVal = "";
            pbapConfig.filter = 0x0000000000000000ul;
            mPbapConfig = pbapConfig;
        }

        /// <summary>
        /// In pull mode the loop bound is mVCardTotal, stepping by kPbapMaxPull; in count mode the
        /// condition is always true and the loop ends through a break after one pull.
        /// </summary>
        private void PullPhonebookInChunks(PbapApiOption option)
        {
            for (int i = 0; ((i < mVCardTotal)||(option == PbapApiOption.GetVcardCount)); i += kPbapMaxPull)
            {
                ErrorStatus pullStatus = mClientApi.PullPhoneBook(mPbapConfig, mParser, mPullPhoneBookWorker);
                // The import handler may set MALFORMED_VCARD or EMPTY_VCARD during the pull. A
                // successful pull keeps that status, while any other pull result replaces mStatus;
                // for example, MALFORMED_VCARD followed by a failed pull becomes that failure.
                if (mStatus == ErrorStatus.MALFORMED_VCARD && pullStatus == ErrorStatus.SUCCESS)
                {
                    mStatus = ErrorStatus.MALFORMED_VCARD;
                }
                else if (mStatus == ErrorStatus.EMPTY_VCARD && pullStatus == ErrorStatus.SUCCESS)
                {
                    mStatus = ErrorStatus.EMPTY_VCARD;
                }
                else
                {
                    mStatus = pullStatus;
                }
                //Quit the loop if the last pull was not successful
                if (pullStatus != ErrorStatus.SUCCESS)
                {
                    break;
                }
                //Quit the loop if the offset is already set to read all the contacts in once.
                if (mPbapConfig.max == kPbapPullAllContacts)
                {
                    break;
                }
                //Quit the loop if requested option is to fetch just the vCard count.
                if (option == PbapApiOption.GetVcardCount)
                {
                    break;
                }
                //Update the offset in pbapConfig to read next set of contacts later on.
                mPbapConfig.offset += kPbapMaxPull;
            }
        }

        /// <summary>
        /// Imports one card and updates the counters: SUCCESS adds to mVCardCount, FAIL adds to
        /// mVCardsFailed and sets MALFORMED_VCARD, and DISCARD sets EMPTY_VCARD and the empty flag.
        /// </summary>
        private void ParserEventVCardFound(string vCard)
        {
            //This is called on a separate thread.
            VCardImporter.ImportStatus status = vcardImporter.ImportVCard(vCard);
            if (status == VCardImporter.ImportStatus.SUCCESS)
            {
                mVCardCount++;
            }
            else if (status == VCardImporter.ImportStatus.FAIL)
            {
                mVCardsFailed++;
                mStatus = ErrorStatus.MALFORMED_VCARD;
            }
            else if (status == VCardImporter.ImportStatus.DISCARD)
            {
                mStatus = ErrorStatus.EMPTY_VCARD;
                mEmptyVCardFound = true;
            }
            // Progress is reported as the running success count, which the client forwards as its
            // progress value.
            mPullPhoneBookWorker.ReportProgress(mVCardCount);
        }

        /// <summary>
        /// Splits the embedded resource into vCard strings. Lines outside a BEGIN:VCARD to
        /// END:VCARD block are skipped, and each block is kept with both marker lines and its line
        /// endings.
        /// </summary>
        private void readAllVcardsToList() 
        {
            // Represent vcards.txt embedded as a resource in the application assembly.
            StreamResourceInfo sr = Application.GetResourceStream(new Uri("vcards.txt", UriKind.Relative));
            // Get a stream corresponding to embedded resource.
            Stream resourceStream = sr.Stream;
            // Get a StreamReader object that reads the resource file from the specified
            // embedded stream.
            using StreamReader resourceStreamReader = new StreamReader(resourceStream);

            bool finishedReading = false;
            listOfVCards = new List<string>();
            while (!finishedReading)
            {
                try
                {
                    string inputLine = resourceStreamReader.ReadLine();
                    if (inputLine != null)
                    {
                        if (inputLine.StartsWith("BEGIN:VCARD")) 
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine(inputLine);
                            bool endVcardFound = false;
                            while (!endVcardFound)
                            {
                                inputLine = resourceStreamReader.ReadLine();
                                if (inputLine.StartsWith("END:VCARD")) 
                                {
                                    endVcardFound = true;
                                }
                                sb.AppendLine(inputLine);
                            }
                            listOfVCards.Add(sb.ToString());
                        }
                    }
                    else
                    {
                        finishedReading = true;
                    }
                }
                catch (OutOfMemoryException)
                {
                }
            }
            numberOfVCardsInResource = listOfVCards.Count;
        }

        /// <summary>
        /// Moves cards from listOfVCards into mVCardsFound: the first six always, then a random
        /// number of randomly chosen ones. The resource therefore needs at least six, plus that
        /// number, plus one more card.
        /// </summary>
        private void selectVCardsForCurrentSession() 
        {
            int seed = DateTime.Now.Millisecond;
            Random random = new Random(seed);
            int randomIntfromRandomSeed = random.Next();
            mVCardsFound = new List<string>();
            for (int i = 0; i < 6; i++)
            {
                mVCardsFound.Add(listOfVCards[0]);
                listOfVCards.RemoveAt(0);
            }

            // The remainder of division by 95 lies in 0 to 94. Values above 50 are used as they
            // are and the rest get 50 added, giving 50 to 100; for example, 70 stays 70 and 30
            // becomes 80.
            numberOfContactsInPhoneBookForCurrentSession = randomIntfromRandomSeed%95 > 50 ? randomIntfromRandomSeed%95 : randomIntfromRandomSeed%95+50;
            
            seed = DateTime.Now.Millisecond;
            random = new Random(seed);
            for(int i=0; i < numberOfContactsInPhoneBookForCurrentSession; i++)
            {
                randomIntfromRandomSeed = random.Next();
                // Random.Next is never negative, so the index lies in 0 to Count minus 2 and the
                // last remaining card is never picked; each draw needs at least two cards left.
                int randomIndex = (randomIntfromRandomSeed%(listOfVCards.Count-1));
                mVCardsFound.Add(listOfVCards[randomIndex]);
		        listOfVCards.RemoveAt(randomIndex);
            }

            // The six fixed cards are added to the count, giving a session total of 56 to 106.
            numberOfContactsInPhoneBookForCurrentSession += 6;
        }

        /// <summary>
        /// Handles the client API's count event in count mode; the reported total becomes the run's
        /// Total.
        /// </summary>
        private void PbapEventPbapVcardTotalFound(int total)
        {
            mVCardTotal = total;
        }

        BackgroundWorker mPullPhoneBookWorker;
        int mVCardCount;
        int mVCardTotal;
        int mVCardsFailed;
        
        // Indicates whether an empty vCard was found. Allows the worker thread
        // to continue even if one empty vCard is found.
        bool mEmptyVCardFound;
        /// <summary>
        /// Shared result of the run, written by the connection setup, by each pull and by the
        /// import handler.
        /// </summary>
        ErrorStatus mStatus = ErrorStatus.FAIL;
        CPbapDataParser mParser;
        bool mIsConnected;
        VCardImporter vcardImporter = new VCardImporter();
        /// <summary>
        /// Cards chosen for the session on the non-native path.
        /// </summary>
        List<string> mVCardsFound;
        PBAP_PULLPHONEBOOKCFG mPbapConfig;
        ClientApi mClientApi;
        int numberOfVCardsInResource;
        int numberOfContactsInPhoneBookForCurrentSession;
        List<String> listOfVCards;
        public System.ComponentModel.BackgroundWorker Worker
        {
            get { return mPullPhoneBookWorker; }
        }
        public int Count
        {
            get { return mVCardCount; }
        }
        public int Total
        {
            get { return mVCardTotal; }
        }
    }
}
