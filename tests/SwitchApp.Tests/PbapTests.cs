/*
 * Calls the PBAP client, the SDP wrapper, the vCard data parser and the importer directly on the
 * simulated phone, without going through the pages. Count and Pull both go through RunClient: it
 * starts the operation on the UI thread and blocks until PbapPullPhonebookComplete reports a
 * status. That event reports both a count and a pull. The count itself is read from the client's
 * VCardTotal after the event. The remaining tests feed the parser and the importer strings
 * directly and check their results and the contacts they save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Phone.UserData;
using PBAP;
using Stubs;
using Switch;
using Xunit;

namespace SwitchApp.Tests
{
    /// <summary>The PBAP client as the pages call it, and the rules the transfer rests on.</summary>
    public class PbapTests : PhoneTest
    {
        /// <summary>
        /// The count reports through the same completion event as a pull. The total is read from
        /// the client only after that event has fired.
        /// </summary>
        private ErrorStatus Count(string address, out int total)
        {
            PbapClient client;
            ErrorStatus status = RunClient(c => c.GetNumberOfContacts(address), out client);
            total = client.VCardTotal();
            return status;
        }

        private ErrorStatus Pull(string address, int total)
        {
            PbapClient client;
            return RunClient(c => c.StartPhonebookPull(address, total), out client);
        }

        [Fact]
        public void OnTheEmulator_SampleCardsAreCountedAndImported()
        {
            // On the emulator no old phone is in reach, so the empty address is used throughout.
            Launch(true);
            int total;
            Assert.Equal(ErrorStatus.SUCCESS, Count("", out total));
            Assert.InRange(total, 56, 106);
            PbapClient pull;
            Assert.Equal(ErrorStatus.SUCCESS, RunClient(c => c.StartPhonebookPull("", total), out pull));
            Assert.InRange(pull.VCardTotal(), 56, 106);
            // Every counted card was pulled, so the client's running count matches its total.
            Assert.Equal(pull.VCardTotal(), pull.VCardCount());
            string samples;
            // The sample cards are read from the app assembly's vcards.txt resource for
            // comparison.
            using (var reader = new StreamReader(typeof(App).Assembly.GetManifestResourceStream("vcards.txt")))
            {
                samples = reader.ReadToEnd();
            }
            Assert.Equal(pull.VCardTotal(), Phone.ContactDatabase.Count);
            // Each imported contact's display name must appear as an FN line in the samples.
            Assert.All(Phone.ContactDatabase, c => Assert.Contains("FN:" + c.DisplayName + "\r\n", samples));
        }

        [Fact]
        public async Task SdpQueries_ReportThroughTheirEvents()
        {
            OldPhone nokia = OldPhone("Nokia");
            nokia.OffersPbap = false;
            nokia.Provider = "Symbian";
            Launch(false, nokia);
            // The pairing is set on the radio directly rather than through the Bluetooth settings
            // screen.
            Phone.Radio.Paired = nokia;
            var service = new TaskCompletionSource<bool>();
            var provider = new TaskCompletionSource<bool>();
            // Both handlers are attached on the UI thread before their queries start.
            Phone.Post(() =>
            {
                var sdp = new SDPParserWrapper();
                sdp.ServiceQueryCompleted += supported => service.SetResult(supported);
                sdp.ProviderQueryCompleted += found => provider.SetResult(found);
                sdp.StartServiceQuery();
                sdp.StartQueryProvider();
            });
            // On a device the service query reports support whatever the phone says; providers match only on the emulator.
            Assert.True(await service.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.False(await provider.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void Count_HandlesNotFound_ABadAddress_AndTheChallenge()
        {
            // This phone sets no card list of its own and sits at its own address, and counting it
            // gives NO_CONTACTS.
            var noPhonebook = new OldPhone("Old", "00:00:00:00:00:01");
            OldPhone locked = OldPhone("Nokia", Cards(4));
            locked.Passcode = "1234";
            Launch(false, noPhonebook, locked);
            int total;
            Assert.Equal(ErrorStatus.NO_CONTACTS, Count("00:00:00:00:00:01", out total));
            // "Nokia" is not a Bluetooth address, so the count fails outright.
            Assert.Equal(ErrorStatus.FAIL, Count("Nokia", out total));
            // The locked phone at Address answers the count with a passcode challenge.
            Assert.Equal(ErrorStatus.PASSCODE_REQUIRED, Count(Address, out total));
        }

        [Fact]
        public void Pull_AsksInChunksOf100_AndImportsEveryCard()
        {
            OldPhone nokia = OldPhone("Nokia", Cards(250));
            Launch(false, nokia);
            Assert.Equal(ErrorStatus.SUCCESS, Pull(Address, 250));
            // With 100 cards per request, 250 cards are asked for at offsets 0, 100 and 200: 100 +
            // 100 + 50.
            Assert.Equal(new[] { 0, 100, 200 }, nokia.PulledOffsets);
            Assert.Equal(250, Phone.ContactDatabase.Count);
        }

        [Fact]
        public void Pull_StartedFromTheCountsCompletion_ReportsItsOwnCompletion()
        {
            Launch(false, OldPhone("Nokia", Cards(3)));
            var pulled = new TaskCompletionSource<ErrorStatus>();
            var client = new PbapClient();
            Phone.Post(() =>
            {
                // An empty progress handler is attached first, as RunClient does.
                client.PbapProgressUpdate += progress => { };
                client.PbapPullPhonebookComplete += counted =>
                {
                    // The pull's handler is added only after the count has completed, so pulled
                    // receives the pull's status and not the count's.
                    client.PbapPullPhonebookComplete += pulled.SetResult;
                    client.StartPhonebookPull(Address, client.VCardTotal());
                };
                client.GetNumberOfContacts(Address);
            });
            Assert.True(pulled.Task.Wait(10000));
            Assert.Equal(ErrorStatus.SUCCESS, pulled.Task.Result);
            Assert.Equal(3, Phone.ContactDatabase.Count);
        }

        [Fact]
        public void Pull_ThatFallsShortOfTheTotal_IsAPartialImport()
        {
            // One nameless card is forgiven; the second leaves the imports short of the total.
            Launch(false, OldPhone("Nokia", Card("Anna", "Berg"), Nameless, Nameless, Card("Ben", "Cole")));
            // Two of the four cards are nameless, so only two are imported, short of the total of
            // 4.
            Assert.Equal(ErrorStatus.PARTIAL_IMPORT, Pull(Address, 4));
        }

        [Fact]
        public void Parser_JoinsCardsAndCharactersSplitAcrossPackets()
        {
            var parser = new CPbapDataParser();
            var found = new List<string>();
            parser.VCardFound += found.Add;
            // Both names hold non-ASCII letters, which take two bytes each in UTF-8.
            string first = "BEGIN:VCARD\r\nN:Müller;Jürgen\r\nEND:VCARD", second = "BEGIN:VCARD\r\nN:Ek;Åsa\r\nEND:VCARD";
            foreach (byte b in Encoding.UTF8.GetBytes("X-PREFIX\r\n" + first + "\r\n" + second + "\r\n"))
            {
                // Feeding one byte per call splits every card and every two-byte letter across
                // calls. The parser has to buffer until a card is complete.
                parser.ParseData(new[] { b });
            }
            // The line before the first BEGIN is dropped, and each card comes back without its
            // trailing line break.
            Assert.Equal(new[] { first, second }, found);
        }

        [Fact]
        public void Importer_DiscardsNamelessCards_FailsUnreadableOnes_AndSavesTheRest_DecodingQuotedPrintable()
        {
            Launch(false);
            var importer = new VCardImporter();
            // An N line whose fields are all empty discards the card, even with an FN present.
            Assert.Equal(VCardImporter.ImportStatus.DISCARD, importer.ImportVCard("BEGIN:VCARD\r\nN:;;;;\r\nFN:Nobody\r\nEND:VCARD"));
            Assert.Equal(VCardImporter.ImportStatus.FAIL, importer.ImportVCard("BEGIN:VCARD\r\nN;Berg\r\nEND:VCARD"));
            // A card without BEGIN:VCARD fails, as does the N line without a colon above it.
            Assert.Equal(VCardImporter.ImportStatus.FAIL, importer.ImportVCard("N:Berg;Anna\r\nEND:VCARD"));
            Assert.Equal(VCardImporter.ImportStatus.SUCCESS,
                importer.ImportVCard("BEGIN:VCARD\r\nVERSION:3.0\r\nN:Berg;An\r\n na\r\nitem1.TEL;TYPE=CELL:+111\r\nEMAIL:anna@example.com\r\nEND:VCARD"));
            Assert.Equal(VCardImporter.ImportStatus.SUCCESS, importer.ImportVCard("BEGIN:VCARD\r\nVERSION:2.1\r\n" +
                "N;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:M=C3=BCller;J=C3=BCr=\r\ngen;;;\r\nFN;QUOTED-PRINTABLE;CHARSET=ISO-8859-1:J=FCrgen M=FCller\r\nEND:VCARD"));
            // Discarded and failed cards are not saved, so the first saved contact is the first
            // card that succeeded.
            Contact contact = Phone.ContactDatabase[0];
            Assert.Equal("Anna Berg", contact.DisplayName);
            Assert.Equal(new[] { "+111" }, contact.PhoneNumbers);
            Assert.Equal(new[] { "anna@example.com" }, contact.EmailAddresses);
            Assert.Equal(new[] { "Jürgen", "Müller", "Jürgen Müller" },
                new[] { Phone.ContactDatabase[1].FirstName, Phone.ContactDatabase[1].LastName, Phone.ContactDatabase[1].DisplayName });
        }
    }
}
