// Stand-in for the phone itself, which plays the system's part: it launches the app on a UI thread, navigates
// its frame to the manifest's DefaultTask, raises the lifetime events, leaves the app for the settings screen
// or the People hub and returns on Back, shows message boxes until the user answers, and renders the visible
// screen as text after each change. The user's taps, typing and keys come from its public methods.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.InteropServices;
using Microsoft.Phone.Shell;
using Microsoft.Phone.UserData;

namespace Stubs
{
    public sealed class Phone : IDisposable
    {
        private const string BluetoothSettings = "Bluetooth settings";
        private const string PeopleHub = "People hub";
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly object screenLock = new object();
        private readonly SemaphoreSlim answered = new SemaphoreSlim(0);
        private string messageBox;
        private MessageBoxResult answer;
        private string outside;

        private Phone() { }

        public static Phone Current { get; private set; }
        public BluetoothRadio Radio { get; } = new BluetoothRadio();
        public List<Contact> ContactDatabase { get; } = new List<Contact>();
        public string Screen { get; private set; } = "";
        public bool Closed { get; private set; }
        public Exception Crash { get; private set; }
        /// <summary>Raised on the UI thread with the new screen after each change.</summary>
        public event Action<string> ScreenChanged;
        /// <summary>Raised when a command cannot be carried out.</summary>
        public event Action<string> Refused;
        internal PhoneApplicationFrame Frame { get; set; }
        internal List<Popup> Popups { get; } = new List<Popup>();

        /// <summary>Starts the app of that assembly, with its settings kept in storageFolder.</summary>
        public static Phone Launch(Assembly app, string storageFolder, bool emulator, params OldPhone[] inReach)
        {
            var phone = new Phone();
            Current = phone;
            Microsoft.Devices.Environment.DeviceType = emulator ? Microsoft.Devices.DeviceType.Emulator : Microsoft.Devices.DeviceType.Device;
            System.IO.IsolatedStorage.IsolatedStorageSettings.Reset(storageFolder);
            Devices.Initialized = false;
            phone.Radio.InReach.AddRange(inReach);
            new Thread(phone.Run) { IsBackground = true, Name = "UI" }.Start();
            phone.Post(() =>
            {
                Activator.CreateInstance(app.GetTypes().First(t => t.IsSubclassOf(typeof(Application))));
                PhoneApplicationService.Current.RaiseLaunching();
                XElement task = XDocument.Load(app.GetManifestResourceStream("WMAppManifest.xml")).Descendants("DefaultTask").First();
                phone.Frame.Navigate(new Uri("/" + (string)task.Attribute("NavigationPage"), UriKind.Relative));
            });
            return phone;
        }

        public void Tap(string name)
        {
            Post(() => Find(name)?.OnTap());
        }

        public void Type(string name, string text)
        {
            Post(() =>
            {
                if (Find(name) is PasswordBox box) box.Password = text;
            });
        }

        /// <summary>The Back key: returns from outside the app, else goes to the page, which may leave the app.</summary>
        public void Back()
        {
            Post(() =>
            {
                var args = new NavigationEventArgs(null);
                // Coming back from outside, the same app instance and page resume with all their
                // state still in memory; the real phone may have tombstoned the app and restart it
                // instead, which never happens here.
                if (outside != null)
                {
                    outside = null;
                    PhoneApplicationService.Current.RaiseActivated();
                    Frame.Content.NavigatedTo(args);
                    return;
                }
                var e = new CancelEventArgs();
                Frame.Content.BackKeyPress(e);
                if (e.Cancel) return;
                if (Frame.CanGoBack)
                {
                    Frame.GoBack();
                    return;
                }
                Frame.Content.NavigatedFrom(args);
                PhoneApplicationService.Current.RaiseClosing();
                Closed = true;
            });
        }

        /// <summary>Answers the open message box; false when none is open.</summary>
        public bool Answer(MessageBoxResult result)
        {
            lock (screenLock)
            {
                if (messageBox == null) return false;
                messageBox = null;
            }
            answer = result;
            answered.Release();
            return true;
        }

        /// <summary>Pairs a phone in reach, by name or address, from the Bluetooth settings.</summary>
        public void Pair(string device)
        {
            Post(() =>
            {
                OldPhone phone = Radio.InReach.Find(p => p.Name == device || p.Address == device);
                if (outside != BluetoothSettings || !Radio.Enabled || phone == null)
                    Refused?.Invoke("pair: open the Bluetooth settings, turn Bluetooth on and name a phone in reach");
                else
                    Radio.Paired = phone;
            });
        }

        public void SetBluetooth(bool on)
        {
            Post(() => Radio.Enabled = on);
        }

        /// <summary>Waits until the screen shows that text; returns the screen.</summary>
        public string WaitFor(string text, int milliseconds = 30000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            lock (screenLock)
            {
                while (!Screen.Contains(text))
                {
                    if (Crash != null) throw new InvalidOperationException("The app crashed", Crash);
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(screenLock, left))
                        throw new TimeoutException("Waiting for \"" + text + "\"; the screen is:\n" + Screen);
                }
                return Screen;
            }
        }

        /// <summary>Runs an action on the UI thread, as the app's own code runs.</summary>
        public void Post(Action action)
        {
            try
            {
                queue.Add(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Dispose()
        {
            queue.CompleteAdding();
            Answer(MessageBoxResult.Cancel);
            Radio.InReach.ForEach(p => p.Dispose());
        }

        internal void LeaveApp(string destination)
        {
            Post(() =>
            {
                Frame.Content.NavigatedFrom(new NavigationEventArgs(null));
                PhoneApplicationService.Current.RaiseDeactivated();
                outside = destination;
            });
        }

        public void ShowPeopleHub()
        {
            LeaveApp(PeopleHub);
        }

        internal MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton button)
        {
            lock (screenLock) messageBox = caption + ": " + text + (button == MessageBoxButton.OK ? " [ok]" : " [ok] [cancel]");
            Refresh();
            answered.Wait();
            return answer;
        }

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext(this));
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                if (Closed) continue;
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Exception ex = e is TargetInvocationException ? e.InnerException : e;
                    if (Application.Current == null || !Application.Current.RaiseUnhandledException(ex))
                    {
                        Crash = ex;
                        Closed = true;
                    }
                }
                Refresh();
            }
        }

        private void Refresh()
        {
            string screen = Render();
            lock (screenLock)
            {
                if (screen == Screen) return;
                Screen = screen;
                Monitor.PulseAll(screenLock);
            }
            ScreenChanged?.Invoke(screen);
        }

        private string Render()
        {
            var text = new StringBuilder();
            if (Crash != null) return "[app crashed] " + Crash + "\n";
            if (Closed) text.AppendLine("[app closed]");
            else if (outside == PeopleHub)
            {
                text.AppendLine("[People hub]");
                lock (ContactDatabase)
                {
                    foreach (Contact c in ContactDatabase)
                        text.AppendLine(c.DisplayName + ": " + string.Join(", ", c.PhoneNumbers.Concat(c.EmailAddresses)));
                }
            }
            else if (outside != null)
            {
                text.AppendLine("[" + outside + "]");
                text.AppendLine("in reach: " + string.Join(", ", Radio.InReach.Select(p => p.Name + " (" + p.Address + ")")));
            }
            else if (Frame?.Content != null)
            {
                text.AppendLine("[" + Frame.Content.GetType().Name + "]");
                Render(Frame.Content.Content, text);
                foreach (Popup popup in Popups)
                {
                    text.AppendLine("[popup]");
                    Render(popup.Child, text);
                }
            }
            text.AppendLine("bluetooth: " + (Radio.Enabled ? "on" : "off") + ", paired: " + (Radio.Paired?.Name ?? "none")
                + ", display as connected: " + (Radio.DisplayNotSupportedAsConnected ? "on" : "off"));
            lock (screenLock)
            {
                if (messageBox != null) text.AppendLine("[message box] " + messageBox);
            }
            return text.ToString();
        }

        private static void Render(UIElement element, StringBuilder text)
        {
            if (element == null || element.Visibility != Visibility.Visible) return;
            string name = (element as FrameworkElement)?.Name ?? element.GetType().Name;
            if (element is Panel panel) panel.Children.ForEach(c => Render(c, text));
            else if (element is TextBlock block) text.AppendLine(name + ": " + block.Text);
            else if (element is Button button) text.AppendLine(name + " [" + button.Content + "]");
            else if (element is PasswordBox box) text.AppendLine(name + ": " + new string('*', box.Password.Length));
            else if (element is ProgressBar bar) text.AppendLine(name + ": " + (bar.IsIndeterminate ? "busy" : bar.Value + " of " + bar.Maximum));
        }

        /// <summary>The named element if it shows on the screen: in an open popup, else on the page.</summary>
        private UIElement Find(string name)
        {
            IEnumerable<UIElement> roots = Popups.Select(p => p.Child).Reverse();
            if (outside == null && Frame?.Content != null) roots = roots.Append(Frame.Content.Content);
            UIElement found = roots.Select(r => Find(r, name)).FirstOrDefault(e => e != null);
            if (found == null) Refused?.Invoke("no " + name + " on the screen");
            return found;
        }

        private static UIElement Find(UIElement element, string name)
        {
            if (element == null || element.Visibility != Visibility.Visible || !element.IsHitTestVisible) return null;
            if ((element as FrameworkElement)?.Name == name) return element;
            return (element as Panel)?.Children.Select(c => Find(c, name)).FirstOrDefault(e => e != null);
        }

        /// <summary>
        /// Only Post is overridden, so Send falls back to the base class and runs the callback at
        /// once on the calling thread, whereas the platform's UI context runs it synchronously on
        /// the UI thread.
        /// </summary>
        private sealed class UiContext : SynchronizationContext
        {
            private readonly Phone phone;

            public UiContext(Phone phone) { this.phone = phone; }

            public override void Post(SendOrPostCallback d, object state) { phone.Post(() => d(state)); }

            public override SynchronizationContext CreateCopy() { return this; }
        }
    }
}
