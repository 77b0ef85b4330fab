// Stand-in for the Android resource system: ids and names from the app's generated
// ResourceConstant class, strings from values/*.xml, layouts and menus read from the XML files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android.StandIn
{
    public static partial class Res
    {
        static Dictionary<int, (string kind, string name)> byId;
        static Dictionary<string, int> byName;
        static Dictionary<string, string> strings;
        static Dictionary<string, string> colors;
        public static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        public static readonly XNamespace AppNs = "http://schemas.android.com/apk/res-auto";

        public static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        static void Load()
        {
            if (byId != null)
            {
                return;
            }
            byId = new Dictionary<int, (string, string)>();
            byName = new Dictionary<string, int>();
            var rc = Device.AppAssembly?.GetType("_Microsoft.Android.Resource.Designer.ResourceConstant");
            if (rc != null)
            {
                foreach (var nested in rc.GetNestedTypes())
                {
                    string kind = nested.Name == "Animation" ? "anim" : nested.Name.ToLowerInvariant();
                    foreach (var f in nested.GetFields().Where(f => f.IsLiteral && f.FieldType == typeof(int)))
                    {
                        int v = (int)f.GetRawConstantValue();
                        byId[v] = (kind, f.Name);
                        byName[kind + "/" + f.Name] = v;
                    }
                }
            }
            strings = new Dictionary<string, string>();
            colors = new Dictionary<string, string>();
            // Only the default values folder is read, so qualified folders such as values-fi are
            // never picked by locale as Android would.
            var values = Path.Combine(Folder, "values");
            if (Directory.Exists(values))
            {
                foreach (var file in Directory.GetFiles(values, "*.xml"))
                {
                    foreach (var s in XDocument.Load(file).Root.Elements("string"))
                    {
                        strings[(string)s.Attribute("name")] = Unescape(s.Value);
                    }
                    foreach (var c in XDocument.Load(file).Root.Elements("color"))
                    {
                        colors[(string)c.Attribute("name")] = c.Value.Trim();
                    }
                }
            }
        }

        static string Unescape(string s) => s.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n");

        public static string Name(int id)
        {
            Load();
            return byId.TryGetValue(id, out var n) ? n.name : null;
        }

        public static int Id(string kind, string name)
        {
            Load();
            return byName.TryGetValue(kind + "/" + name, out var v) ? v : 0;
        }

        public static string GetString(int id)
        {
            Load();
            var n = Name(id);
            // An id with no string gives an empty string here, where Android's Resources.GetString
            // throws Resources.NotFoundException.
            return n != null && strings.TryGetValue(n, out var s) ? s : Framework.TryGetValue(id, out var f) ? f : "";
        }

        public static int GetColor(int id)
        {
            Load();
            var n = Name(id);
            // An unknown color, or one not written as a #-hex value (such as a reference to
            // another color), gives 0 here, where Android resolves references and throws for
            // unknown ids.
            return n != null && colors.TryGetValue(n, out var c) && c.StartsWith("#") ? Android.Graphics.Color.ParseColor(c) : 0;
        }

        /// <summary>A literal text, or the string that @string/name points at.</summary>
        public static string Text(string value)
        {
            Load();
            if (value != null && value.StartsWith("@string/"))
            {
                return strings.TryGetValue(value.Substring(8), out var s) ? s : "";
            }
            return value;
        }

        public static int RefId(string value)
        {
            if (string.IsNullOrEmpty(value) || !value.StartsWith("@"))
            {
                return 0;
            }
            var parts = value.TrimStart('@').Replace("+", "").Split('/');
            return Id(parts[0], parts[1]);
        }

        public static XElement Xml(string kind, int id)
        {
            var name = Name(id) ?? throw new Exception($"no {kind} resource {id}");
            return XDocument.Load(Path.Combine(Folder, kind, name + ".xml")).Root;
        }
    }
}
