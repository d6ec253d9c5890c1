/*
 * Runs a page that walks the user through copying contacts from a paired Bluetooth phone over
 * PBAP, one screen state at a time. UpdateScreen is the single writer of screenState. It collapses
 * every panel and shows the ones for the new state, while states scr15 to scr21 instead show a
 * modal message box whose answer goes straight to OnMessageBoxResult to pick the next state.
 * Coming back from Bluetooth settings, marked by a key in isolated storage, starts a pairing
 * query. Its callback checks the device against a stored list, then asks the phone for a contact
 * count, and Continue starts the full phonebook pull, whose progress and completion callbacks move
 * the page on. The back key on scr10, a confirmed stop and leaving the page abort the PBAP client,
 * and a CANCELLED result returns to scr03 only while mWaitingForCancelToComplete is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using System.Windows.Resources;
using System.IO.IsolatedStorage;
using System.Text;
using System.Globalization;
using Switch.Resources;

namespace Switch
{
    public partial class TransferWizard : PhoneApplicationPage
    {
        private PBAP.VCardImporter vcardImporter = new PBAP.VCardImporter();
        
        /// <summary>
        /// Current wizard state, written only by UpdateScreen and read by the back key, button, tap
        /// and callback handlers to decide what each event means.
        /// </summary>
        private Screens screenState;
        /// <summary>
        /// A culture built from the UI culture's name so its NumberFormat can be changed (scr12
        /// sets whole-number percentages on it). Its Name also decides which of the two text runs
        /// holds the device name and which holds the contact count.
        /// </summary>
        private CultureInfo currentCI;        
        /// <summary>
        /// The one active PBAP client. GetVcardCount and GetPhonebook each replace it with a new
        /// instance wired to their own completion handler, so the callback that fires depends on
        /// which of them ran last.
        /// </summary>
        private PbapClient pbapClient;
        private BTPairingUtil btPairingUtil;
        private SDPParserWrapper sdpparser;
        /// <summary>
        /// The passcode dialog and the value it last reported; a non-empty value is also published
        /// in application resources under GlobalData.ObexPassCode.
        /// </summary>
        private SwitchUtils.PinCodeQuery obexPinCodeQuery;
        private string obexPinCode;
        /// <summary>
        /// Set after any successful count response, including a zero count. After a passcode is
        /// entered it decides whether the count or the full pull is retried.
        /// </summary>
        private bool gotVcardCount;
        /// <summary>
        /// True between a confirmed stop on scr20 and the CANCELLED callback. It is cleared by the
        /// back key on scr10, by leaving the page and by JumpBacktoScreen3.
        /// </summary>
        private bool mWaitingForCancelToComplete;
        /// <summary>
        /// Isolated-storage key whose presence means the page was left to open Bluetooth settings;
        /// code here checks only that the key exists, never its stored value.
        /// </summary>
        public string bluetoothSettingsReturnScreenKey = "bluetoothSettingsReturnScreen";
        /// <summary>
        /// Isolated-storage key holding the handle returned by ActiveA2DPSDPRecord, so
        /// RemoveSDPRecords can remove that record later, even from a new page instance.
        /// </summary>
        public string a2dpRecordKey = "A2DPrecord";
        /// <summary>
        /// Address of the paired device, captured on a successful pairing query and cleared once it
        /// is stored on the first progress update.
        /// </summary>
        private String macAddress = ""; 
        private ContactsTransfer.ContactsTransferDb contactsTransferDb;
        /// <summary>
        /// Hides the title on scr10 while that screen waits for a confirmed stop to finish; scr03
        /// and OnNavigatedTo reset it.
        /// </summary>
        private bool mTurnOffStartingText;
        /// <summary>
        /// When true, taps on the layout step through the screens and message box answers run
        /// through scr16 to scr21 in turn, and the constructor creates no SDP or pairing objects.
        /// </summary>
        private bool LVT = false;

        /// <summary>
        /// Wizard states: scr03 and scr10 to scr13 show panels, while scr15 to scr21 each show one
        /// message box handled by OnMessageBoxResult.
        /// </summary>
        public enum Screens 
        { 
            scr03,
            scr10,
            scr11,
            scr12,
            scr13,
            scr15,
            scr16,
            scr17,
            scr18,
            scr19,
            scr20,
            scr21
        };

        /// <summary>
        /// Starts with every panel collapsed until OnNavigatedTo picks the first state, and wires
        /// either the tap handler or the SDP and pairing callbacks depending on LVT.
        /// </summary>
        public TransferWizard()
        {
            InitializeComponent();

            CollapseAllContent();

            currentCI = new CultureInfo(CultureInfo.CurrentUICulture.Name);
            // For these cultures the title is moved down and given a fixed font size of 50.
            if (currentCI.Name == "da-DK" || currentCI.Name == "nl-NL" || currentCI.Name == "nb-NO" || currentCI.Name == "pt-BR" || currentCI.Name == "pt-PT")
            {
                PageTitle.Margin = new Thickness(9, 80, 0, 0);
                PageTitle.FontSize = 50;
            }

            ApplicationTitle1.Text = ApplicationTitle1.Text.ToUpper();

            // Monitor for user navigation away from this page
            PhoneApplicationFrame frame = ((App)Application.Current).RootFrame;
            frame.Obscured += RootFrame_Obscured;
            frame.Unobscured += RootFrame_Unobscured;

            if (LVT)
            {
                LayoutRoot.Tap += new EventHandler<System.Windows.Input.GestureEventArgs>(LayoutRoot_Tap);
            }
            else
            {
                sdpparser = new SDPParserWrapper();
                // SDPQueryPBAPCompleted moves to scr11 when PBAP is reported as supported and to
                // scr16 when it is not.
                sdpparser.ServiceQueryCompleted += SDPQueryPBAPCompleted;
                sdpparser.ProviderQueryCompleted += SDPQueryProviderCompleted;

                btPairingUtil = new BTPairingUtil();
                // Pairing results arrive in PairingStatusQueryComplete; OnNavigatedTo starts the
                // query after the user returns from settings.
                btPairingUtil.PairingStatusQueryComplete += PairingStatusQueryComplete;

                // Do native init on device.
                if (Microsoft.Devices.Environment.DeviceType == Microsoft.Devices.DeviceType.Device)
                {
                    // The native layer is initialised only on a physical device, so the emulator
                    // skips it.
                    Native.Init();
                }
            }
        }

        /// <summary>
        /// Makes aScreen current: collapses everything, stops the indeterminate animation, stores
        /// the state, then shows that state's panels. Message box states block in MessageBox.Show
        /// and then call OnMessageBoxResult, which usually calls UpdateScreen again, so one state
        /// change can nest another.
        /// </summary>
        private void UpdateScreen(Screens aScreen)
        {
            CollapseAllContent();
            ProgressBar1.IsIndeterminate = false;

            // Stored before the switch because OnMessageBoxResult, called from inside the message
            // box cases, reads screenState to know which box was answered.
            screenState = aScreen;
            switch (screenState)
            {
                case Screens.scr03:
                    {
                        mTurnOffStartingText = false;
                        PageTitle.Text = L10n.text_switch_preparing_title;
                        ApplicationTitle1.Visibility = Visibility.Visible;
                        PageTitle.Visibility = Visibility.Visible;
                        BodyStack1.Visibility = Visibility.Visible;
                        BodyMessage1.Visibility = Visibility.Visible;
                        ContinueButton.Visibility = Visibility.Visible;
                        // Any passcode from an earlier attempt is dropped whenever the wizard
                        // returns to its first screen.
                        ClearObexPasscode();
                        break;
                    }
                case Screens.scr10:
                    {
                        PageTitle.Text = L10n.text_switch_start;
                        ApplicationTitle1.Visibility = Visibility.Visible;
                        // After a confirmed stop the title stays hidden, so scr10 shows only the
                        // spinning bar while the abort completes.
                        if (!mTurnOffStartingText)
                        {
                            PageTitle.Visibility = Visibility.Visible;
                        }
                        ProgressBar1.Visibility = Visibility.Visible;
                        ProgressBar1.IsIndeterminate = true;
                        break;
                    }
                case Screens.scr11:
                    {
                        PageTitle.Text = L10n.text_switch_ready_title;
                        // In LVT mode the bar and message get fixed values instead of a count from
                        // the phone. The ru-RU branch swaps the two runs, matching the order used
                        // by the pairing and count callbacks.
                        if (LVT)
                        {
                            ProgressBar2.Maximum = 1337;
                            ProgressBar2.Value = 404;
                            if (currentCI.Name == "ru-RU")
                            {
                                BodyMessage2aRun1.Text = "Nokia N8";
                                BodyMessage2aRun2.Text = ProgressBar2.Maximum.ToString();
                            }
                            else
                            {
                                BodyMessage2aRun1.Text = ProgressBar2.Maximum.ToString();
                                BodyMessage2aRun2.Text = "Nokia N8";
                            }
                        }
                        ApplicationTitle1.Visibility = Visibility.Visible;
                        PageTitle.Visibility = Visibility.Visible;
                        BodyStack2.Visibility = Visibility.Visible;
                        BodyTitle2.Visibility = Visibility.Visible;
                        BodyMessage2a.Visibility = Visibility.Visible;
                        BodyMessage2b.Visibility = Visibility.Visible;
                        ContinueButton.Visibility = Visibility.Visible;
                        break;
                    }
                case Screens.scr12:
                    {
                        PageTitle.Text = L10n.text_switch_transferring_title;
                        // This changes currentCI for every later "P" format. For example, 37 of
                        // 120 gives 0.308, shown as about 31 percent instead of with decimals.
                        currentCI.NumberFormat.PercentDecimalDigits = 0;
                        ProgressBar2Percentage.Text = (ProgressBar2.Value / ProgressBar2.Maximum).ToString("P", currentCI);
                        // The items text is formatted with the current value first and the maximum
                        // second.
                        ProgressBar2Message1.Text = string.Format(L10n.text_switch_items, ProgressBar2.Value, ProgressBar2.Maximum);
                        ApplicationTitle1.Visibility = Visibility.Visible;
                        PageTitle.Visibility = Visibility.Visible;
                        ProgressBar2Title1.Visibility = Visibility.Visible;
                        ProgressBar2Percentage.Visibility = Visibility.Visible;
                        ProgressBar2.Visibility = Visibility.Visible;
                        ProgressBar2Message1.Visibility = Visibility.Visible;
                        CancelButton.Visibility = Visibility.Visible;
                        break;
                    }
                case Screens.scr13:
                    {
                        PageTitle.Text = L10n.text_switch_finished_title;
                        if (LVT)
                        {
                            ProgressBar2.Value = ProgressBar2.Maximum;
                            ProgressBar2Percentage.Text = (ProgressBar2.Value / ProgressBar2.Maximum).ToString("P", currentCI);
                        }
                        // The success message reports ProgressBar2.Value as the number of contacts
                        // transferred; NO_CONTACTS also lands here with whatever value was
                        // reached.
                        ProgressBar2Message2.Text = string.Format(L10n.text_switch_successful_transfer, ProgressBar2.Value);
                        ApplicationTitle1.Visibility = Visibility.Visible;
                        PageTitle.Visibility = Visibility.Visible;
                        ProgressBar2Title1.Visibility = Visibility.Visible;
                        ProgressBar2Percentage.Visibility = Visibility.Visible;
                        ProgressBar2.Visibility = Visibility.Visible;
                        ProgressBar2Message2.Visibility = Visibility.Visible;
                        DoneButton.Visibility = Visibility.Visible;
                        break;
                    }
                case Screens.scr15:
                    {
                        // OK on this prompt starts a new count for the already known device;
                        // Cancel returns to scr03.
                        OnMessageBoxResult(MessageBox.Show(L10n.text_switch_already_transferred, L10n.text_switch_pairing, MessageBoxButton.OKCancel));
                        break;
                    }
                case Screens.scr16:
                    {
                        OnMessageBoxResult(MessageBox.Show(L10n.text_switch_try_again, L10n.text_switch_pairing, MessageBoxButton.OK));
                        break;
                    }
                case Screens.scr17:
                    {
                        OnMessageBoxResult(MessageBox.Show(L10n.text_switch_no_connection, L10n.text_switch_pairing, MessageBoxButton.OK));
                        break;
                    }
                case Screens.scr18:
                    {
                        OnMessageBoxResult(MessageBox.Show(L10n.text_switch_connection_lost, L10n.text_switch_transfer, MessageBoxButton.OK));
                        break;
                    }
                case Screens.scr19:
                    {
                        OnMessageBoxResult(MessageBox.Show(L10n.text_switch_empty_vcard, L10n.text_switch_transfer, MessageBoxButton.OK));
                        break;
                    }
                case Screens.scr20:
                    {
                        // OK stops the pull and waits on scr10 for the cancel to finish; Cancel
                        // goes back to scr12 while the pull continues.
                        OnMessageBoxResult(MessageBox.Show(L10n.text_switch_stop_transfer, L10n.text_switch_transfer, MessageBoxButton.OKCancel));
                        break;
                    }
                case Screens.scr21:
                    {
                        OnMessageBoxResult(MessageBox.Show(L10n.text_switch_no_contacts, L10n.text_switch_transfer, MessageBoxButton.OK));
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Called from the CANCELLED callbacks. It leaves the screen only if it is still scr10, so
        /// a screen the user has moved to in the meantime stays, and it clears the wait flag either
        /// way.
        /// </summary>
        private void JumpBacktoScreen3()
        {
            if (screenState == Screens.scr10)
            {
                UpdateScreen(Screens.scr03);
            }
            mWaitingForCancelToComplete = false;
        }

        /// <summary>
        /// Drops the page's reference and forces a garbage collection. It neither aborts nor
        /// unsubscribes the old client.
        /// </summary>
        private void ReleasePbapClient()
        {
            if (pbapClient != null)
            {
                pbapClient = null;
                GC.Collect();
            }
        }

        private void LaunchBluetoothSettings()
        {
            // The value added here is what OnNavigatedTo checks on return to resume at the
            // connecting screen and start the pairing query. A second tap before the settings
            // page opens sets the same value again.
            IsolatedStorageSettings.ApplicationSettings[bluetoothSettingsReturnScreenKey] = Screens.scr10;
            IsolatedStorageSettings.ApplicationSettings.Save();

            if (Native.IsNativeEnvironment())
            {
                // RemoveSDPRecords runs first so the key is absent when ActivateSDPRecords adds
                // it; Add on IsolatedStorageSettings throws if the key already exists.
                RemoveSDPRecords();

                ActivateSDPRecords();

                Native.Instance().UnPairUnsupportedDevice();

                // Set to true here and reset to false in OnNavigatedFrom, but only when the page
                // is left without the settings key present.
                Native.Instance().RegSetDisplayNotSupportedAsConnected(true);
                Native.Instance().ActivateBTMonitoring();
            }

            Microsoft.Phone.Tasks.ConnectionSettingsTask connectionSettingsTask = new Microsoft.Phone.Tasks.ConnectionSettingsTask();
            connectionSettingsTask.ConnectionSettingsType = Microsoft.Phone.Tasks.ConnectionSettingsType.Bluetooth;
            connectionSettingsTask.Show();
        }

        /// <summary>
        /// Starts a new count request. The result arrives in PbapGetVcardCountComplete, which reads
        /// VCardTotal from pbapClient and so needs that instance to still be current.
        /// </summary>
        private void GetVcardCount()
        {
            if (pbapClient != null)
            {
                pbapClient.IsBusy();
            }
            ReleasePbapClient();
            // Reset so that, until this count succeeds, a passcode retry repeats the count rather
            // than starting the pull.
            gotVcardCount = false;
            pbapClient = new PbapClient();
            pbapClient.PbapPullPhonebookComplete += PbapGetVcardCountComplete;
            // When not running natively the address is an empty string.
            pbapClient.GetNumberOfContacts(GetConnectedDeviceBluetoothMACAddress());
        }


        /// <summary>
        /// Starts the full pull, passing ProgressBar2.Maximum, which the count callback set, as the
        /// expected number of contacts. Progress and completion arrive in
        /// PbapTransferProgressUpdate and PbapTransferComplete.
        /// </summary>
        private void GetPhonebook()
        {
            ReleasePbapClient();
            pbapClient = new PbapClient();
            pbapClient.PbapProgressUpdate += PbapTransferProgressUpdate;
            pbapClient.PbapPullPhonebookComplete += PbapTransferComplete;
            pbapClient.StartPhonebookPull(GetConnectedDeviceBluetoothMACAddress(), (int)ProgressBar2.Maximum);
        }

        /// <summary>
        /// A new dialog is created for each request; its PasscodeUpdate handler retries the step
        /// that needed the passcode.
        /// </summary>
        private void ShowObexPinQuery()
        {
            // Get passcode from user
            obexPinCodeQuery = new SwitchUtils.PinCodeQuery();
            obexPinCodeQuery.PasscodeUpdate += ObexPinCodeQuery_PasscodeUpdate;
            obexPinCodeQuery.Show();
        }

        /// <summary>
        /// Removes any stored passcode, so the Add in the passcode handler never meets an existing
        /// key, since ResourceDictionary.Add rejects duplicates.
        /// </summary>
        private void ClearObexPasscode()
        {
            if (Application.Current.Resources.Contains(GlobalData.ObexPassCode))
            {
                Application.Current.Resources.Remove(GlobalData.ObexPassCode);
            }
        }

        /// <summary>
        /// The native call fills a 20-character buffer. Outside the native environment the result
        /// is an empty string.
        /// </summary>
        private string GetConnectedDeviceBluetoothMACAddress()
        {
            StringBuilder macAddr = new StringBuilder(20);
            if (Native.IsNativeEnvironment())
            {
                Native.Instance().GetUnsupportedDeviceBluetoothAddress(macAddr);
            }
            return macAddr.ToString();
        }

        /// <summary>
        /// Same pattern with a 256-character buffer; returns an empty string outside the native
        /// environment.
        /// </summary>
        private string GetConnectedDeviceName()
        {
            StringBuilder deviceName = new StringBuilder(256);
            if (Native.IsNativeEnvironment())
            {
                Native.Instance().GetUnsupportedDeviceName(deviceName);
            }
            return deviceName.ToString();
        }

        /// <summary>
        /// Activates the native record and persists its handle under a2dpRecordKey so it can be
        /// removed when the page is left or settings are opened again.
        /// </summary>
        private void ActivateSDPRecords()
        {
            UInt64 activatedA2DPRecord = 0;
            Native.Instance().ActiveA2DPSDPRecord(out activatedA2DPRecord);            
            IsolatedStorageSettings.ApplicationSettings.Add(a2dpRecordKey, activatedA2DPRecord);
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// Does nothing when no handle is stored. Removing the key as well makes a second call a
        /// no-op.
        /// </summary>
        private void RemoveSDPRecords()
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(a2dpRecordKey))
            {
                UInt64 A2DPRecord = (UInt64)IsolatedStorageSettings.ApplicationSettings[a2dpRecordKey];
                Native.Instance().RemoveA2DPSDPRecord(A2DPRecord);
                IsolatedStorageSettings.ApplicationSettings.Remove(a2dpRecordKey);
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }

        /// <summary>
        /// Only direct children of the two panels are collapsed; nested elements keep their own
        /// visibility, which is why UpdateScreen sets both the stacks and the messages inside them.
        /// </summary>
        private void CollapseAllContent()
        {
            // hide all of the title sub-panels
            int titlePanelChildCount = TitlePanel.Children.Count;
            for (int i = 0; i < titlePanelChildCount; ++i)
            {
                TitlePanel.Children.ElementAt(i).Visibility = Visibility.Collapsed;
                if (LVT)
                {
                    TitlePanel.Children.ElementAt(i).IsHitTestVisible = false;
                }
            }
            // hide all of the content sub-panels
            int contentPanelChildCount = ContentPanel.Children.Count;
            for (int i = 0; i < contentPanelChildCount; ++i)
            {
                ContentPanel.Children.ElementAt(i).Visibility = Visibility.Collapsed;
                if (LVT)
                {
                    ContentPanel.Children.ElementAt(i).IsHitTestVisible = false;
                }
            }
        }
        
        /// <summary>
        /// Back is consumed on every state except scr03. On scr10 it aborts any busy request, on
        /// scr11 and scr13 it returns to the start, on scr12 it asks whether to stop, and on the
        /// other states it does nothing.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
             // Cancel the event, we'll handle it
            e.Cancel = true;

            switch (screenState)
            {
                case Screens.scr03:
                    // Do not cancel the event on screen 3, as the user might want
                    // to quit the process altogether, let the app do its default
                    // action here.
                    e.Cancel = false;
                    break;
                case Screens.scr10:
                    // Cleared first so the CANCELLED callback from this abort does not trigger a
                    // second jump to scr03.
                    mWaitingForCancelToComplete = false;
                    if (pbapClient != null)
                    {
                        if (pbapClient.IsBusy())
                        {
                            pbapClient.Abort();
                        }
                    }
                    UpdateScreen(Screens.scr03);
                    break;
                case Screens.scr11:
                case Screens.scr13:
                    UpdateScreen(Screens.scr03);
                    break;
                case Screens.scr12:
                    UpdateScreen(Screens.scr20);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Picks the next state from the answer and from screenState, which UpdateScreen set before
        /// showing the box.
        /// </summary>
        private void OnMessageBoxResult(MessageBoxResult aResult)
        {
            if (LVT)
            {
                OnLvtMessageBoxResult(aResult);
                return;
            }
            switch (screenState)
            {
                case Screens.scr15:
                    {
                        if (aResult == MessageBoxResult.OK)
                        {
                            GetVcardCount();
                            UpdateScreen(Screens.scr10);
                        }
                        else
                        {
                            UpdateScreen(Screens.scr03);
                        }
                        break;
                    }
                case Screens.scr19:
                    {
                        // Since empty VCard was returned by pbap client, we can assume that we downloaded one less than we thought.
                        ProgressBar2.Maximum = ProgressBar2.Maximum - 1;
                        ProgressBar2.Value = ProgressBar2.Value - 1;
                        ProgressBar2.Value = ProgressBar2.Value + 1;
                        // Redraws the percentage and item text from the adjusted values, and
                        // stores the device if its address is still pending.
                        PbapTransferProgressUpdate(ProgressBar2.Value);
                        UpdateScreen(Screens.scr13);
                        break;
                    }
                case Screens.scr20:
                    {
                        if (aResult == MessageBoxResult.OK)
                        {
                            // The abort completes later through the CANCELLED callback, so the
                            // flag is set after the screen change to wait for it.
                            // JumpBacktoScreen3 then returns to the first screen only if the page
                            // is still on the connecting screen.
                            pbapClient.Abort();
                            mTurnOffStartingText = true;
                            UpdateScreen(Screens.scr10);
                            mWaitingForCancelToComplete = true;
                        }
                        else
                        {
                            UpdateScreen(Screens.scr12);
                        }
                        break;
                    }
                // These boxes only inform the user, so any answer restarts the wizard.
                case Screens.scr16:
                case Screens.scr17:
                case Screens.scr18:
                case Screens.scr21:
                    UpdateScreen(Screens.scr03);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Ignores the answer and chains each box to the next, from scr15 through scr21, and then
        /// back to scr03.
        /// </summary>
        private void OnLvtMessageBoxResult(MessageBoxResult aResult)
        {
            switch (screenState)
            {
                case Screens.scr15:
                    {
                        UpdateScreen(Screens.scr16);
                        break;
                    }
                case Screens.scr16:
                    {
                        UpdateScreen(Screens.scr17);
                        break;
                    }
                case Screens.scr17:
                    {
                        UpdateScreen(Screens.scr18);
                        break;
                    }
                case Screens.scr18:
                    {
                        UpdateScreen(Screens.scr19);
                        break;
                    }
                case Screens.scr19:
                    {
                        UpdateScreen(Screens.scr20);
                        break;
                    }
                case Screens.scr20:
                    {
                        UpdateScreen(Screens.scr21);
                        break;
                    }
                case Screens.scr21:
                default:
                    {
                        UpdateScreen(Screens.scr03);
                        break;
                    }
            }
        }
        
        /// <summary>
        /// On scr03 it opens Bluetooth settings. On scr11 a zero count shows the no-contacts box;
        /// otherwise it starts the pull.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            if (screenState == Screens.scr03)
            {
                LaunchBluetoothSettings();
            }
            else if (screenState == Screens.scr11)
            {
                if (ProgressBar2.Maximum == 0)
                {
                    UpdateScreen(Screens.scr21);
                    return;
                }
                GetPhonebook();
                // Zeroed before UpdateScreen so the scr12 text, computed from Value, starts at
                // zero percent.
                ProgressBar2.Value = 0;
                UpdateScreen(Screens.scr12);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (screenState == Screens.scr12)
            {
                UpdateScreen(Screens.scr20);
            }
        }

        /// <summary>
        /// Natively, the People hub is launched and the page stays on scr13; otherwise the wizard
        /// restarts.
        /// </summary>
        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            if (screenState == Screens.scr13)
            {
                if (Native.IsNativeEnvironment())
                {
                    Native.Instance().LaunchPeopleHub();
                }
                else
                {
                    UpdateScreen(Screens.scr03);
                }
            }
        }

        /// <summary>
        /// Only wired when LVT is true. Each tap moves one step from scr03 to scr15, and any other
        /// state returns to scr03.
        /// </summary>
        private void LayoutRoot_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            switch (screenState)
            {
                case Screens.scr03:
                    UpdateScreen(Screens.scr10);
                    break;
                case Screens.scr10:
                    UpdateScreen(Screens.scr11);
                    break;
                case Screens.scr11:
                    UpdateScreen(Screens.scr12);
                    break;
                case Screens.scr12:
                    UpdateScreen(Screens.scr13);
                    break;
                case Screens.scr13:
                    UpdateScreen(Screens.scr15);
                    break;
                default:
                    UpdateScreen(Screens.scr03);
                    break;
            }
        }

        /// <summary>
        /// An empty passcode is ignored. Otherwise the passcode is stored and the step that needed
        /// it is retried: the count if it has not yet succeeded, else the full pull.
        /// </summary>
        private void ObexPinCodeQuery_PasscodeUpdate(object source, RoutedEventArgs args)
        {
            obexPinCode = obexPinCodeQuery.Passcode;
            if(obexPinCode.Length > 0)
            {
                ClearObexPasscode();
                // Cleared first because Add throws if the key is already present.
                Application.Current.Resources.Add(GlobalData.ObexPassCode,  obexPinCode);

                if (gotVcardCount)
                {
                    GetPhonebook();
                }
                else
                {
                    GetVcardCount();
                }
            }
        }

        /// <summary>
        /// A known device gets the already-transferred prompt, but only while scr10 is showing. An
        /// unknown device goes straight to a count request.
        /// </summary>
        private void PairingStatusQueryComplete(int btstatus, bool paired)
        {
            // Enabled together with paired is the only success case. Any other result falls
            // back to the no-connection prompt, but only while the connecting screen is showing.
            if (btstatus == (int)BTStatus.Enabled && paired == true)
            {
                // Display device name.
                if (currentCI.Name == "ru-RU")
                {
                    BodyMessage2aRun1.Text = GetConnectedDeviceName();
                }
                else
                {
                    BodyMessage2aRun2.Text = GetConnectedDeviceName();
                }

                // Check if we already know this device.
                this.macAddress = GetConnectedDeviceBluetoothMACAddress();

                if (contactsTransferDb == null)
                {
                    contactsTransferDb = new ContactsTransfer.ContactsTransferDb();
                }

                if (contactsTransferDb.IsKnownDevice(this.macAddress))
                {
                    // The return key is removed here as well, so a later visit starts at scr03.
                    if (IsolatedStorageSettings.ApplicationSettings.Contains(bluetoothSettingsReturnScreenKey))
                    {
                        // remove the key so user performing a restore on a different machine will launch bluetooth settings if bluetooth is not already on
                        IsolatedStorageSettings.ApplicationSettings.Remove(bluetoothSettingsReturnScreenKey);
                        IsolatedStorageSettings.ApplicationSettings.Save();
                    }

                    if (screenState == Screens.scr10)
                    {
                        UpdateScreen(Screens.scr15);
                    }
                } // Not known
                else
                {
                    // The count starts without checking screenState; its callback moves the page
                    // to scr11 or scr21.
                    GetVcardCount();
                }
            }
            else if (screenState == Screens.scr10)
            {
                UpdateScreen(Screens.scr17);
            }
        }

        /// <summary>
        /// Supported moves to the ready screen and unsupported to the try-again box.
        /// </summary>
        private void SDPQueryPBAPCompleted(bool supported)
        {
            if (supported)
            {
                UpdateScreen(Screens.scr11);
            }
            else
            {
                UpdateScreen(Screens.scr16);
            }
        }

        private void SDPQueryProviderCompleted(bool found)
        {
        }

        /// <summary>
        /// Sets the bar and redraws its text. For example, 30 of 120 shows 25 percent, and a zero
        /// maximum shows a fixed "100%" instead of dividing by zero.
        /// </summary>
        private void PbapTransferProgressUpdate(double progress)
        {
            ProgressBar2.Value = progress;
            if (ProgressBar2.Maximum != 0)
            {
                ProgressBar2Percentage.Text = (ProgressBar2.Value / ProgressBar2.Maximum).ToString("P", currentCI);
            }
            else
            {
                ProgressBar2Percentage.Text = "100%";
            }
            ProgressBar2Message1.Text = string.Format(L10n.text_switch_items, ProgressBar2.Value, ProgressBar2.Maximum);

            // The device is stored on the first update only, because macAddress is then emptied. A
            // later pairing with the same device then leads to the scr15 prompt.
            if ((contactsTransferDb != null) && (this.macAddress.Length > 0))
            {
                this.contactsTransferDb.StoreDevice(this.macAddress);
                this.macAddress = string.Empty;
            }
        }

        /// <summary>
        /// Maps the pull result to a screen: success and no contacts show the finish screen, an
        /// empty vCard shows scr19, a passcode request opens the dialog, and any unlisted status
        /// shows connection lost.
        /// </summary>
        private void PbapTransferComplete(PBAP.ErrorStatus importStatus)
        {
            switch (importStatus)
            {
                case PBAP.ErrorStatus.SUCCESS:
                    UpdateScreen(Screens.scr13);
                    break;
                case PBAP.ErrorStatus.CANCELLED:
                    // A cancel caused by the back key or by leaving the page clears the flag
                    // first, so it causes no screen change here.
                    if (mWaitingForCancelToComplete)
                    {
                        JumpBacktoScreen3();
                    }
                    break;
                case PBAP.ErrorStatus.NO_CONTACTS:
                    UpdateScreen(Screens.scr13);
                    break;
                case PBAP.ErrorStatus.PASSCODE_REQUIRED:
                    ShowObexPinQuery();
                    break;
                case PBAP.ErrorStatus.EMPTY_VCARD:
                    UpdateScreen(Screens.scr19);
                    break;
                default:
                    UpdateScreen(Screens.scr18);
                    break;
            }
        }

        /// <summary>
        /// Maps the count result to a screen. A positive total sets the bar maximum and the count
        /// text, and zero shows the no-contacts box.
        /// </summary>
        private void PbapGetVcardCountComplete(PBAP.ErrorStatus importStatus)
        {
            switch (importStatus)
            {
                case PBAP.ErrorStatus.SUCCESS:
                    if (pbapClient.VCardTotal() > 0)
                    {
                        ProgressBar2.Maximum = pbapClient.VCardTotal();
                        if (currentCI.Name == "ru-RU")
                        {
                            // For ru-RU the count goes in the second run, because the device name
                            // is in the first.
                            BodyMessage2aRun2.Text = ProgressBar2.Maximum.ToString();
                        }
                        else
                        {
                            BodyMessage2aRun1.Text = ProgressBar2.Maximum.ToString();
                        }
                        UpdateScreen(Screens.scr11);
                    }
                    else
                    {
                        UpdateScreen(Screens.scr21);
                    }
                    // Set even for a zero count, so a later passcode entry retries the pull rather
                    // than the count.
                    gotVcardCount = true;
                    break;
                case PBAP.ErrorStatus.CANCELLED:
                    if (mWaitingForCancelToComplete)
                    {
                        JumpBacktoScreen3();
                    }
                    break;
                // At the count stage a passcode request shows the try-again box instead of opening
                // the passcode dialog.
                case PBAP.ErrorStatus.PASSCODE_REQUIRED:
                    UpdateScreen(Screens.scr16);
                    break;
                default:
                    UpdateScreen(Screens.scr16);
                    break;
            }
        }

        /// <summary>
        /// Removes the most recent back-stack entry so the back key does not return to the page
        /// before this one.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            mTurnOffStartingText = false;
            ((App)Application.Current).RootFrame.RemoveBackEntry();

            // The settings key is removed so that the next visit starts at scr03. The pairing
            // query then runs while scr10 shows the waiting bar.
            if (IsolatedStorageSettings.ApplicationSettings.Contains(bluetoothSettingsReturnScreenKey))
            {
                IsolatedStorageSettings.ApplicationSettings.Remove(bluetoothSettingsReturnScreenKey);
                IsolatedStorageSettings.ApplicationSettings.Save();

                if (btPairingUtil != null)
                {
                    btPairingUtil.StartPairingStatusQuery();
                }
                UpdateScreen(Screens.scr10);
            }
            else
            {
                UpdateScreen(Screens.scr03);
            }
        }

        /// <summary>
        /// Aborts any running request. When the user is leaving for Bluetooth settings, the SDP
        /// record and the connected display setting are kept; otherwise the record is removed and
        /// the setting is reset.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            bool clearDisplayAsConnected = true;
            mWaitingForCancelToComplete = false;

            if (pbapClient != null)
            {
                pbapClient.Abort();
            }

            if (IsolatedStorageSettings.ApplicationSettings.Contains(bluetoothSettingsReturnScreenKey))
            {
                // If we got here, user has opened bluetooth settings
                clearDisplayAsConnected = false;
            }
            else
            {
                RemoveSDPRecords();
            }

            if (Native.IsNativeEnvironment())
            {
                if (clearDisplayAsConnected)
                {
                    // Always reset to normal on pause
                    Native.Instance().RegSetDisplayNotSupportedAsConnected(false);
                }
            }
        }

        #region Event Handlers

        private void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
        }

        private void RootFrame_Unobscured(object sender, EventArgs e)
        {
        }

        #endregion
    }
}
