// Stand-in for the phone platform: the System.Windows core of Silverlight for Windows Phone.
// Nothing is drawn, measured or laid out; an element is its properties, children and events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

[assembly: InternalsVisibleTo("example")]
[assembly: InternalsVisibleTo("tests")]

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    // Only the left side is read; nothing is laid out.
    public struct Thickness
    {
        public Thickness(double uniformLength)
            : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
            : this()
        {
            // Top, right and bottom are discarded, and there are no properties for them, unlike
            // Silverlight's Thickness, which keeps all four sides.
            Left = left;
        }

        public double Left { get; set; }
    }

    public struct FontStyle
    {
    }

    public struct FontWeight
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex)
        {
            ExceptionObject = ex;
        }

        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }
    }

    public class DependencyProperty
    {
        internal DependencyProperty()
        {
        }
    }

    public class PropertyPath
    {
        /// <summary>
        /// The path is dropped and kept nowhere, unlike Silverlight, whose PropertyPath holds it in
        /// its Path property.
        /// </summary>
        public PropertyPath(DependencyProperty property)
        {
        }

        public PropertyPath(string path)
        {
        }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }

        public void SetValue(DependencyProperty property, object value)
        {
            values[property] = value;
        }

        public object GetValue(DependencyProperty property)
        {
            object value;
            // A property that was never set gives null here, unlike Silverlight, where GetValue
            // returns the property's default value.
            return values.TryGetValue(property, out value) ? value : null;
        }
    }

    public class FrameworkElement : DependencyObject
    {
        /// <summary>
        /// Height below is a plain property, not stored under HeightProperty. So
        /// SetValue(HeightProperty, …) leaves Height unchanged, and GetValue(HeightProperty) gives
        /// null until it is set. In Silverlight both are one value.
        /// </summary>
        public static readonly DependencyProperty HeightProperty = new DependencyProperty();

        object dataContext;
        internal readonly List<Binding> Bindings = new List<Binding>();
        internal Dictionary<string, object> Names;

        public FrameworkElement()
        {
            Width = Height = double.NaN;
            MaxWidth = MaxHeight = double.PositiveInfinity;
            FontSize = 20;
        }

        public string Name { get; set; }
        public FrameworkElement Parent { get; internal set; }
        public Visibility Visibility { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double MaxWidth { get; set; }
        public double MaxHeight { get; set; }
        public Thickness Margin { get; set; }
        public Transform RenderTransform { get; set; }
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; }
        public FontStyle FontStyle { get; set; }
        public FontWeight FontWeight { get; set; }

        // Nothing is laid out, so nothing has a measured size.
        public double ActualWidth
        {
            get { return 0; }
        }

        public double ActualHeight
        {
            get { return 0; }
        }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event EventHandler<MouseButtonEventArgs> MouseLeftButtonUp;

        // The inherited data context: an element without its own takes its parent's.
        public object DataContext
        {
            get { return dataContext ?? (Parent == null ? null : Parent.DataContext); }
            set
            {
                dataContext = value;
                DataContextChanged();
            }
        }

        public object FindName(string name)
        {
            object element = null;
            if (Names != null)
                Names.TryGetValue(name, out element);
            return element;
        }

        // The elements directly inside this one, in document order.
        internal virtual IEnumerable<FrameworkElement> Elements
        {
            get { return Enumerable.Empty<FrameworkElement>(); }
        }

        // The element and all the elements inside it, in document order.
        internal IEnumerable<FrameworkElement> Tree()
        {
            return new[] { this }.Concat(Elements.SelectMany(e => e.Tree()));
        }

        internal void DataContextChanged()
        {
            foreach (Binding binding in Bindings)
                binding.Update();
            foreach (FrameworkElement element in Elements.Where(e => e.dataContext == null))
                element.DataContextChanged();
        }

        // A property that a TwoWay binding may write back has changed.
        protected void Changed(string property)
        {
            foreach (Binding binding in Bindings)
                binding.TargetChanged(property);
        }

        internal void RaiseLoaded()
        {
            if (Loaded != null)
                Loaded(this, new RoutedEventArgs());
        }

        internal void RaiseUnloaded()
        {
            if (Unloaded != null)
                Unloaded(this, new RoutedEventArgs());
        }

        // A tap: MouseLeftButtonUp bubbles from the element up through its parents.
        internal virtual void Tap()
        {
            MouseButtonEventArgs args = new MouseButtonEventArgs();
            for (FrameworkElement element = this; element != null; element = element.Parent)
            {
                if (element.MouseLeftButtonUp != null)
                    element.MouseLeftButtonUp(element, args);
            }
        }
    }

    public class DataTemplate
    {
        readonly System.Xml.Linq.XElement content;
        readonly object component;

        internal DataTemplate(System.Xml.Linq.XElement content, object component)
        {
            this.content = content;
            this.component = component;
        }

        public DependencyObject LoadContent()
        {
            return (DependencyObject)Xaml.Create(content, component, null);
        }
    }

    public class Deployment
    {
        static readonly Deployment current = new Deployment();
        readonly Dispatcher dispatcher = new Dispatcher();

        public static Deployment Current
        {
            get { return current; }
        }

        public Dispatcher Dispatcher
        {
            get { return dispatcher; }
        }
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }

    public class SilverlightHost
    {
        readonly Settings settings = new Settings();

        public Settings Settings
        {
            get { return settings; }
        }
    }

    public class Application
    {
        readonly SilverlightHost host = new SilverlightHost();
        readonly List<object> lifetimeObjects = new List<object>();

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public FrameworkElement RootVisual { get; set; }

        public SilverlightHost Host
        {
            get { return host; }
        }

        public IList ApplicationLifetimeObjects
        {
            get { return lifetimeObjects; }
        }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            using (Stream stream = GetResource(resourceLocator))
            {
                Xaml.Load(component, System.Xml.Linq.XElement.Load(stream));
            }
        }

        // Finds "/<assembly>;component/<path>" among the assembly's embedded resources.
        internal static Stream GetResource(Uri uri)
        {
            string[] parts = uri.OriginalString.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            return Assembly.Load(Uri.UnescapeDataString(parts[0])).GetManifestResourceStream(parts[1]);
        }

        // Returns false when no handler marked the exception handled, and the phone closes the app.
        internal bool RaiseUnhandledException(Exception ex)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs(ex);
            if (UnhandledException != null)
                UnhandledException(this, args);
            return args.Handled;
        }
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        OK,
        Cancel
    }

    // Shows on the host's screen and waits there for the user's answer, as the phone's modal box does.
    public static class MessageBox
    {
        static readonly SemaphoreSlim answered = new SemaphoreSlim(0);
        static MessageBoxResult answer;

        // The box that is open, as the host shows it, or null.
        internal static string Open { get; private set; }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Open = caption + ": " + messageBoxText + (button == MessageBoxButton.OK ? " [ok]" : " [ok] [cancel]");
            answered.Wait();
            return answer;
        }

        internal static void Answer(MessageBoxResult result)
        {
            if (Open == null)
                return;
            answer = result;
            Open = null;
            answered.Release();
        }
    }
}
