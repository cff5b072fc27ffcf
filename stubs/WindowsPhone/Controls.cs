// Stand-in for the phone platform: the System.Windows.Controls elements that the app's XAML and code use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls
{
    /// <summary>
    /// In this stub the event args carry nothing. The platform's SelectionChangedEventArgs carries
    /// AddedItems and RemovedItems.
    /// </summary>
    public class SelectionChangedEventArgs : RoutedEventArgs
    {
    }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public class Control : FrameworkElement
    {
        static Control focused;

        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;
        public event EventHandler<KeyEventArgs> KeyDown;

        // The control that takes focus raises LostFocus on the one that had it, then GotFocus.
        public bool Focus()
        {
            Control old = focused;
            if (old == this)
                return true;
            focused = this;
            if (old != null && old.LostFocus != null)
                old.LostFocus(old, new RoutedEventArgs());
            if (GotFocus != null)
                GotFocus(this, new RoutedEventArgs());
            // This stub's Focus always returns true and never refuses focus.
            return true;
        }

        internal void RaiseKeyDown(Key key)
        {
            if (KeyDown != null)
                KeyDown(this, new KeyEventArgs(key));
        }
    }

    public class Panel : FrameworkElement
    {
        readonly List<FrameworkElement> children = new List<FrameworkElement>();

        public List<FrameworkElement> Children
        {
            get { return children; }
        }

        internal override IEnumerable<FrameworkElement> Elements
        {
            get { return children; }
        }
    }

    public class StackPanel : Panel
    {
    }

    public class Grid : Panel
    {
    }

    public class ScrollViewer : FrameworkElement
    {
        public FrameworkElement Content { get; set; }

        internal override IEnumerable<FrameworkElement> Elements
        {
            get { return new[] { Content }; }
        }
    }

    public class ProgressBar : FrameworkElement
    {
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        string text = "";

        public string Text
        {
            get { return text; }
            set { text = value ?? ""; }
        }
    }

    public class TextBox : Control
    {
        string text = "";

        public string Text
        {
            get { return text; }
            set
            {
                if ((value ?? "") == text)
                    return;
                text = value ?? "";
                Changed("Text");
                if (TextChanged != null)
                    TextChanged(this, new TextChangedEventArgs());
            }
        }

        public int SelectionStart { get; set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        /// <summary>
        /// In this stub SelectAll only resets SelectionStart and selects nothing. The platform's
        /// TextBox selects all of its text.
        /// </summary>
        public void SelectAll()
        {
            SelectionStart = 0;
        }
    }

    public class ToggleButton : Control
    {
        bool? isChecked = false;

        public object Content { get; set; }

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                if (value == isChecked)
                    return;
                isChecked = value;
                Changed("IsChecked");
            }
        }

        public event RoutedEventHandler Click;

        internal override void Tap()
        {
            Toggle();
            if (Click != null)
                Click(this, new RoutedEventArgs());
        }

        internal virtual void Toggle()
        {
            IsChecked = IsChecked != true;
        }
    }

    public class CheckBox : ToggleButton
    {
    }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        // A radio button checks itself and unchecks the others of its group on the page.
        internal override void Toggle()
        {
            IsChecked = true;
            FrameworkElement root = this;
            while (root.Parent != null)
                root = root.Parent;
            foreach (RadioButton other in root.Tree().OfType<RadioButton>())
            {
                if (other != this && other.GroupName == GroupName)
                    other.IsChecked = false;
            }
        }
    }

    public class ItemsControl : FrameworkElement
    {
        IEnumerable itemsSource;
        readonly List<object> items = new List<object>();
        internal readonly List<FrameworkElement> Containers = new List<FrameworkElement>();

        public List<object> Items
        {
            get { return items; }
        }

        public DataTemplate ItemTemplate { get; set; }

        // Each item gets its template built, with the item as its data context, and the containers
        // follow the collection's changes.
        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource is INotifyCollectionChanged)
                    ((INotifyCollectionChanged)itemsSource).CollectionChanged -= SourceChanged;
                itemsSource = value;
                if (itemsSource is INotifyCollectionChanged)
                    ((INotifyCollectionChanged)itemsSource).CollectionChanged += SourceChanged;
                Reset();
            }
        }

        internal override IEnumerable<FrameworkElement> Elements
        {
            get { return Containers; }
        }

        void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // This stub adds only the first new item of an Add event and treats Replace and Move
            // as a full reset.
            if (e.Action == NotifyCollectionChangedAction.Add)
                Insert(e.NewStartingIndex, e.NewItems[0]);
            else if (e.Action == NotifyCollectionChangedAction.Remove)
                RemoveAt(e.OldStartingIndex);
            else
                Reset();
        }

        void Reset()
        {
            while (items.Count > 0)
                RemoveAt(0);
            if (itemsSource != null)
            {
                foreach (object item in itemsSource)
                    Insert(items.Count, item);
            }
        }

        void Insert(int index, object item)
        {
            FrameworkElement container = (FrameworkElement)ItemTemplate.LoadContent();
            container.Parent = this;
            container.DataContext = item;
            items.Insert(index, item);
            Containers.Insert(index, container);
        }

        // A removed row leaves the tree and lets go of its item, so its bindings stop following it.
        void RemoveAt(int index)
        {
            Containers[index].Parent = null;
            Containers[index].DataContext = null;
            items.RemoveAt(index);
            Containers.RemoveAt(index);
        }
    }

    public class ListBox : ItemsControl
    {
        int selectedIndex = -1;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value == selectedIndex)
                    return;
                selectedIndex = value;
                if (SelectionChanged != null)
                    SelectionChanged(this, new SelectionChangedEventArgs());
            }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    }
}
