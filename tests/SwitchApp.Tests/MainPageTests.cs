/*
 * Drives MainPage's transfer wizard from start to finish on a simulated phone. Each test launches
 * the app with some old phones in Bluetooth reach, taps buttons, answers message boxes and waits
 * for text on the rendered screen. The screen constants and card builders come from PhoneTest.
 * Launches within one test share that test's storage folder, so a relaunch keeps the app settings
 * and the transfer database. This is what lets a second launch recognise a phone that was copied
 * before.
 */
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows;
using ContactsTransfer;
using Microsoft.Phone.Shell;
using Stubs;
using Switch;
using Switch.Resources;
using Xunit;

namespace SwitchApp.Tests
{
    /// <summary>The transfer wizard, run on MainPage as the phone starts the app.</summary>
    public class MainPageTests : PhoneTest
    {
        /// <summary>Launches with that phone in reach, pairs it, waits for its count and starts the transfer.</summary>
        private void StartTransfer(OldPhone oldPhone)
        {
            // Passing false means a device rather than the emulator, so the old phone given here
            // is the only one in reach.
            Launch(false, oldPhone);
            PairFromStart(oldPhone.Name);
            // The count screen shows the card count and then the phone's name. Three cards from
            // "Nokia", for example, give "BodyMessage2a: 3 Nokia".
            Phone.WaitFor("BodyMessage2a: " + oldPhone.VCards.Count + " " + oldPhone.Name);
            Phone.Tap("ContinueButton");
        }

        [Fact]
        public void StartShowsTheManifestVersion_AndBackOnScr03LeavesTheApp()
        {
            Launch(false);
            // WaitFor returns the whole screen text once it contains the string, so the Continue
            // button can be checked on that same screen.
            string screen = Phone.WaitFor("ApplicationVersion: 1.0.0.0");
            Assert.Contains("ContinueButton", screen);
            // The app turns idle detection off as soon as it starts, before any transfer.
            Assert.Equal(IdleDetectionMode.Disabled, PhoneApplicationService.Current.ApplicationIdleDetectionMode);
            Phone.Back();
            // Back on the start screen leaves the app instead of going to another page.
            Phone.WaitFor("[app closed]");
        }

        [Fact]
        public void ContinueOpensTheBluetoothSettings_AndBackResumesAtThePairingCheck()
        {
            Launch(false, OldPhone("Nokia", Cards(1)));
            // The second tap comes before the settings open.
            Phone.Tap("ContinueButton");
            Phone.Tap("ContinueButton");
            // Opening the settings sets the display-as-connected flag and starts radio monitoring.
            // It also saves scr10 as the screen to come back to.
            Assert.Contains("display as connected: on", Phone.WaitFor("[Bluetooth settings]"));
            Assert.True(Phone.Radio.Monitoring);
            Assert.Equal(MainPage.Screens.scr10, IsolatedStorageSettings.ApplicationSettings["screen"]);
            Phone.Back();
            // Coming back from the settings resumes on the saved pairing check screen, not on the
            // start screen.
            Phone.WaitFor(Scr10);
        }

        [Fact]
        public void NothingPairedIsTakenAsPairedAfterTheTimer_BluetoothOffGivesScr17_AndOkGoesToScr03()
        {
            Launch(false, OldPhone("Nokia", Cards(1)));
            Phone.Tap("ContinueButton");
            Phone.WaitFor("[Bluetooth settings]");
            Phone.Back();
            // On a device the timer marks the link paired while the polls go on, so the count runs and fails.
            Answer(L10n.text_switch_try_again, MessageBoxResult.OK);
            Phone.WaitFor(Scr03);

            Phone.Tap("ContinueButton");
            Phone.WaitFor("[Bluetooth settings]");
            Phone.Pair("Nokia");
            // The phone is paired but Bluetooth is off when the app resumes, which gives the
            // no-connection message rather than a count.
            Phone.SetBluetooth(false);
            Phone.Back();
            Answer(L10n.text_switch_no_connection, MessageBoxResult.OK);
            Phone.WaitFor(Scr03);
        }

        [Fact]
        public void CountShowsOnScr11_NoneGivesScr21_AndAFailedCountScr16()
        {
            // These two phones get their own addresses. Every phone built by OldPhone shares
            // Address, so each phone here still needs a distinct address.
            var empty = new OldPhone("Empty", "00:00:00:00:00:01") { VCards = new List<string>() };
            var carKit = new OldPhone("Car kit", "00:00:00:00:00:02") { OffersPbap = false };
            Launch(false, OldPhone("Nokia", Cards(3)), empty, carKit);
            PairFromStart("Nokia");
            Phone.WaitFor("BodyMessage2a: 3 Nokia");
            // Back on the count screen (scr11) returns to the start screen.
            Phone.Back();
            Phone.WaitFor(Scr03);

            PairFromStart("Empty");
            // A phonebook with zero cards gives the no-contacts message (scr21).
            Answer(L10n.text_switch_no_contacts, MessageBoxResult.OK);
            Phone.WaitFor(Scr03);

            PairFromStart("Car kit");
            // A phone that offers no PBAP fails the count and gives the try-again message (scr16).
            Answer(L10n.text_switch_try_again, MessageBoxResult.OK);
            Phone.WaitFor(Scr03);
        }

        [Fact]
        public void TransferImportsEachCard_AndDoneOpensThePeopleHub()
        {
            StartTransfer(OldPhone("Nokia", Card("Anna", "Berg", "+111"), Card("Ben", "Cole", "+222"), Card("Cleo", "Dahl", "+333")));
            string screen = Phone.WaitFor(Scr13);
            // All three cards are imported, so the bar reads 100 percent and 3 of 3.
            Assert.Contains("ProgressBar2Percentage: 100", screen);
            Assert.Contains("ProgressBar2: 3 of 3", screen);
            // A finished transfer records the phone's address in the transfer database. A later
            // pairing is checked against that record.
            Assert.True(new ContactsTransferDb().IsKnownDevice(Address));
            Phone.Tap("DoneButton");
            string hub = Phone.WaitFor("[People hub]");
            Assert.Contains("Anna Berg: +111", hub);
            Assert.Contains("Ben Cole: +222", hub);
            Assert.Contains("Cleo Dahl: +333", hub);
            Phone.Back();
            // Back from the People hub returns to the start screen, not to the finished transfer.
            Phone.WaitFor(Scr03);
        }

        [Fact]
        public void APhoneCopiedBefore_GivesScr15_AlsoAfterARestart()
        {
            OldPhone nokia = OldPhone("Nokia", Cards(2));
            StartTransfer(nokia);
            Phone.WaitFor(Scr13);
            Phone.Back();
            Phone.WaitFor(Scr03);
            Phone.Back();
            Phone.WaitFor("[app closed]");

            // The relaunch uses the same storage folder, so the database still knows this address.
            Launch(false, nokia);
            PairFromStart("Nokia");
            // Cancel on the already-transferred question returns to the start screen. OK goes on
            // to the count.
            Answer(L10n.text_switch_already_transferred, MessageBoxResult.Cancel);
            Phone.WaitFor(Scr03);
            PairFromStart("Nokia");
            Answer(L10n.text_switch_already_transferred, MessageBoxResult.OK);
            Phone.WaitFor("BodyMessage2a: 2 Nokia");
        }

        [Fact]
        public void AChallengingPhone_AsksForThePasscode_AndTheRightOneCountsAndTransfers()
        {
            OldPhone nokia = OldPhone("Nokia", Cards(3));
            nokia.Passcode = "1234";
            Launch(false, nokia);
            PairFromStart("Nokia");
            // The challenge opens an empty passcode box under the PIN title.
            Assert.Contains("PinCodeTitle: " + L10n.text_switch_obex_pin, Phone.WaitFor("PasscodeBox: \n"));
            Phone.Tap("OkButton");
            // OK with an empty passcode drops back to the busy pairing check screen.
            Phone.WaitFor(Scr10 + "\nbluetooth");
            Phone.Back();
            Phone.WaitFor(Scr03);

            PairFromStart("Nokia");
            Phone.WaitFor("PasscodeBox: \n");
            Phone.Type("PasscodeBox", "0000");
            // The typed digits show masked, one asterisk per digit.
            Phone.WaitFor("PasscodeBox: ****");
            Phone.Tap("OkButton");
            // A wrong passcode clears the box and asks again.
            Phone.WaitFor("PasscodeBox: \n");
            Phone.Type("PasscodeBox", "1234");
            Phone.Tap("OkButton");
            Phone.WaitFor("BodyMessage2a: 3 Nokia");
            Phone.Tap("ContinueButton");
            Assert.Contains("ProgressBar2: 3 of 3", Phone.WaitFor(Scr13));
        }

        [Fact]
        public void ANamelessCard_GivesScr19_AndTheTotalDropsByOne()
        {
            StartTransfer(OldPhone("Nokia", Card("Anna", "Berg"), Nameless, Card("Ben", "Cole")));
            // The nameless card is reported once with scr19 and left out of the total. That leaves
            // 3 cards as 2 of 2.
            Answer(L10n.text_switch_empty_vcard, MessageBoxResult.OK);
            Assert.Contains("ProgressBar2: 2 of 2", Phone.WaitFor(Scr13));
        }

        [Fact]
        public void MalformedCards_CountAsFailed_AndTheTransferFinishes()
        {
            string broken = "BEGIN:VCARD\r\nVERSION:2.1\r\nN;Broken\r\nEND:VCARD\r\n";
            StartTransfer(OldPhone("Nokia", Card("Anna", "Berg"), broken, Card("Ben", "Cole")));
            // The N line has no colon, so the card fails. It still counts in the total, which
            // gives 2 of 3 and only two contacts saved.
            Assert.Contains("ProgressBar2: 2 of 3", Phone.WaitFor(Scr13));
            Assert.Equal(2, Phone.ContactDatabase.Count);
        }

        [Fact]
        public void ALinkLostDuringThePull_GivesScr18_AndOkGoesToScr03()
        {
            OldPhone nokia = OldPhone("Nokia", Cards(5));
            // DropAfter of 2 makes the simulated phone lose the link partway through the pull.
            nokia.DropAfter = 2;
            StartTransfer(nokia);
            Answer(L10n.text_switch_connection_lost, MessageBoxResult.OK);
            Phone.WaitFor(Scr03);
        }

        [Fact]
        public void StopOnScr12_AsksFirst_AndOkAbortsToScr03()
        {
            OldPhone nokia = OldPhone("Nokia", Cards(30));
            // At 100 ms per card, 30 cards take about three seconds. That keeps the pull on scr12
            // long enough to tap Cancel.
            nokia.MillisecondsPerVCard = 100;
            StartTransfer(nokia);
            Phone.WaitFor(Scr12);
            Phone.Tap("CancelButton");
            Answer(L10n.text_switch_stop_transfer, MessageBoxResult.Cancel);
            // Cancel on the question lets the transfer go on. Back on scr12 asks the same question
            // again.
            Phone.WaitFor(Scr12);
            Phone.Back();
            Answer(L10n.text_switch_stop_transfer, MessageBoxResult.OK);
            Phone.WaitFor(Scr03);
            // The abort comes before the last card, so at most 29 of the 30 contacts are saved.
            Assert.InRange(Phone.ContactDatabase.Count, 0, 29);
        }

        [Fact]
        public void BackOnScr11GoesToScr03_AndClosingUnpairsAndClearsTheDisplayFlag()
        {
            Launch(false, OldPhone("Nokia", Cards(2)));
            PairFromStart("Nokia");
            Assert.Contains("paired: Nokia, display as connected: on", Phone.WaitFor("BodyMessage2a: 2 Nokia"));
            Phone.Back();
            Phone.WaitFor(Scr03);
            Phone.Back();
            // Closing the app unpairs the phone and turns the display-as-connected flag off again.
            Assert.Contains("paired: none, display as connected: off", Phone.WaitFor("[app closed]"));
        }
    }
}
