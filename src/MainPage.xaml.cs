/*
 * Runs a single phone page that copies contacts from a paired Bluetooth device into the phone by
 * stepping through a set of screens. UpdateScreen hides every panel child and shows the elements
 * of the chosen Screens value. The scr15–scr21 values are message boxes, and their result goes to
 * OnMessageBoxResult, which picks the next screen. The main path goes: Continue opens Bluetooth
 * settings, OnNavigatedTo resumes at scr10 and queries pairing, PairingStatusQueryComplete asks
 * for the vCard count, and Continue on scr11 starts the phonebook pull with progress callbacks.
 * The UI handlers and PBAP callbacks share pbapClient, gotVcardCount, mWaitingForCancelToComplete,
 * macAddress and the current screen. When LVT is true, no Bluetooth objects are created and taps
 * on the layout step through the screens with sample values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Windows.Input;
using Microsoft.Phone.Tasks;
using System.IO.IsolatedStorage;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Globalization;
using Microsoft.Devices;
using System.Linq;

using ContactsTransfer;
using SwitchUtils;

namespace Switch
{
    public partial class MainPage : PhoneApplicationPage
    {
        // Constructor
        public MainPage()
        {
            // This must run before any named element such as PageTitle or ProgressBar2 is used
            // below.
            InitializeComponent();

            // A new instance is built from the culture name so its NumberFormat can be changed
            // later, since scr12 sets PercentDecimalDigits on it; culture objects returned by
            // CurrentUICulture can be read-only.
            currentCI = new CultureInfo(CultureInfo.CurrentUICulture.Name);

            // This is an exact name match, so a culture such as nl-BE keeps the default title
            // layout.
            if (currentCI.Name == "da-DK" || currentCI.Name == "nl-NL" || currentCI.Name == "nb-NO" || currentCI.Name == "pt-BR" || currentCI.Name == "pt-PT")
            {
                // Shorten Text block
                PageTitle.Margin = new Thickness(9, 80, 0, 0);
                PageTitle.FontSize = 50;
            }

            // Automatically get version
            ApplicationVersion.Text = GetAppAttribute("Version");

            // Event handler for Obscured and Unobscured events.
            PhoneApplicationFrame phoneAppFrame = (Application.Current as App).RootFrame;
            // Both handlers are empty in this page, so these subscriptions have no effect on the
            // screen flow.
            phoneAppFrame.Obscured += new EventHandler<ObscuredEventArgs>(RootFrame_Obscured);
            phoneAppFrame.Unobscured += new EventHandler(RootFrame_Unobscured);

            // In LVT mode only the tap handler is attached; btPairingUtil, sdpparser and the
            // native layer are not set up.
            if (LVT)
            {
                LayoutRoot.Tap += new EventHandler<System.Windows.Input.GestureEventArgs>(LayoutRoot_Tap);
            }
            else
            {

                // The SDP service result maps to scr11 when supported and to scr16 otherwise; the
                // provider result has an empty handler.
                sdpparser = new SDPParserWrapper();
                sdpparser.ServiceQueryCompleted += new SDPParserWrapper.SDPServiceQueryHandler(SDPQueryPBAPCompleted);
                sdpparser.ProviderQueryCompleted += new SDPParserWrapper.SDPProviderQueryHandler(SDPQueryProviderCompleted);

                // Its query is started in OnNavigatedTo when the page resumes at scr10, and its
                // result arrives in PairingStatusQueryComplete.
                btPairingUtil = new BTPairingUtil();
                btPairingUtil.PairingStatusQueryComplete += new BTPairingUtil.PairingStatusQueryHandler(PairingStatusQueryComplete);

                // Native calls in this page are guarded either by this emulator check or by
                // Native.IsNativeEnvironment.
                if (Microsoft.Devices.Environment.DeviceType != DeviceType.Emulator)
                {
                    // Initialize Native Methods
                    Native.Init();
                }
            }
        }

        /**
         * Update main UI screen
         */
        public enum Screens {scr03, scr10, scr11, scr12, scr13, scr15, scr16, scr17, scr18, scr19, scr20, scr21};

        /// <summary>
        /// This is the current screen; the back key, message box, button and tap handlers all
        /// switch on it, and only UpdateScreen and OnNavigatedTo assign it.
        /// </summary>
        private Screens screen;
        private CultureInfo currentCI;

        /// <summary>
        /// Every element not named in the chosen case stays collapsed, so each case must list all
        /// the elements its screen needs.
        /// </summary>
        private void UpdateScreen(Screens aScreen)
        {
            // Reset all screens by hiding all elements
            var titlePanelChildCount = TitlePanel.Children.Count;
            // The counts are read once; the loops only change element properties, never the
            // collections.
            for (var i = 0; i < titlePanelChildCount; i++)
            {
                TitlePanel.Children.ElementAt(i).Visibility = Visibility.Collapsed;
                // In LVT mode the children also stop taking hits, so taps reach the LayoutRoot tap
                // handler that drives the walk.
                if (LVT)
                {
                    TitlePanel.Children.ElementAt(i).IsHitTestVisible = false;
                }
            }
            var contentPanelChildCount = ContentPanel.Children.Count;
            for (var i = 0; i < contentPanelChildCount; i++)
            {
                ContentPanel.Children.ElementAt(i).Visibility = Visibility.Collapsed;
                if (LVT)
                {
                    ContentPanel.Children.ElementAt(i).IsHitTestVisible = false;
                }
            }
            // This stops the indeterminate animation on every change; only scr10 turns it back on.
            ProgressBar1.IsIndeterminate = false;

            // Update screen Id
            screen = aScreen;

            // Show current screen
            switch (screen)
            {
                // Entering the start screen drops any stored OBEX passcode, so a new session
                // prompts again if the device asks for one.
                case Screens.scr03: // start pairing mode screen
                    ApplicationTitle1.Visibility = Visibility.Visible;
                    ApplicationVersion.Visibility = Visibility.Visible;
                    PageTitle.Visibility = Visibility.Visible;
                    BodyStack1.Visibility = Visibility.Visible;
                    BodyTitle1.Visibility = Visibility.Visible;
                    BodyMessage1.Visibility = Visibility.Visible;
                    ContinueButton.Visibility = Visibility.Visible;

                    ClearObexPasscode();
                    break; // scr03

                case Screens.scr10: // pairing mode screen
                    ApplicationTitle1.Visibility = Visibility.Visible;
                    PageTitle.Visibility = Visibility.Visible;
                    ProgressBar1.Visibility = Visibility.Visible;
                    ProgressBar1.IsIndeterminate = true;

                    break; // scr10

                case Screens.scr11: // number of contact items screen
                    // These are fixed sample values for the LVT walk, shown in place of a real
                    // count and device name.
                    if (LVT)
                    {
                        ProgressBar2.Maximum = 1337;
                        ProgressBar2.Value = 404;

                        BodyMessage2aRun1.Text = ProgressBar2.Maximum.ToString();
                        BodyMessage2aRun2.Text = "<Device_Name>";
                    }

                    ApplicationTitle1.Visibility = Visibility.Visible;
                    PageTitle.Visibility = Visibility.Visible;
                    BodyStack2.Visibility = Visibility.Visible;
                    BodyTitle2.Visibility = Visibility.Visible;
                    BodyMessage2a.Visibility = Visibility.Visible;
                    BodyMessage2b.Visibility = Visibility.Visible;
                    ContinueButton.Visibility = Visibility.Visible;
					
                    break; // scr11
					
                case Screens.scr12: // transferring contact items screen
                    // Zero decimals stay set on currentCI, so every later percentage uses the same
                    // format. For example, Value 50 and Maximum 200 give 0.25, which shows as 25%
                    // in en-US.
                    currentCI.NumberFormat.PercentDecimalDigits = 0;
                    ProgressBar2Percentage.Text = (ProgressBar2.Value / ProgressBar2.Maximum).ToString("P", currentCI);
                    // The current item value and total are passed as format arguments 0 and 1 of
                    // the localized text.
                    ProgressBar2Message1.Text = string.Format(Switch.Resources.L10n.ResourceManager.GetString("text_switch_items"), ProgressBar2.Value, ProgressBar2.Maximum);
                    
                    ApplicationTitle2.Visibility = Visibility.Visible;
                    PageTitle.Visibility = Visibility.Visible;
                    ProgressBar2Title1.Visibility = Visibility.Visible;
                    ProgressBar2Percentage.Visibility = Visibility.Visible;
                    ProgressBar2.Visibility = Visibility.Visible;
                    ProgressBar2Message1.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;

                    break; // scr12

                case Screens.scr13: // transferring complete screen
                    if (LVT)
                    {
                        // In LVT mode the bar is filled so the completion screen shows 100%.
                        ProgressBar2.Value = ProgressBar2.Maximum;
                        ProgressBar2Percentage.Text = (ProgressBar2.Value / ProgressBar2.Maximum).ToString("P", currentCI);
                    }

                    // The argument is the bar value, which is the item count last reported by the
                    // transfer or set by the empty-vCard path.
                    ProgressBar2Message2.Text = string.Format(Switch.Resources.L10n.ResourceManager.GetString("text_switch_successful_transfer"), ProgressBar2.Value);
                    
                    ApplicationTitle2.Visibility = Visibility.Visible;
                    PageTitle.Visibility = Visibility.Visible;
                    ProgressBar2Title1.Visibility = Visibility.Visible;
                    ProgressBar2Percentage.Visibility = Visibility.Visible;
                    ProgressBar2.Visibility = Visibility.Visible;
                    ProgressBar2Message2.Visibility = Visibility.Visible;
                    DoneButton.Visibility = Visibility.Visible;
                    break; // s13

                case Screens.scr15:
                    // MessageBox.Show blocks until the box is dismissed, and the result goes
                    // straight to OnMessageBoxResult, which reads the screen value already set
                    // above. OK/Cancel is used only where Cancel leads somewhere different, which
                    // is here and scr20.
                    OnMessageBoxResult(MessageBox.Show(Switch.Resources.L10n.ResourceManager.GetString("text_switch_already_transferred"),
                                       Switch.Resources.L10n.ResourceManager.GetString("text_switch_pairing"),
                                       MessageBoxButton.OKCancel));
                    break;

                case Screens.scr16:
                    OnMessageBoxResult(MessageBox.Show(Switch.Resources.L10n.ResourceManager.GetString("text_switch_try_again"),
                                       Switch.Resources.L10n.ResourceManager.GetString("text_switch_pairing"),
                                       MessageBoxButton.OK));
                    break;

                case Screens.scr17:
                    OnMessageBoxResult(MessageBox.Show(Switch.Resources.L10n.ResourceManager.GetString("text_switch_no_connection"),
                                       Switch.Resources.L10n.ResourceManager.GetString("text_switch_pairing"),
                                       MessageBoxButton.OK));
                    break;

                case Screens.scr18:
                    OnMessageBoxResult(MessageBox.Show(Switch.Resources.L10n.ResourceManager.GetString("text_switch_connection_lost"),
                                       Switch.Resources.L10n.ResourceManager.GetString("text_switch_transfer"),
                                       MessageBoxButton.OK));
                    break;

                case Screens.scr19:
                    OnMessageBoxResult(MessageBox.Show(Switch.Resources.L10n.ResourceManager.GetString("text_switch_empty_vcard"),
                                       Switch.Resources.L10n.ResourceManager.GetString("text_switch_transfer"),
                                       MessageBoxButton.OK));
                    break;

                case Screens.scr20:
                    OnMessageBoxResult(MessageBox.Show(Switch.Resources.L10n.ResourceManager.GetString("text_switch_stop_transfer"),
                                       Switch.Resources.L10n.ResourceManager.GetString("text_switch_transfer"),
                                       MessageBoxButton.OKCancel));
                    break;

                case Screens.scr21:
                    OnMessageBoxResult(MessageBox.Show(Switch.Resources.L10n.ResourceManager.GetString("text_switch_no_contacts"),
                                       Switch.Resources.L10n.ResourceManager.GetString("text_switch_transfer"),
                                       MessageBoxButton.OK));
                    break;
            }
        }

        /// <summary>
        /// The same key is used in the page State and in isolated storage, and the only value ever
        /// stored under it is scr10.
        /// </summary>
        public string screenKey = "screen";

        /// <summary>
        /// Reads the package's WMAppManifest.xml through XmlXapResolver and returns the named
        /// attribute of the first App element, or null if that attribute is absent.
        /// </summary>
        private static string GetAppAttribute(string attributeName)
        {
            const string manifestName = "WMAppManifest.xml";
            const string appNodeName = "App";

            var settings = new XmlReaderSettings();
            settings.XmlResolver = new XmlXapResolver();

            using (XmlReader rdr = XmlReader.Create(manifestName, settings))
            {
                rdr.ReadToDescendant(appNodeName);
                // If no App element is found, ReadToDescendant leaves the reader off a start
                // element, so this check turns a malformed manifest into a FormatException.
                if (!rdr.IsStartElement())
                {
                    throw new FormatException(manifestName + " is missing " + appNodeName);
                }
                return rdr.GetAttribute(attributeName);
            }
        }

        /**
         * Application exit to being in pairing mode
         * Ad-hoc handling after some switch operation ends
         */
        private void JumpBacktoScreen3() {
            // The screen is changed only if the page is still waiting on scr10, so a screen the
            // user has moved to since is left alone. The flag is always cleared so a later
            // CANCELLED is ignored.
            if (screen == Screens.scr10) {
                UpdateScreen(Screens.scr03);
            }
            mWaitingForCancelToComplete = false;
        }

        private void ReleasePbapClient()
        {
            // Only the reference is dropped and a collection forced; Abort is not called here, so
            // callers that need a running transfer stopped call Abort themselves.
            if (pbapClient != null)
            {
                pbapClient = null;

                System.GC.Collect();
                
                System.Diagnostics.Debug.WriteLine(" ==== Releasing ==== ");
            }
        }

        /// <summary>
        /// Called from Continue on the start screen. The page then navigates away to the system
        /// settings, and OnNavigatedTo later picks up the scr10 marker.
        /// </summary>
        private void LaunchBluetoothSettings()
        {
            // The scr10 marker is kept in both the page State and isolated storage. This lets the
            // app resume at the pairing screen whether it comes back from the Bluetooth settings
            // page with its page state or from a fresh launch. A second tap before the settings
            // page opens sets the same marker again.
            State[screenKey] = Screens.scr10;
            IsolatedStorageSettings.ApplicationSettings[screenKey] = Screens.scr10;

            // On a device, the three native steps run in this order before the settings page
            // opens. OnNavigatedFrom keeps the registry flag set only while State still holds
            // scr10.
            if (Microsoft.Devices.Environment.DeviceType != DeviceType.Emulator)
            {
                // Unpair unsupported device
                Native.Instance().UnPairUnsupportedDevice();

                // proactive registry change for connected devices that don't support BT feature switch.
                Native.Instance().RegSetDisplayNotSupportedAsConnected(true);

                // Activate and Start Bluetooth Monitoring
                Native.Instance().ActivateBTMonitoring();
            }

            // launch default bluetooth settings page
            ConnectionSettingsTask connectionSettingsTask;
            // ConnectionSettingsTask opens the system Bluetooth page; Show navigates away from
            // this page.
            connectionSettingsTask = new ConnectionSettingsTask();
            connectionSettingsTask.ConnectionSettingsType = ConnectionSettingsType.Bluetooth;
            connectionSettingsTask.Show();
        }

        /// <summary>
        /// Starts a fresh client that only counts the contacts; the result arrives in
        /// PbapGetVcardCountComplete.
        /// </summary>
        private void GetVcardCount()
        {
            // A busy old client is only logged here, not aborted, before it is released.
            if ((pbapClient != null) && (pbapClient.IsBusy()))
            {
                Debug.WriteLine("**** status : {0}", pbapClient.IsBusy());
            }

            // Release before create new object, as original object might still be referenced
            ReleasePbapClient();

            // The flag is reset so that a passcode challenge during counting reruns the count and
            // not the pull.
            gotVcardCount = false;

            pbapClient = new PbapClient();
            pbapClient.PbapPullPhonebookComplete += new PbapClient.PbapPhonebookProgressCompleteHandler(PbapGetVcardCountComplete);
            // On the emulator the address is an empty string.
            pbapClient.GetNumberOfContacts(GetConnectedDeviceBluetoothMACAddress());
        }

        /// <summary>
        /// Starts the full pull with the count already held in ProgressBar2.Maximum, so it must
        /// follow a successful count. It is reached from Continue on scr11 or after a passcode
        /// entry once the count is known.
        /// </summary>
        private void GetPhonebook()
        {
            ReleasePbapClient();

            pbapClient = new PbapClient();
            pbapClient.PbapProgressUpdate += new PbapClient.PbapPhonebookProgressUpdateHandler(PbapTransferProgressUpdate);
            pbapClient.PbapPullPhonebookComplete += new PbapClient.PbapPhonebookProgressCompleteHandler(PbapTransferComplete);
            pbapClient.StartPhonebookPull(GetConnectedDeviceBluetoothMACAddress(), (int)ProgressBar2.Maximum);
        }

        private void ShowObexPinQuery()
        {
            // A new dialog is built on each challenge, and its PasscodeUpdate event retries the
            // step that asked for the passcode.
            obexPinCodeQuery = new PinCodeQuery();
            obexPinCodeQuery.PasscodeUpdate += new RoutedEventHandler(ObexPinCodeQuery_PasscodeUpdate);
            obexPinCodeQuery.Show();
        }

        private void ClearObexPasscode()
        {
            // delete existing key. Prevents multiple item insert of same key
            if (Application.Current.Resources.Contains(GlobalData.ObexPassCode))
            {
                // Removing the key first lets the passcode handler add it again without a
                // duplicate-key error in the resource dictionary.
                Application.Current.Resources.Remove(GlobalData.ObexPassCode);
            }
        }

        private string GetConnectedDeviceBluetoothMACAddress()
        {
            // Assumes Mac Address is 12 characters + 8 for format ( : x 5 ) = 20
            StringBuilder macAddress = new StringBuilder(20);

            if (Microsoft.Devices.Environment.DeviceType != DeviceType.Emulator)
            {
                Native.Instance().GetUnsupportedDeviceBluetoothAddress(macAddress);
            }

            return macAddress.ToString();
        }

        private string GetConnectedDeviceName()
        {
            // The device name is filled by native code into a 256-character buffer; on the
            // emulator it stays empty.
            StringBuilder deviceName = new StringBuilder(256);

            if (Microsoft.Devices.Environment.DeviceType != DeviceType.Emulator)
            {
                Native.Instance().GetUnsupportedDeviceName(deviceName);
            }

            return deviceName.ToString();
        }

        /**
         * user interface callbacks/functions
         */
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // Back is cancelled by default, so only the start screen lets the page close; every
            // other screen handles back inside the page.
            e.Cancel = true;

            switch (screen)
            {
                case Screens.scr03:
                    e.Cancel = false;
                    break;

                case Screens.scr10: 
                    // Back on the waiting screen goes straight to the start screen. The flag is
                    // cleared so a late CANCELLED does not trigger a second jump.
                    mWaitingForCancelToComplete = false;
                    if ((pbapClient != null) && (pbapClient.IsBusy()))
                    {
                        pbapClient.Abort();
                    }
                    UpdateScreen(Screens.scr03);
                    break;

                // From the count and completion screens, back returns to the start screen without
                // touching the client.
                case Screens.scr11: 
                case Screens.scr13: 
                    UpdateScreen(Screens.scr03);
                    break;

                case Screens.scr12: 
                    // During a transfer, back asks for confirmation through the stop box instead
                    // of leaving at once.
                    UpdateScreen(Screens.scr20);
                    break;

                // Message box screens keep the back press cancelled.
                default:
                    break;
            }
        }

        /// <summary>
        /// Chooses the next step from the screen whose box was just shown. In LVT mode the box
        /// results instead drive the sample chain.
        /// </summary>
        private void OnMessageBoxResult(MessageBoxResult aResult)
        {
            if (LVT)
            {
                OnLvtMessageBoxResult(aResult);
                return;
            }

            switch (screen)
            {
                case Screens.scr15:
                    // OK on the already-transferred box runs the count again and waits on scr10;
                    // Cancel returns to the start screen.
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

                case Screens.scr19:
                    // An empty vCard is taken out of the total. For example, Maximum 10 and Value
                    // 4 become Maximum 9 with Value back at 4, and the refresh then shows 44%.
                    ProgressBar2.Maximum = ProgressBar2.Maximum - 1;
                    ProgressBar2.Value = ProgressBar2.Value - 1; 
                    ProgressBar2.Value = ProgressBar2.Value + 1; // incremental progress bar updates due to internal error
                    // This refreshes the percentage and items text with the new total, and stores
                    // the device if it is not stored yet.
                    PbapTransferProgressUpdate(ProgressBar2.Value);

                    // The empty-vCard box is OK-only, so the transfer always ends on the
                    // completion screen.
                    UpdateScreen(Screens.scr13);
                    break;

                case Screens.scr20:
                    if (aResult == MessageBoxResult.OK)
                    {
                        // After the abort the page waits on scr10, and the flag lets the later
                        // CANCELLED callback send the user to scr03.
                        pbapClient.Abort();
                        UpdateScreen(Screens.scr10);
                        // This flag is set only when the user confirms the stop. Only then does
                        // the CANCELLED callback send the user back to the start screen.
                        mWaitingForCancelToComplete = true;
                    }
                    else
                    {
                        // Declining returns to the transfer screen, and UpdateScreen recomputes
                        // its percentage text.
                        UpdateScreen(Screens.scr12);
                    }
                    break;

                // These OK-only error boxes all end at the start screen.
                case Screens.scr16:
                case Screens.scr17:
                case Screens.scr18:
                case Screens.scr21:
                    UpdateScreen(Screens.scr03);
                    break;
            }
        }

        /// <summary>
        /// In LVT mode each dismissed box shows the next one, from scr15 through scr21, and then
        /// the walk returns to scr03.
        /// </summary>
        private void OnLvtMessageBoxResult(MessageBoxResult aResult)
        {
            // sequential messagebox events
            switch (screen)
            {
                case Screens.scr15:
                    UpdateScreen(Screens.scr16);
                    break;

                case Screens.scr16:
                    UpdateScreen(Screens.scr17);
                    break;

                case Screens.scr17:
                    UpdateScreen(Screens.scr18);
                    break;

                case Screens.scr18:
                    UpdateScreen(Screens.scr19);
                    break;

                case Screens.scr19:
                    UpdateScreen(Screens.scr20);
                    break;

                case Screens.scr20:
                    UpdateScreen(Screens.scr21);
                    break;

                case Screens.scr21:
                default:
                    UpdateScreen(Screens.scr03);
                    break;
            }
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // Continue means open Bluetooth settings on the start screen and start the pull on the
            // count screen; on other screens it does nothing.
            if (screen == Screens.scr03)
            {
                LaunchBluetoothSettings();
            }
            else if (screen == Screens.scr11)
            {
                // A zero total shows the no-contacts box instead of starting a pull with nothing
                // to copy.
                if (ProgressBar2.Maximum == 0)
                {
                    UpdateScreen(Screens.scr21);
                }
                else
                {
                    GetPhonebook();
                    // Value is reset so the transfer screen starts at 0% and not at a value left
                    // from an earlier run.
                    ProgressBar2.Value = 0;
                    UpdateScreen(Screens.scr12);
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only asks for confirmation through scr20; the abort happens on OK there.
            if (screen == Screens.scr12)
            {
                UpdateScreen(Screens.scr20);
            }
        }

        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            if (screen == Screens.scr13)
            {
                // On a device Done opens the People hub and the screen stays as it is; otherwise
                // it returns to the start screen.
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

        private void LayoutRoot_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {

            // The LVT walk goes scr03, scr10, scr11, scr12, scr13 and then scr15, whose box starts
            // the message box chain.
            switch (screen)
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

        /**
        * obex passcode callbacks/functions
        */
        PinCodeQuery obexPinCodeQuery;
        /// <summary>
        /// This holds the last passcode typed into the dialog.
        /// </summary>
        string obexPinCode;


        /// <summary>
        /// An empty passcode is ignored, so no retry starts and the screen stays where it was.
        /// </summary>
        private void ObexPinCodeQuery_PasscodeUpdate(object source, RoutedEventArgs args)
        {
            obexPinCode = obexPinCodeQuery.Passcode;

            if (obexPinCode.Length > 0)
            {
                ClearObexPasscode();

                // The passcode is published in the application resources under
                // GlobalData.ObexPassCode for use by other code.
                Application.Current.Resources.Add(GlobalData.ObexPassCode, obexPinCode);
                {
                    // gotVcardCount tells which step was challenged: the count if it has not
                    // succeeded yet, otherwise the pull.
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
        }

        /**
        * Bluetooth State Change 
        **/
        private void PairingStatusQueryComplete(int btstatus, bool paired)
        {
            // Only Enabled together with paired counts as a connected device. Any other
            // combination reports that there is no connection.
            if ((btstatus == (int)BTStatus.Enabled) && (paired == true))
            {
                // The name fills the device run in the scr11 message, and the address is kept for
                // StoreDevice on the first progress update.
                BodyMessage2aRun2.Text = GetConnectedDeviceName();
                macAddress = GetConnectedDeviceBluetoothMACAddress();

                // check database here to decide for screen15/get vCard count
                if (contactsTransferDb == null)
                {
                    contactsTransferDb = new ContactsTransferDb();
                }
                if (contactsTransferDb.IsKnownDevice(macAddress))
                {
                    // The resume marker is cleared so a later launch does not start again at scr10
                    // for a device already handled.
                    ClearStateInfo(IsolatedStorageSettings.ApplicationSettings);

                    UpdateScreen(Screens.scr15);
                }
                else
                {
                    // An unknown device goes straight to counting, and scr10 stays up until
                    // PbapGetVcardCountComplete chooses the next screen.
                    GetVcardCount();
                }                               
            }
            else
            {
                // Bluetooth off, or on without pairing, both lead to the no-connection box.
                UpdateScreen(Screens.scr17);
            }
        }

        /// <summary>
        /// Removes the resume marker from both stores and saves the settings so the removal
        /// persists past this run.
        /// </summary>
        private void ClearStateInfo(IsolatedStorageSettings appSettings)
        {
            //Clear Device Tombstoning
            if (this.State.ContainsKey(screenKey))
            {
                this.State.Remove(screenKey);
            }

            if (appSettings.Contains(screenKey))
            {
                appSettings.Remove(screenKey);
            }

            appSettings.Save();
        }

        /**
        * Server UUID SDP Service discovery 
        **/
        private void SDPQueryPBAPCompleted(bool supported)
        {
            // A supported service shows the count screen; anything else shows the try-again box.
            if (supported)
            {
                UpdateScreen(Screens.scr11);
            }
            else
            {
                UpdateScreen(Screens.scr16);
            }
        }

        /// <summary>
        /// The provider query result is not used by the screen flow.
        /// </summary>
        private void SDPQueryProviderCompleted(bool found)
        {
        }

        /**
        * Delegates 
        **/
        private void PbapTransferProgressUpdate(double progress)
        {
            // Progress is an item count. For example, 30 of 120 gives 0.25, shown as 25%, and a
            // zero total shows 100% instead of dividing by zero.
            ProgressBar2.Value = progress;
            if (ProgressBar2.Maximum != 0)
            {
                ProgressBar2Percentage.Text = (ProgressBar2.Value / ProgressBar2.Maximum).ToString("P", currentCI);
            }
            else
            {
                ProgressBar2Percentage.Text = "100%";
            }

            ProgressBar2Message1.Text = string.Format(Switch.Resources.L10n.ResourceManager.GetString("text_switch_items"), ProgressBar2.Value, ProgressBar2.Maximum);
           
            // The device is recorded once, on the first progress update; clearing macAddress skips
            // later updates, so a transfer that reports any progress marks the device as known.
            if (contactsTransferDb != null && macAddress.Length > 0)
            {
                contactsTransferDb.StoreDevice(macAddress);
                macAddress = String.Empty;
            }
           }

        private void PbapTransferComplete(PBAP.ErrorStatus importStatus)
        {
            // The outcome of the phonebook pull arrives here and picks the next screen.
            switch (importStatus)
            {
                case PBAP.ErrorStatus.CANCELLED:
                    // CANCELLED acts only after a confirmed stop; aborts from the back key or from
                    // leaving the page clear the flag first.
                    if (mWaitingForCancelToComplete)
                    {
                        JumpBacktoScreen3();
                    }
                    break;
                case PBAP.ErrorStatus.PASSCODE_REQUIRED:
                    // The dialog's handler retries the pull because gotVcardCount is already true.
                    ShowObexPinQuery();
                    break;
                case PBAP.ErrorStatus.EMPTY_VCARD:
                    UpdateScreen(Screens.scr19);
                    break;
                case PBAP.ErrorStatus.SUCCESS:
                // A malformed vCard still counts as a finished transfer and shows the completion
                // screen.
                case PBAP.ErrorStatus.MALFORMED_VCARD: 
                    UpdateScreen(Screens.scr13);
                    break;
                default:
                    // Every other status is shown as a lost connection.
                    UpdateScreen(Screens.scr18);
                    break;
            }
        }

        private void PbapGetVcardCountComplete(PBAP.ErrorStatus importStatus)
        {
            // we need get vCardcount for progress bar, error handling will user cancel or obex challenge
            switch (importStatus)
            {
                case PBAP.ErrorStatus.CANCELLED:
                    if (mWaitingForCancelToComplete)
                    {
                        JumpBacktoScreen3();
                    }
                    break;
                case PBAP.ErrorStatus.PASSCODE_REQUIRED:
                    ShowObexPinQuery();
                    break;
                case PBAP.ErrorStatus.SUCCESS:
                    // A positive total becomes the bar maximum and the count text; zero shows the
                    // no-contacts box.
                    if (pbapClient.VCardTotal() > 0)
                    {
                        ProgressBar2.Maximum = pbapClient.VCardTotal();
                        BodyMessage2aRun1.Text = ProgressBar2.Maximum.ToString();
                        UpdateScreen(Screens.scr11);

                    }
                    else
                    {
                        UpdateScreen(Screens.scr21);
                    }
                    // This is set on any successful count, so a later passcode entry retries the
                    // pull.
                    gotVcardCount = true;
                    break;
                default:
                    UpdateScreen(Screens.scr16);
                    break;
            }
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Only scr10 is ever stored, so the page resumes either at the start screen or on the
            // pairing wait.
            screen = Screens.scr03;
            // Fast Application Resume - Erase any tombstone value, we only need to resume if Pairing Mode is in Progress i.e. BluetoothSettings
            // Erase any state pertaining to Obex Challenge, when coming out of Fast Application Resume as system unable to pop up query again
            // the user would have to press twice (one to start txfr, second to resume) 
            if (this.State.ContainsKey(screenKey))
            {
                // Page State is checked first, then isolated storage for a fresh launch; the
                // storage entry is removed on every arrival, and State is cleared when read.
                screen = (Screens)this.State[screenKey];
                this.State.Remove(screenKey);
            }
            else if (IsolatedStorageSettings.ApplicationSettings.Contains(screenKey))
            {
                screen = (Screens)IsolatedStorageSettings.ApplicationSettings[screenKey];
            }

            IsolatedStorageSettings.ApplicationSettings.Remove(screenKey);

            if (screen == Screens.scr10)
            {
                // Resuming on scr10 re-checks pairing, and PairingStatusQueryComplete moves the
                // flow on from there.
                btPairingUtil.StartPairingStatusQuery();
            }

            UpdateScreen(screen);

            return;
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Any running transfer is aborted with the flag cleared, so its CANCELLED callback
            // does not change screens.
            bool clearDisplayAsConnected = true;

            mWaitingForCancelToComplete = false;
            if (pbapClient != null)
            {
                pbapClient.Abort();
            }

            // State holds scr10 only when LaunchBluetoothSettings set it just before leaving,
            // because OnNavigatedTo removes it on arrival.
            if (this.State.ContainsKey(screenKey))
            {
                Screens tempScreen = (Screens)this.State[screenKey];
                if (tempScreen.Equals(Screens.scr10))
                {
                    clearDisplayAsConnected = false;
                }
            }

            // Proactively remove BT registry change if Switch exits and userstate is not waiting to resume.
            if (Native.IsNativeEnvironment())
            {
                // Leaving for any other reason resets the registry setting; leaving for Bluetooth
                // settings keeps it.
                if (clearDisplayAsConnected)
                {
                    Native.Instance().RegSetDisplayNotSupportedAsConnected(false);
                }
            }
        }


        /**
        * Handles global bubble events e.g. incoming call
        **/
        void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
        }

        void RootFrame_Unobscured(object sender, EventArgs e)
        {
        }

#region SwitchGlobalMemberVariables

        /// <summary>
        /// A new client is created for each count or pull and released before the next one.
        /// </summary>
        private PbapClient pbapClient;

        BTPairingUtil btPairingUtil;

        SDPParserWrapper sdpparser;

        PBAP.VCardImporter vcardImporter = new PBAP.VCardImporter();

        /// <summary>
        /// False until a count succeeds; it decides whether a passcode retry runs the count or the
        /// pull.
        /// </summary>
        bool gotVcardCount = false;

        /// <summary>
        /// True only between a confirmed stop and the CANCELLED callback, or until back or
        /// navigation clears it.
        /// </summary>
        bool mWaitingForCancelToComplete = false;

        /// <summary>
        /// Lazily created in PairingStatusQueryComplete.
        /// </summary>
        private ContactsTransferDb contactsTransferDb;

        /// <summary>
        /// Set when a paired device is found and emptied once StoreDevice has run.
        /// </summary>
        private string macAddress = "";

#endregion

        /// <summary>
        /// True switches the page to the tap-driven walk with sample values and no Bluetooth setup.
        /// </summary>
        private bool LVT = false; //true = LVT/false = QA

    }
}
