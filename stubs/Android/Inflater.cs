// Stand-in for Android.Views.LayoutInflater and Android.Util.IAttributeSet: builds view trees from the app's Resources/layout XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Util;

namespace Android.Util
{
    /// <summary>
    /// Builds view trees by reading layout XML files from a resource folder rather than compiled
    /// resources, and its IAttributeSet offers only one lookup where Android's has many.
    /// </summary>
    public interface IAttributeSet
    {
        string GetAttributeValue(string namespaceURI, string name);
    }

    internal sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
    {
        internal static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly XElement element;

        internal XmlAttributeSet(XElement element) { this.element = element; }

        public string GetAttributeValue(string namespaceURI, string name) => (string)element.Attribute(XNamespace.Get(namespaceURI ?? "") + name);

        internal string Android(string name) => (string)element.Attribute(AndroidNs + name);

        // An app attribute (any namespace but android's), or android:x for a styleable entry named android_x.
        internal string Custom(string name) => name.StartsWith("android_")
            ? Android(name.Substring(8))
            : (string)element.Attributes().FirstOrDefault(a => a.Name.LocalName == name && a.Name.Namespace != AndroidNs && a.Name.Namespace != XNamespace.None);
    }
}

namespace Android.Views
{
    public class LayoutInflater : Java.Lang.Object
    {
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        readonly Context context;

        LayoutInflater(Context context) { this.context = context; }

        public static LayoutInflater FromContext(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var name = ResourceTable.Name(resource, "Layout");
            var xml = XDocument.Load(Path.Combine(ResourceTable.Directory, "layout", name + ".xml")).Root;
            if (xml.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot)
                {
                    throw new InvalidOperationException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                }
                AddChildren(xml, root);
                return root;
            }
            var view = Create(xml);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            // A root passed with attachToRoot false is ignored here, whereas Android uses it to
            // build the view's layout params.
            return view;
        }

        View Create(XElement element)
        {
            if (element.Name.LocalName == "include")
            {
                // An included layout whose root is merge throws here, because it is inflated
                // without a root; Android adds its children to the parent. Only android:id is
                // carried over.
                var included = Inflate(ResourceTable.Reference((string)element.Attribute("layout")), null, false);
                var id = (string)element.Attribute(XmlAttributeSet.AndroidNs + "id");
                if (id != null)
                {
                    included.Id = ResourceTable.Reference(id);
                }
                return included;
            }
            var type = TypeOf(element.Name.LocalName);
            var attrs = new XmlAttributeSet(element);
            var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
            // Without a (Context, IAttributeSet) constructor this stub falls back to a
            // Context-only one, where Android fails to inflate.
            var view = (View)(ctor != null ? ctor.Invoke(new object[] { context, attrs }) : Activator.CreateInstance(type, context));
            if (view is ViewGroup group)
            {
                AddChildren(element, group);
            }
            return view;
        }

        void AddChildren(XElement element, ViewGroup group)
        {
            foreach (var child in element.Elements())
            {
                group.AddView(Create(child));
            }
        }

        // Plain tags name the stand-in's widgets; dotted tags name a .NET type (the app's custom views, AndroidX widgets), compared case-insensitively.
        static Type TypeOf(string tag)
        {
            lock (Types)
            {
                if (!Types.TryGetValue(tag, out var type))
                {
                    var names = tag.Contains('.') ? new[] { tag } : new[] { "Android.Widget." + tag, "Android.Views." + tag, "Android.Webkit." + tag };
                    type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } })
                        .FirstOrDefault(t => typeof(View).IsAssignableFrom(t) && names.Any(n => string.Equals(t.FullName, n, StringComparison.OrdinalIgnoreCase)))
                        ?? throw new InvalidOperationException("Binary XML: Error inflating class " + tag);
                    Types[tag] = type;
                }
                return type;
            }
        }
    }
}
