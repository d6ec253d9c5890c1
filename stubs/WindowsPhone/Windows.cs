// Stand-in for the phone's Silverlight platform: System.Windows and the namespaces below it, with only the
// members the app's files call and what the XAML reader and the phone host need. Nothing is drawn: the host
// prints the visible elements instead.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Resources;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { OK = 1, Cancel = 2 }

    public struct Thickness
    {
        public double Left, Top;

        /// <summary>
        /// Right and bottom are dropped and only Left and Top are kept, whereas the platform's
        /// Thickness keeps all four sides.
        /// </summary>
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left; Top = top;
        }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs { }

    /// <summary>
    /// Unlike the platform's version, these args carry no ExceptionObject, so an UnhandledException
    /// handler cannot tell which exception was thrown; it can only mark it handled.
    /// </summary>
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    /// <summary>Elements that take XAML content (children, inlines, page content).</summary>
    internal interface IAddChild
    {
        void AddChild(object child);
    }

    public class UIElement
    {
        public Visibility Visibility { get; set; }
        public bool IsHitTestVisible { get; set; } = true;
        public event EventHandler<Input.GestureEventArgs> Tap;

        internal virtual void OnTap()
        {
            // The event reaches only the tapped element, whereas the platform's Tap is a routed
            // event that also bubbles up to the element's ancestors.
            Tap?.Invoke(this, new Input.GestureEventArgs());
        }
    }

    public class FrameworkElement : UIElement
    {
        /// <summary>The names that LoadComponent registered for this component.</summary>
        internal Dictionary<string, object> NameScope;
        public string Name { get; set; }
        public Thickness Margin { get; set; }

        public object FindName(string name)
        {
            object found = null;
            NameScope?.TryGetValue(name, out found);
            return found;
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public bool Contains(object key) { return ContainsKey(key); }
    }

    public class Application
    {
        public static Application Current { get; private set; }

        public Application() { Current = this; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public List<object> ApplicationLifetimeObjects { get; } = new List<object>();
        public UIElement RootVisual { get; set; }
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal bool RaiseUnhandledException(Exception ex)
        {
            var args = new ApplicationUnhandledExceptionEventArgs();
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlReader.Load(component, resourceLocator);
        }

        /// <summary>Package content: the app assembly's resources embedded under their own names.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            var stream = Current.GetType().Assembly.GetManifestResourceStream(uriResource.OriginalString.TrimStart('/'));
            return stream == null ? null : new StreamResourceInfo(stream);
        }
    }

    public static class MessageBox
    {
        /// <summary>Modal: blocks the UI thread until the user (the host) answers.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return Stubs.Phone.Current.ShowMessageBox(messageBoxText, caption, button);
        }
    }
}

namespace System.Windows.Controls
{
    public class Panel : FrameworkElement, IAddChild
    {
        public List<UIElement> Children { get; } = new List<UIElement>();

        void IAddChild.AddChild(object child) { Children.Add((UIElement)child); }
    }

    public class Grid : Panel { }

    public class StackPanel : Panel { }

    public class TextBlock : FrameworkElement, IAddChild
    {
        private string text = "";
        public double FontSize { get; set; }
        public List<Run> Inlines { get; } = new List<Run>();

        /// <summary>With runs, the text is theirs, joined by the space XAML leaves between them.</summary>
        public string Text
        {
            get { return Inlines.Count > 0 ? string.Join(" ", Inlines.Select(r => r.Text)) : text; }
            set { Inlines.Clear(); text = value ?? ""; }
        }

        void IAddChild.AddChild(object child) { Inlines.Add((Run)child); }
    }

    public class Button : FrameworkElement
    {
        public object Content { get; set; }
        public event RoutedEventHandler Click;

        internal override void OnTap()
        {
            base.OnTap();
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class PasswordBox : FrameworkElement
    {
        public string Password { get; set; } = "";
    }

    /// <summary>Value stays within Minimum..Maximum, as the real range control coerces it.</summary>
    public class ProgressBar : FrameworkElement
    {
        private double minimum, maximum = 100, value;
        public bool IsIndeterminate { get; set; }
        public double Minimum { get { return minimum; } set { minimum = value; Maximum = maximum; } }
        public double Maximum { get { return maximum; } set { maximum = Math.Max(value, minimum); Value = this.value; } }
        public double Value { get { return value; } set { this.value = Math.Min(Math.Max(value, minimum), maximum); } }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class Popup : FrameworkElement
    {
        private bool isOpen;
        public UIElement Child { get; set; }

        /// <summary>An open popup is shown above the page.</summary>
        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                isOpen = value;
                Stubs.Phone.Current.Popups.Remove(this);
                if (value) Stubs.Phone.Current.Popups.Add(this);
            }
        }
    }
}

namespace System.Windows.Documents
{
    public class Run
    {
        public string Name { get; set; }
        public string Text { get; set; } = "";
    }
}

namespace System.Windows.Navigation
{
    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; private set; }
    }

    public class NavigationFailedEventArgs : EventArgs { }
}

namespace System.Windows.Threading
{
    /// <summary>Ticks on the thread that started it (the UI thread), every Interval until stopped.</summary>
    public class DispatcherTimer
    {
        private Timer timer;
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;

        public void Start()
        {
            // A timer started on a thread with no synchronization context ticks on thread-pool
            // threads here, whereas the platform's DispatcherTimer always ticks on its
            // dispatcher's UI thread.
            SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
            timer?.Dispose();
            Timer started = null;
            started = timer = new Timer(_ => ui.Post(__ => { if (timer == started) Tick?.Invoke(this, EventArgs.Empty); }, null), null, Interval, Interval);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : EventArgs { }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(IO.Stream stream) { Stream = stream; }
        public IO.Stream Stream { get; private set; }
    }
}

// Namespaces the app's files import and use nothing from.
namespace System.Windows.Ink { internal class NamespacePlaceholder { } }
namespace System.Windows.Media.Animation { internal class NamespacePlaceholder { } }
namespace Microsoft.Phone.CallHistory { internal class NamespacePlaceholder { } }
namespace Microsoft.Phone.Telephony { internal class NamespacePlaceholder { } }
namespace Microsoft.Phone.Info { internal class NamespacePlaceholder { } }
