// Stand-in for the platform's XAML reader behind Application.LoadComponent: it reads the XAML that the app
// embeds, creates the elements, sets plain attribute values, registers x:Name in the component's names,
// hooks events to the component's methods, and skips {StaticResource} styling, attached properties and
// properties the stand-in elements do not have.
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace System.Windows
{
    internal class XamlReader
    {
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private const string Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] PresentationNamespaces =
            { "System.Windows.Controls", "System.Windows.Documents" };

        private readonly object component;

        private XamlReader(object component) { this.component = component; }

        /// <summary>Reads "/Assembly;component/Name.xaml" from the assembly's embedded resources.</summary>
        public static void Load(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            Assembly assembly = Assembly.Load(parts[0]);
            using (var stream = assembly.GetManifestResourceStream(parts[1]))
            {
                if (stream == null) throw new InvalidOperationException("No XAML resource " + resourceLocator);
                if (component is FrameworkElement element) element.NameScope = new Collections.Generic.Dictionary<string, object>();
                new XamlReader(component).Apply(component, XDocument.Load(stream).Root);
            }
        }

        /// <summary>The x:Class of an embedded XAML page, which the frame creates when navigating to it.</summary>
        public static Type ClassOf(Assembly assembly, string resource)
        {
            using (var stream = assembly.GetManifestResourceStream(resource))
            {
                return assembly.GetType((string)XDocument.Load(stream).Root.Attribute(XName.Get("Class", Xaml)), true);
            }
        }

        private void Apply(object target, XElement element)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                string name = attribute.Name.LocalName;
                if (attribute.IsNamespaceDeclaration || name.Contains('.') || attribute.Value.StartsWith("{")) continue;
                if (name == "Name") Register(target, attribute.Value);
                if (name == "Name" || attribute.Name.NamespaceName == Xaml) continue;
                EventInfo evt = target.GetType().GetEvent(name);
                if (evt != null)
                {
                    MethodInfo handler = component.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    evt.AddEventHandler(target, Delegate.CreateDelegate(evt.EventHandlerType, component, handler));
                    continue;
                }
                PropertyInfo property = target.GetType().GetProperty(name);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(target, Convert(attribute.Value, property.PropertyType));
                }
            }

            foreach (XElement child in element.Elements())
            {
                string name = child.Name.LocalName;
                if (name.Contains('.'))
                {
                    // Property element such as Application.Resources: its children go into that collection.
                    PropertyInfo property = target.GetType().GetProperty(name.Substring(name.IndexOf('.') + 1));
                    object collection = property?.GetValue(target);
                    if (collection == null) continue;
                    foreach (XElement item in child.Elements())
                    {
                        object value = Create(item);
                        if (collection is ResourceDictionary resources)
                            resources.Add((string)item.Attribute(XName.Get("Key", Xaml)), value);
                        else
                            ((Collections.IList)collection).Add(value);
                    }
                }
                else
                {
                    ((IAddChild)target).AddChild(Create(child));
                }
            }
        }

        private object Create(XElement element)
        {
            string ns = element.Name.NamespaceName;
            Type type;
            if (ns == Presentation)
            {
                type = PresentationNamespaces.Select(n => typeof(XamlReader).Assembly.GetType(n + "." + element.Name.LocalName)).First(t => t != null);
            }
            else
            {
                // clr-namespace:Namespace[;assembly=Assembly]; without an assembly, the component's own.
                string[] parts = ns.Substring("clr-namespace:".Length).Split(new[] { ";assembly=" }, StringSplitOptions.None);
                Assembly assembly = parts.Length > 1 ? Assembly.Load(parts[1]) : component.GetType().Assembly;
                type = assembly.GetType(parts[0] + "." + element.Name.LocalName, true);
            }
            object created = Activator.CreateInstance(type);
            Apply(created, element);
            return created;
        }

        private void Register(object target, string name)
        {
            ((FrameworkElement)component).NameScope[name] = target;
            target.GetType().GetProperty("Name")?.SetValue(target, name);
        }

        private static object Convert(string value, Type type)
        {
            // Only the four-value form "left,top,right,bottom" is read here; the platform's XAML
            // parser also accepts a Thickness written as one or two values.
            if (type == typeof(Thickness))
            {
                double[] v = value.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return new Thickness(v[0], v[1], v[2], v[3]);
            }
            // All other values go through Convert.ChangeType, which, unlike the platform's parser,
            // does not turn a member name into an enum value.
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
