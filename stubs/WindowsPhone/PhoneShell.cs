// Stand-in for the phone's application model (Microsoft.Phone.Controls, .Shell, .Tasks, Microsoft.Devices),
// its settings store (IsolatedStorageSettings) and its package resolver (XmlXapResolver): only the members the
// app's files call. Pages and the frame are driven by Stubs.Phone, which plays the user and the system.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class ObscuredEventArgs : EventArgs { }

    public class PhoneApplicationPage : FrameworkElement, IAddChild
    {
        public UIElement Content { get; set; }
        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnBackKeyPress(CancelEventArgs e) { }

        internal void NavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void NavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void BackKeyPress(CancelEventArgs e) { OnBackKeyPress(e); }

        void IAddChild.AddChild(object child) { Content = (UIElement)child; }
    }

    /// <summary>The first frame the app creates is the one the phone navigates.</summary>
    public class PhoneApplicationFrame : FrameworkElement
    {
        private readonly Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();

        public PhoneApplicationFrame()
        {
            if (Stubs.Phone.Current.Frame == null) Stubs.Phone.Current.Frame = this;
        }

        public PhoneApplicationPage Content { get; private set; }
        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;
        public event EventHandler<ObscuredEventArgs> Obscured;
        public event EventHandler Unobscured;

        internal bool CanGoBack { get { return backStack.Count > 0; } }

        /// <summary>Navigates to a XAML page of the app's package, such as "/MainPage.xaml".</summary>
        public bool Navigate(Uri source)
        {
            // Navigation here is synchronous: the old page's OnNavigatedFrom, the Navigated event
            // and the new page's OnNavigatedTo all run before Navigate returns, whereas the
            // phone's frame navigates asynchronously. A page class that cannot be created throws
            // here instead of raising NavigationFailed, which this stub never raises.
            var page = (PhoneApplicationPage)Activator.CreateInstance(
                XamlReader.ClassOf(Application.Current.GetType().Assembly, source.OriginalString.TrimStart('/')));
            var args = new NavigationEventArgs(source);
            if (Content != null)
            {
                Content.NavigatedFrom(args);
                backStack.Push(Content);
            }
            Content = page;
            Navigated?.Invoke(this, args);
            page.NavigatedTo(args);
            return true;
        }

        internal void GoBack()
        {
            var args = new NavigationEventArgs(null);
            Content.NavigatedFrom(args);
            Content = backStack.Pop();
            Navigated?.Invoke(this, args);
            Content.NavigatedTo(args);
        }

        public void RemoveBackEntry()
        {
            if (backStack.Count == 0) throw new InvalidOperationException("The back stack is empty.");
            backStack.Pop();
        }
    }
}

namespace Microsoft.Phone.Shell
{
    /// <summary>
    /// Only Disabled is defined here. In the phone's enum, Enabled is 0, which is also the value
    /// ApplicationIdleDetectionMode starts with in this stub.
    /// </summary>
    public enum IdleDetectionMode { Disabled = 1 }

    public class LaunchingEventArgs : EventArgs { }

    public class ClosingEventArgs : EventArgs { }

    public class ActivatedEventArgs : EventArgs { }

    public class DeactivatedEventArgs : EventArgs { }

    /// <summary>Created by App.xaml; the phone raises its lifetime events.</summary>
    public class PhoneApplicationService
    {
        public PhoneApplicationService() { Current = this; }

        public static PhoneApplicationService Current { get; private set; }
        public IdleDetectionMode ApplicationIdleDetectionMode { get; set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        internal void RaiseLaunching() { Launching?.Invoke(this, new LaunchingEventArgs()); }
        internal void RaiseClosing() { Closing?.Invoke(this, new ClosingEventArgs()); }
        internal void RaiseActivated() { Activated?.Invoke(this, new ActivatedEventArgs()); }
        internal void RaiseDeactivated() { Deactivated?.Invoke(this, new DeactivatedEventArgs()); }
    }
}

namespace Microsoft.Phone.Tasks
{
    public enum ConnectionSettingsType { Bluetooth = 1 }

    /// <summary>Leaves the app for the settings screen; Back there returns to the app.</summary>
    public class ConnectionSettingsTask
    {
        public ConnectionSettingsType ConnectionSettingsType { get; set; }

        public void Show()
        {
            Stubs.Phone.Current.LeaveApp(ConnectionSettingsType + " settings");
        }
    }
}

namespace Microsoft.Devices
{
    public enum DeviceType { Emulator, Device }

    public static class Environment
    {
        /// <summary>Device unless the host starts the phone as the emulator.</summary>
        public static DeviceType DeviceType { get; internal set; } = DeviceType.Device;
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The app's settings, kept in a file of the folder the host gives. Save writes each value with its type,
    /// so a later launch reads back the same value types.
    /// </summary>
    public sealed class IsolatedStorageSettings : Dictionary<string, object>
    {
        private static string folder;
        private static IsolatedStorageSettings applicationSettings;

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return applicationSettings ?? (applicationSettings = Load()); }
        }

        private static string FilePath { get { return Path.Combine(folder, "ApplicationSettings.json"); } }

        internal static void Reset(string storageFolder)
        {
            folder = storageFolder;
            applicationSettings = null;
        }

        public bool Contains(string key) { return ContainsKey(key); }

        public void Save()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this.ToDictionary(
                e => e.Key, e => new[] { e.Value.GetType().AssemblyQualifiedName, JsonSerializer.Serialize(e.Value, e.Value.GetType()) })));
        }

        private static IsolatedStorageSettings Load()
        {
            var settings = new IsolatedStorageSettings();
            if (File.Exists(FilePath))
            {
                foreach (var e in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(FilePath)))
                {
                    settings.Add(e.Key, JsonSerializer.Deserialize(e.Value[1], Type.GetType(e.Value[0], true)));
                }
            }
            return settings;
        }
    }
}

namespace System.Xml
{
    /// <summary>Resolves names to files of the app's package.</summary>
    public class XmlXapResolver : XmlResolver
    {
        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            return new Uri(relativeUri, UriKind.RelativeOrAbsolute);
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            var info = Application.GetResourceStream(absoluteUri);
            if (info == null) throw new FileNotFoundException("Not in the package", absoluteUri.OriginalString);
            return info.Stream;
        }
    }
}
