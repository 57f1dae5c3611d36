// Stand-in for Android.Content.Res and the framework Android.Resource / Android.Manifest: resources read at run time from the app's Resources folder and its generated Resource class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.Util;

namespace Android
{
    /// <summary>
    /// Only a handful of framework ids and strings are declared, where Android's framework resource
    /// class has many more.
    /// </summary>
    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Checkbox = 0x01020001;
            public const int Content = 0x01020002;
            public const int Icon = 0x01020006;
            public const int Icon1 = 0x01020007;
            public const int List = 0x0102000a;
            public const int Message = 0x0102000b;
            public const int Text1 = 0x01020014;
            public const int Text2 = 0x01020015;
            public const int Title = 0x01020016;
            public const int Button1 = 0x01020019;
            public const int Button2 = 0x0102001a;
            public const int Button3 = 0x0102001b;
            public const int Custom = 0x0102002b;
        }

        public sealed class String
        {
            public const int Cancel = 0x01040000;
            public const int No = 0x01040009;
            public const int Ok = 0x0104000a;
            public const int Yes = 0x01040013;
        }
    }

    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Content.Res
{
    public sealed class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();

        Resources() { }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }

        public Configuration Configuration { get; } = new Configuration();

        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

        public void UpdateConfiguration(Configuration config, DisplayMetrics metrics)
        {
            // Only the locale is copied, and the rest of the configuration and the metrics
            // argument are ignored, where Android applies the whole configuration and the display
            // metrics.
            Configuration.Locale = config.Locale;
        }

        public string GetString(int id) => ResourceTable.Value(id, "String");

        public bool GetBoolean(int id) => bool.Parse(ResourceTable.Value(id, "Boolean"));

        internal int GetColor(int id) => ResourceTable.ParseColor(ResourceTable.Value(id, "Color"));

        /// <summary>
        /// The package argument is ignored, and only the app's generated ids and the framework ids
        /// declared above are searched, where Android looks the name up in the given package; both
        /// give 0 when nothing is found.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage) => ResourceTable.Find(defType, name);

        public Stream OpenRawResource(int id)
        {
            var name = ResourceTable.Name(id, "Raw");
            var file = Directory.GetFiles(Path.Combine(ResourceTable.Directory, "raw"), name + ".*").FirstOrDefault();
            // The file is read from the Resources/raw folder beside the program, as the first file
            // whose name before its extension matches, rather than from the app package as on
            // Android.
            return file != null ? File.OpenRead(file) : throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
        }
    }

    public sealed class Configuration : Java.Lang.Object
    {
        public Java.Util.Locale Locale { get; set; } = Java.Util.Locale.Default;

        public void SetLocale(Java.Util.Locale locale) => Locale = locale;
    }

    public sealed class TypedArray : Java.Lang.Object
    {
        readonly IAttributeSet set;
        readonly string[] names;

        internal TypedArray(IAttributeSet set, string[] names)
        {
            this.set = set;
            this.names = names;
        }

        string Raw(int index) => set == null || index >= names.Length || names[index] == null ? null : ((XmlAttributeSet)set).Custom(names[index]);

        public bool GetBoolean(int index, bool defValue)
        {
            var raw = Raw(index);
            return raw == null ? defValue : raw.StartsWith("@") ? bool.Parse(ResourceTable.Resolve(raw)) : bool.Parse(raw);
        }

        public int GetResourceId(int index, int defValue)
        {
            var raw = Raw(index);
            return raw != null && raw.StartsWith("@") ? ResourceTable.Reference(raw) : defValue;
        }
    }

    // The app's resources: names and ids from the generated Resource class (found by reflection), values from Resources/values/*.xml.
    internal static class ResourceTable
    {
        static readonly object gate = new object();
        static Dictionary<int, (string Kind, string Name)> byId;
        static Dictionary<(string, string), int> byName;
        static Dictionary<(string, string), string> values;
        static Type styleable;
        static XElement manifest;
        static int nextDynamicId = 0x7fff0000;

        internal static readonly string Directory = Path.Combine(AppContext.BaseDirectory, "Resources");

        static readonly Dictionary<string, string> KindOfXmlType = new Dictionary<string, string>
        {
            ["string"] = "String", ["id"] = "Id", ["layout"] = "Layout", ["color"] = "Color", ["drawable"] = "Drawable", ["anim"] = "Animation",
            ["raw"] = "Raw", ["bool"] = "Boolean", ["style"] = "Style", ["mipmap"] = "Mipmap", ["dimen"] = "Dimension", ["integer"] = "Integer",
        };

        static readonly Dictionary<int, string> FrameworkStrings = new Dictionary<int, string>
        {
            [Resource.String.Cancel] = "Cancel", [Resource.String.No] = "Cancel", [Resource.String.Ok] = "OK", [Resource.String.Yes] = "OK",
        };

        static void Load()
        {
            lock (gate)
            {
                if (byId != null)
                {
                    return;
                }
                var resource = AppDomain.CurrentDomain.GetAssemblies().SelectMany(Types)
                    .FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
                if (resource == null)
                {
                    return;
                }
                var ids = new Dictionary<int, (string, string)>();
                var names = new Dictionary<(string, string), int>();
                foreach (var nested in resource.GetNestedTypes().Append(typeof(Resource.Id)).Append(typeof(Resource.String)))
                {
                    if (nested.Name == "Styleable")
                    {
                        styleable = nested;
                        continue;
                    }
                    bool framework = nested.DeclaringType == typeof(Resource);
                    foreach (var field in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                    {
                        var name = framework ? "android:" + field.Name.ToLowerInvariant() : field.Name;
                        int id = (int)field.GetValue(null);
                        ids[id] = (nested.Name, name);
                        names[(nested.Name, name)] = id;
                    }
                }
                var vals = new Dictionary<(string, string), string>();
                var valuesDir = Path.Combine(Directory, "values");
                if (System.IO.Directory.Exists(valuesDir))
                {
                    foreach (var file in System.IO.Directory.GetFiles(valuesDir, "*.xml"))
                    {
                        foreach (var e in XDocument.Load(file).Root.Elements())
                        {
                            var name = (string)e.Attribute("name");
                            if (name != null && KindOfXmlType.TryGetValue(e.Name.LocalName, out var kind))
                            {
                                vals[(kind, name.Replace('.', '_'))] = kind == "String" ? Unescape(string.Concat(e.Nodes().Select(n => n is XElement x ? x.Value : n.ToString()))) : e.Value.Trim();
                            }
                        }
                    }
                }
                foreach (var path in new[] { "AndroidManifest.xml", "Resources/AndroidManifest.xml", "Properties/AndroidManifest.xml" })
                {
                    var full = Path.Combine(AppContext.BaseDirectory, path);
                    if (File.Exists(full))
                    {
                        manifest = XDocument.Load(full).Root;
                        break;
                    }
                }
                values = vals;
                byName = names;
                byId = ids;
            }
        }

        static IEnumerable<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        internal static string PackageName
        {
            get
            {
                Load();
                return (string)manifest?.Attribute("package") ?? "";
            }
        }

        internal static string ManifestAttribute(string name)
        {
            Load();
            return (string)manifest?.Attribute(XmlAttributeSet.AndroidNs + name);
        }

        internal static string Name(int id, string kind)
        {
            Load();
            if (byId != null && byId.TryGetValue(id, out var entry) && entry.Kind == kind)
            {
                return entry.Name;
            }
            throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
        }

        // "kind/name" for an id, or null: for the host to name views.
        internal static string Describe(int id)
        {
            Load();
            return byId != null && byId.TryGetValue(id, out var entry) ? entry.Name : null;
        }

        internal static string Value(int id, string kind)
        {
            if (kind == "String" && FrameworkStrings.TryGetValue(id, out var text))
            {
                return text;
            }
            var name = Name(id, kind);
            return values.TryGetValue((kind, name), out var value) ? value : throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x") + " (" + kind + " " + name + ")");
        }

        internal static int Find(string xmlType, string name)
        {
            Load();
            return byName != null && KindOfXmlType.TryGetValue(xmlType, out var kind) && byName.TryGetValue((kind, name.Replace('.', '_')), out var id) ? id : 0;
        }

        // "@string/x", "@android:id/text1", "@+id/x" to an id; a new id for an @+id the Resource class lacks.
        internal static int Reference(string reference)
        {
            var body = reference.TrimStart('@', '+');
            var slash = body.IndexOf('/');
            var type = body.Substring(0, slash);
            var name = body.Substring(slash + 1);
            if (type.StartsWith("android:"))
            {
                type = type.Substring(8);
                name = "android:" + name.ToLowerInvariant();
            }
            int id = Find(type, name);
            // An @+id name that the generated Resource class lacks gets an id counted up from
            // 0x7fff0000 at run time, where on Android every such id is assigned when the app is
            // built.
            if (id == 0 && type == "id" && byId != null)
            {
                lock (gate)
                {
                    id = nextDynamicId++;
                    byId[id] = ("Id", name);
                    byName[("Id", name)] = id;
                }
            }
            return id;
        }

        internal static string Resolve(string raw)
        {
            if (raw == null || !raw.StartsWith("@") || raw == "@null")
            {
                return raw == "@null" ? null : raw == null ? null : Unescape(raw);
            }
            int id = Reference(raw);
            var kind = byId.TryGetValue(id, out var entry) ? entry.Kind : null;
            return Value(id, kind);
        }

        internal static string[] StyleableNames(int[] attrs)
        {
            Load();
            var field = styleable?.GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.GetValue(null) == attrs);
            var names = new string[attrs.Length];
            if (field != null)
            {
                foreach (var index in styleable.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int) && f.Name.StartsWith(field.Name + "_")))
                {
                    names[(int)index.GetValue(null)] = index.Name.Substring(field.Name.Length + 1);
                }
            }
            return names;
        }

        internal static int ParseColor(string value)
        {
            if (value.StartsWith("@"))
            {
                return ParseColor(Resolve(value));
            }
            var hex = value.TrimStart('#');
            if (hex.Length <= 4)
            {
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            }
            var argb = Convert.ToUInt32(hex, 16);
            return (int)(hex.Length == 6 ? argb | 0xff000000 : argb);
        }

        // Android's string resource rules: quotes keep spaces, whitespace runs collapse otherwise, backslash escapes.
        internal static string Unescape(string raw)
        {
            var text = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\\' && i + 1 < raw.Length)
                {
                    char n = raw[++i];
                    if (n == 'u' && i + 4 < raw.Length)
                    {
                        text.Append((char)Convert.ToInt32(raw.Substring(i + 1, 4), 16));
                        i += 4;
                    }
                    else
                    {
                        text.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n);
                    }
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (text.Length > 0 && text[text.Length - 1] != ' ')
                    {
                        text.Append(' ');
                    }
                }
                else
                {
                    text.Append(c);
                }
            }
            return text.ToString().Trim(' ');
        }
    }
}
