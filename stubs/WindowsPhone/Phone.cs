// Stand-in for the phone platform: navigation, the phone's frame and page, the toolkit's context menu,
// the application bar and lifetime service, launchers, the marketplace and the accelerometer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
    }

    public class NavigatingCancelEventArgs : EventArgs
    {
    }

    public class NavigationFailedEventArgs : EventArgs
    {
    }

    public class NavigationContext
    {
        readonly Dictionary<string, string> queryString = new Dictionary<string, string>();

        public IDictionary<string, string> QueryString
        {
            get { return queryString; }
        }
    }

    public class NavigationService
    {
        readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }

        public void GoBack()
        {
            frame.GoBack();
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : Control
    {
        public FrameworkElement Content { get; set; }
        public IApplicationBar ApplicationBar { get; set; }
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }

        public event EventHandler<CancelEventArgs> BackKeyPress;

        internal override IEnumerable<FrameworkElement> Elements
        {
            get { return new[] { Content }; }
        }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
        }

        protected virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }

        internal void NavigatedTo()
        {
            OnNavigatedTo(new NavigationEventArgs());
        }

        internal void NavigatingFrom()
        {
            OnNavigatingFrom(new NavigatingCancelEventArgs());
        }

        internal void BackKey(CancelEventArgs e)
        {
            if (BackKeyPress != null)
                BackKeyPress(this, e);
            OnBackKeyPress(e);
        }
    }

    public class PhoneApplicationFrame : FrameworkElement
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        // The pages behind the current one, newest on top; after a resume a page that is not built
        // again yet is only its uri.
        readonly Stack<KeyValuePair<Uri, PhoneApplicationPage>> backStack = new Stack<KeyValuePair<Uri, PhoneApplicationPage>>();
        Uri source;

        public PhoneApplicationPage Content { get; private set; }

        public event EventHandler<NavigationEventArgs> Navigated;
        /// <summary>
        /// This stub never raises NavigationFailed; a page that cannot be found throws from NewPage
        /// instead.
        /// </summary>
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        internal override IEnumerable<FrameworkElement> Elements
        {
            get { return new[] { Content }; }
        }

        // The uris of the back stack, oldest first, then the current page's.
        internal List<string> Journal
        {
            get { return backStack.Reverse().Select(e => e.Key).Append(source).Select(u => u.OriginalString).ToList(); }
        }

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() => Show(source, null, true));
            return true;
        }

        public void GoBack()
        {
            Dispatcher.BeginInvoke(() =>
            {
                KeyValuePair<Uri, PhoneApplicationPage> entry = backStack.Pop();
                Show(entry.Key, entry.Value, false);
            });
        }

        // The back key: the page may cancel it; on the first page it closes the app.
        internal void BackKey()
        {
            CancelEventArgs args = new CancelEventArgs();
            Content.BackKey(args);
            if (args.Cancel)
                return;
            if (backStack.Count > 0)
                GoBack();
            else
                PhoneApplicationService.Current.Close();
        }

        // A resumed app gets its journal back: the last page opens, the others wait in the back stack.
        internal void Restore(IList<string> journal)
        {
            foreach (string uri in journal.Take(journal.Count - 1))
                backStack.Push(new KeyValuePair<Uri, PhoneApplicationPage>(new Uri(uri, UriKind.Relative), null));
            Navigate(new Uri(journal.Last(), UriKind.Relative));
        }

        void Show(Uri uri, PhoneApplicationPage page, bool forward)
        {
            PhoneApplicationPage old = Content;
            if (old != null)
                old.NavigatingFrom();
            if (page == null)
                page = NewPage(uri);
            if (forward && old != null)
                backStack.Push(new KeyValuePair<Uri, PhoneApplicationPage>(source, old));
            if (old != null)
                old.RaiseUnloaded();
            Content = page;
            source = uri;
            page.Focus();
            if (Navigated != null)
                Navigated(this, new NavigationEventArgs());
            page.NavigatedTo();
            Dispatcher.BeginInvoke(page.RaiseLoaded);
        }

        // The page class is the x:Class of the XAML at the uri's path; the query fills its context.
        PhoneApplicationPage NewPage(Uri uri)
        {
            string[] parts = uri.OriginalString.Split(new[] { '?' }, 2);
            Assembly app = Application.Current.GetType().Assembly;
            XElement xaml = XElement.Load(app.GetManifestResourceStream(parts[0].TrimStart('/')));
            PhoneApplicationPage page = (PhoneApplicationPage)Activator.CreateInstance(app.GetType((string)xaml.Attribute(X + "Class")));
            page.NavigationService = new NavigationService(this);
            page.NavigationContext = new NavigationContext();
            foreach (string[] pair in parts.Skip(1).SelectMany(q => q.Split('&')).Select(p => p.Split(new[] { '=' }, 2)))
                page.NavigationContext.QueryString[Uri.UnescapeDataString(pair[0])] = Uri.UnescapeDataString(pair[1]);
            return page;
        }
    }

    public class ContextMenu : FrameworkElement
    {
        readonly List<object> items = new List<object>();
        bool isOpen;

        public List<object> Items
        {
            get { return items; }
        }

        // Opening the menu raises its Loaded, closing it Unloaded.
        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (value == isOpen)
                    return;
                isOpen = value;
                if (value)
                    RaiseLoaded();
                else
                    RaiseUnloaded();
            }
        }

        internal override IEnumerable<FrameworkElement> Elements
        {
            get { return items.OfType<FrameworkElement>(); }
        }
    }

    public class MenuItem : FrameworkElement
    {
        public object Header { get; set; }

        public event RoutedEventHandler Click;

        // The item's handler runs, then its menu closes.
        internal override void Tap()
        {
            if (Click != null)
                Click(this, new RoutedEventArgs());
            ((ContextMenu)Parent).IsOpen = false;
        }
    }

    public static class ContextMenuService
    {
        static readonly DependencyProperty ContextMenuProperty = new DependencyProperty();

        public static ContextMenu GetContextMenu(DependencyObject element)
        {
            return (ContextMenu)element.GetValue(ContextMenuProperty);
        }

        // The menu takes its data context from the element that it belongs to.
        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            value.Parent = (FrameworkElement)element;
            element.SetValue(ContextMenuProperty, value);
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        IList Buttons { get; }
        IList MenuItems { get; }
    }

    public class ApplicationBar : IApplicationBar
    {
        readonly List<object> buttons = new List<object>();
        readonly List<object> menuItems = new List<object>();

        public ApplicationBar()
        {
            IsVisible = true;
        }

        public bool IsVisible { get; set; }

        public IList Buttons
        {
            get { return buttons; }
        }

        public IList MenuItems
        {
            get { return menuItems; }
        }
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }

        public event EventHandler Click;

        internal void Tap()
        {
            if (Click != null)
                Click(this, EventArgs.Empty);
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public class PhoneApplicationService
    {
        readonly Dictionary<string, object> state = new Dictionary<string, object>();

        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        // Kept by the host across a deactivation, as the phone keeps it.
        public IDictionary<string, object> State
        {
            get { return state; }
        }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        // Set once the app closes; it ends when Closing has run.
        internal Task Closed { get; private set; }

        /// <summary>
        /// This stub raises Launching and Activated with no null check, so an app without a handler
        /// throws.
        /// </summary>
        internal void Launch()
        {
            Launching(this, new LaunchingEventArgs());
        }

        internal void Activate()
        {
            Activated(this, new ActivatedEventArgs());
        }

        // Deactivated and Closing run off the UI thread, so they run even while a message box
        // holds it. Then the app ends, and its settings are written.
        internal void Deactivate()
        {
            // Deactivated and Closing are raised here without a null check, so an app without a
            // handler throws.
            Deactivated(this, new DeactivatedEventArgs());
            IsolatedStorageSettings.SaveOpened();
        }

        internal void Close()
        {
            Closed = Task.Run(() =>
            {
                Closing(this, new ClosingEventArgs());
                IsolatedStorageSettings.SaveOpened();
            });
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public enum MarketplaceContentType
    {
        Applications
    }

    // The launchers print what the phone would open.
    public class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }

        /// <summary>
        /// This launcher prints a line instead of opening a composer, and the app stays in front.
        /// </summary>
        public void Show()
        {
            Console.WriteLine("e-mail opened: to " + To + ", subject \"" + Subject + "\"");
        }
    }

    public class WebBrowserTask
    {
        public string URL { get; set; }

        public void Show()
        {
            Console.WriteLine("browser opened: " + URL);
        }
    }

    public class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }
        public MarketplaceContentType ContentType { get; set; }

        public void Show()
        {
            Console.WriteLine("marketplace opened: " + ContentType + " " + ContentIdentifier);
        }
    }
}

namespace Microsoft.Phone.Marketplace
{
    // The marketplace stand-in knows of no purchase: the app is a trial.
    public class LicenseInformation
    {
        /// <summary>
        /// This stub always reports a trial, whatever the license. The platform reports the real
        /// license state.
        /// </summary>
        public bool IsTrial()
        {
            return true;
        }
    }
}

namespace Microsoft.Devices.Sensors
{
    public class AccelerometerReadingEventArgs : EventArgs
    {
        internal AccelerometerReadingEventArgs(double x, double y, double z, DateTimeOffset timestamp)
        {
            X = x;
            Y = y;
            Z = z;
            Timestamp = timestamp;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public DateTimeOffset Timestamp { get; private set; }
    }

    // Readings come from the host, on the host's thread, to every started accelerometer.
    public class Accelerometer
    {
        static readonly HashSet<Accelerometer> started = new HashSet<Accelerometer>();

        public event EventHandler<AccelerometerReadingEventArgs> ReadingChanged;

        public void Start()
        {
            lock (started)
                started.Add(this);
        }

        public void Stop()
        {
            lock (started)
                started.Remove(this);
        }

        /// <summary>
        /// This stub delivers readings only when the host reports them, on the caller's thread. The
        /// platform's sensor raises ReadingChanged by itself once started.
        /// </summary>
        internal static void Report(double x, double y, double z, DateTimeOffset timestamp)
        {
            Accelerometer[] sensors;
            lock (started)
                sensors = started.ToArray();
            foreach (Accelerometer sensor in sensors.Where(s => s.ReadingChanged != null))
                sensor.ReadingChanged(sensor, new AccelerometerReadingEventArgs(x, y, z, timestamp));
        }
    }
}
