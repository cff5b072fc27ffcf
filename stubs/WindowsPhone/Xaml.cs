// Stand-in for the phone platform: the XAML reader behind Application.LoadComponent and DataTemplate,
// and {Binding} against the data context. Styles, resources and attached properties are ignored.
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows
{
    internal static class Xaml
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly string[] PresentationNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Media" };
        static readonly string[] ContentProperties = { "Content", "Children", "Buttons", "Items" };

        // Fills the component (App or a page) from its XAML root; x:Names go into its name scope.
        internal static void Load(object component, XElement root)
        {
            FrameworkElement element = component as FrameworkElement;
            Dictionary<string, object> names = new Dictionary<string, object>();
            if (element != null)
                element.Names = names;
            Fill(component, root, component, names);
        }

        // names is null inside a template, whose x:Names stay out of the page's scope.
        internal static object Create(XElement e, object component, Dictionary<string, object> names)
        {
            object o = Activator.CreateInstance(TypeOf(e.Name));
            Fill(o, e, component, names);
            return o;
        }

        static Type TypeOf(XName name)
        {
            string xmlns = name.NamespaceName;
            IEnumerable<string> namespaces = xmlns.StartsWith("clr-namespace:")
                ? new[] { xmlns.Substring(14).Split(';')[0] }
                : PresentationNamespaces;
            Type type = namespaces.Select(n => typeof(Xaml).Assembly.GetType(n + "." + name.LocalName)).FirstOrDefault(t => t != null);
            if (type == null)
                throw new InvalidOperationException("No type for XAML element " + name);
            return type;
        }

        static void Fill(object o, XElement e, object component, Dictionary<string, object> names)
        {
            foreach (XAttribute a in e.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (a.Name == X + "Name")
                {
                    if (o is FrameworkElement)
                        ((FrameworkElement)o).Name = a.Value;
                    if (names != null)
                        names[a.Value] = o;
                }
                else if (a.Name.Namespace == XNamespace.None && !a.Name.LocalName.Contains('.'))
                {
                    SetAttribute(o, a.Name.LocalName, a.Value, component);
                }
            }

            foreach (XElement child in e.Elements())
            {
                string[] parts = child.Name.LocalName.Split('.');
                if (parts.Length == 1)
                {
                    AddContent(o, Create(child, component, names));
                    continue;
                }

                // A property element: the element's own property, or an attached one through Owner.SetProperty.
                PropertyInfo property = o.GetType().GetProperty(parts[1]);
                MethodInfo attached = property == null ? TypeOf(child.Name.Namespace + parts[0]).GetMethod("Set" + parts[1]) : null;
                if (property != null && property.PropertyType == typeof(DataTemplate))
                    property.SetValue(o, new DataTemplate(child.Elements().Single().Elements().Single(), component));
                else if (property != null && !property.CanWrite)
                    foreach (XElement item in child.Elements())
                        ((IList)property.GetValue(o)).Add(Create(item, component, names));
                else if (property != null)
                    property.SetValue(o, Create(child.Elements().Single(), component, names));
                else if (attached != null)
                    attached.Invoke(null, new[] { o, Create(child.Elements().Single(), component, names) });
            }
        }

        static void AddContent(object o, object child)
        {
            PropertyInfo property = ContentProperties.Select(p => o.GetType().GetProperty(p)).First(p => p != null);
            if (property.CanWrite)
                property.SetValue(o, child);
            else
                ((IList)property.GetValue(o)).Add(child);
            if (child is FrameworkElement && o is FrameworkElement)
                ((FrameworkElement)child).Parent = (FrameworkElement)o;
        }

        static void SetAttribute(object o, string name, string value, object component)
        {
            EventInfo ev = o.GetType().GetEvent(name);
            if (ev != null)
            {
                MethodInfo handler = component.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                ev.AddEventHandler(o, Delegate.CreateDelegate(ev.EventHandlerType, component, handler));
                return;
            }

            PropertyInfo property = o.GetType().GetProperty(name);
            if (property == null || !property.CanWrite)
                return;
            if (value.StartsWith("{Binding"))
                ((FrameworkElement)o).Bindings.Add(new Binding((FrameworkElement)o, property, value));
            else if (!value.StartsWith("{"))
                property.SetValue(o, Convert(value, property.PropertyType));
        }

        internal static object Convert(string value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return Enum.Parse(type, value);
            if (type == typeof(Uri))
                return new Uri(value, UriKind.RelativeOrAbsolute);
            if (type == typeof(ImageSource))
                return new BitmapImage(new Uri(value, UriKind.RelativeOrAbsolute));
            if (type == typeof(Thickness))
            {
                // Only one or four comma-separated numbers are understood. A two-number Thickness
                // such as "10,5" runs off the end of the array, and space separators fail to
                // parse, though both are valid XAML in Silverlight.
                double[] n = value.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return n.Length == 1 ? new Thickness(n[0]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            if (type == typeof(object))
                return value;
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    // {Binding Path} or {Binding Path, Mode=TwoWay}: the target follows the data context's property,
    // and a TwoWay target writes its changes back.
    internal class Binding
    {
        readonly FrameworkElement target;
        readonly PropertyInfo property;
        readonly string path;
        readonly bool twoWay;
        INotifyPropertyChanged source;

        internal Binding(FrameworkElement target, PropertyInfo property, string markup)
        {
            this.target = target;
            this.property = property;
            string[] parts = markup.Trim('{', '}').Substring(7).Split(',').Select(p => p.Trim()).ToArray();
            // A bare {Binding} leaves an empty path that matches no property, so nothing is ever
            // set, unlike Silverlight, where it binds the data context itself. A dotted path such
            // as "A.B" likewise matches nothing here.
            path = parts[0].Replace("Path=", "");
            twoWay = parts.Contains("Mode=TwoWay");
            Update();
        }

        internal void Update()
        {
            if (source != null)
                source.PropertyChanged -= SourceChanged;
            source = target.DataContext as INotifyPropertyChanged;
            if (source != null)
                source.PropertyChanged += SourceChanged;
            Push(target.DataContext);
        }

        void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only an exact name match refreshes the target. A null or empty PropertyName, which
            // Silverlight treats as every property having changed, is ignored here.
            if (e.PropertyName == path)
                Push(sender);
        }

        void Push(object context)
        {
            PropertyInfo from = context == null ? null : context.GetType().GetProperty(path);
            if (from != null)
                property.SetValue(target, from.GetValue(context));
        }

        internal void TargetChanged(string name)
        {
            object context = target.DataContext;
            PropertyInfo to = context == null ? null : context.GetType().GetProperty(path);
            if (twoWay && name == property.Name && to != null)
                to.SetValue(context, property.GetValue(target));
        }
    }
}
