using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PBAP;
using Stubs;
using Switch;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwitchApp.Tests
{
    /// <summary>A phone for one test, with its own storage folder, and the steps of its user.</summary>
    public abstract class PhoneTest : IDisposable
    {
        protected const string Address = "00:11:22:33:44:55";
        protected const string Scr03 = "BodyTitle1:";
        protected const string Scr10 = "ProgressBar1: busy";
        protected const string Scr12 = "CancelButton";
        protected const string Scr13 = "DoneButton";
        protected const string Nameless = "BEGIN:VCARD\r\nVERSION:2.1\r\nN:;;;;\r\nTEL:+4930999\r\nEND:VCARD\r\n";
        private readonly string storage = Directory.CreateTempSubdirectory("SwitchApp.Tests").FullName;

        /// <summary>A test blocks a pool thread while it waits; enough of them keep the timers' ticks on time.</summary>
        static PhoneTest()
        {
            System.Threading.ThreadPool.SetMinThreads(16, 16);
        }

        protected Phone Phone { get; private set; }

        protected void Launch(bool emulator, params OldPhone[] inReach)
        {
            Phone?.Dispose();
            Phone = Phone.Launch(typeof(App).Assembly, storage, emulator, inReach);
            Phone.WaitFor("ApplicationVersion");
        }

        protected static OldPhone OldPhone(string name, params string[] vCards)
        {
            return new OldPhone(name, Address) { VCards = vCards.ToList() };
        }

        protected static string Card(string first, string last, string tel = "+4930123")
        {
            return "BEGIN:VCARD\r\nVERSION:2.1\r\nN:" + last + ";" + first + ";;;\r\nTEL;CELL:" + tel + "\r\nEND:VCARD\r\n";
        }

        protected static string[] Cards(int count)
        {
            return Enumerable.Range(1, count).Select(i => Card("First" + i, "Last" + i)).ToArray();
        }

        /// <summary>From the start screen: Continue, pair in the Bluetooth settings, Back to the app.</summary>
        protected void PairFromStart(string device)
        {
            Phone.Tap("ContinueButton");
            Phone.WaitFor("[Bluetooth settings]");
            Phone.Pair(device);
            Phone.WaitFor("paired: " + device);
            Phone.Back();
        }

        protected void Answer(string message, MessageBoxResult result)
        {
            Phone.WaitFor("[message box]");
            Assert.Contains(message, Phone.Screen);
            Assert.True(Phone.Answer(result));
        }

        /// <summary>Runs a PbapClient operation as the pages start it, on the UI thread, to its completion.</summary>
        protected ErrorStatus RunClient(Action<PbapClient> start, out PbapClient client)
        {
            var done = new TaskCompletionSource<ErrorStatus>();
            var created = new PbapClient();
            Phone.Post(() =>
            {
                created.PbapProgressUpdate += progress => { };
                created.PbapPullPhonebookComplete += status => done.SetResult(status);
                start(created);
            });
            Assert.True(done.Task.Wait(30000));
            client = created;
            return done.Task.Result;
        }

        public void Dispose()
        {
            Phone?.Dispose();
            Directory.Delete(storage, true);
        }
    }
}
