// Stand-in for Android.Content.Res and Android.Content.PM (Xamarin.Android binding): resources, assets, styled attributes, package info.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.Graphics;

namespace Android.Content.Res
{
    // The app's packaged files: the generated Resource class for ids, and Resources/**, Assets/** embedded in the
    // app assembly under those paths (or lying beside it).
    internal static class Package
    {
        static readonly object sync = new object();
        static Type resourceClass;
        static Dictionary<int, KeyValuePair<string, string>> names;
        static Dictionary<string, string> strings;
        static Dictionary<string, string[]> arrays;
        static Dictionary<string, string> colors;
        static XElement manifest;
        static Dictionary<int, XElement> files;

        internal static Type ResourceClass
        {
            get
            {
                lock (sync)
                {
                    if (resourceClass == null)
                        resourceClass = AppDomain.CurrentDomain.GetAssemblies()
                            .Where(a => !a.IsDynamic && a != typeof(Package).Assembly)
                            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                            .FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("Id") != null && t.GetNestedType("Layout") != null);
                    return resourceClass;
                }
            }
        }

        internal static Stream Open(string path)
        {
            Type type = ResourceClass;
            if (type != null)
            {
                Stream stream = type.Assembly.GetManifestResourceStream(path);
                if (stream != null)
                    return stream;
                string file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(type.Assembly.Location), path);
                if (File.Exists(file))
                    return File.OpenRead(file);
            }
            string beside = System.IO.Path.Combine(AppContext.BaseDirectory, path);
            return File.Exists(beside) ? File.OpenRead(beside) : null;
        }

        internal static IEnumerable<string> List(string folder)
        {
            Type type = ResourceClass;
            List<string> found = new List<string>();
            if (type != null)
            {
                found.AddRange(type.Assembly.GetManifestResourceNames().Where(n => n.StartsWith(folder + "/")));
                string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(type.Assembly.Location), folder);
                if (found.Count == 0 && Directory.Exists(dir))
                    found.AddRange(Directory.GetFiles(dir).Select(f => folder + "/" + System.IO.Path.GetFileName(f)));
            }
            return found;
        }

        internal static string ManifestAttribute(string name)
        {
            lock (sync)
            {
                if (manifest == null)
                {
                    Stream stream = Open("AndroidManifest.xml");
                    if (stream == null)
                        return null;
                    using (stream)
                        manifest = XElement.Load(stream);
                }
                return (string)manifest.Attribute(name) ?? (string)manifest.Attribute(XName.Get(name, "http://schemas.android.com/apk/res/android"));
            }
        }

        internal static KeyValuePair<string, string> Name(int id)
        {
            lock (sync)
            {
                if (names == null)
                {
                    names = new Dictionary<int, KeyValuePair<string, string>>();
                    if (ResourceClass != null)
                        foreach (Type kind in ResourceClass.GetNestedTypes())
                            foreach (FieldInfo field in kind.GetFields(BindingFlags.Public | BindingFlags.Static))
                                if (field.FieldType == typeof(int) && kind.Name != "Styleable")
                                    names[(int)field.GetValue(null)] = new KeyValuePair<string, string>(kind.Name.ToLowerInvariant(), field.Name);
                }
                KeyValuePair<string, string> name;
                if (!names.TryGetValue(id, out name))
                    throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
                return name;
            }
        }

        internal static int Id(string kind, string name)
        {
            Type nested = ResourceClass?.GetNestedTypes().FirstOrDefault(t => string.Equals(t.Name, kind, StringComparison.OrdinalIgnoreCase));
            FieldInfo field = nested?.GetField(name, BindingFlags.Public | BindingFlags.Static);
            return field != null && field.FieldType == typeof(int) ? (int)field.GetValue(null) : 0;
        }

        // The parsed XML of a layout or menu resource.
        internal static XElement Xml(int id)
        {
            KeyValuePair<string, string> name = Name(id);
            lock (sync)
            {
                XElement xml;
                if (files == null)
                    files = new Dictionary<int, XElement>();
                if (files.TryGetValue(id, out xml))
                    return xml;
                string folder = "Resources/" + name.Key;
                string path = List(folder).FirstOrDefault(f => System.IO.Path.GetFileName(f).Split('.')[0].Replace('-', '_') == name.Value);
                if (path == null)
                    throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x") + " (" + name.Key + "/" + name.Value + ")");
                using (Stream stream = Open(path))
                    xml = XElement.Load(stream);
                files[id] = xml;
                return xml;
            }
        }

        // The id a resource reference in XML stands for: @+id/x, @id/x, @layout/x, @android:id/x ...
        internal static int Reference(string value)
        {
            Match m = Regex.Match(value ?? "", @"^@\+?(android:)?(\w+)/(.+)$");
            if (!m.Success)
                return 0;
            string field = m.Groups[3].Value.Replace('.', '_').Replace('-', '_');
            if (!m.Groups[1].Success)
                return Id(m.Groups[2].Value, field);
            Type kind = typeof(Android.Resource).GetNestedTypes().FirstOrDefault(t => string.Equals(t.Name, m.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
            FieldInfo constant = kind?.GetFields().FirstOrDefault(f => string.Equals(f.Name, field.Replace("_", ""), StringComparison.OrdinalIgnoreCase));
            return constant == null ? 0 : (int)constant.GetValue(null);
        }

        // A text attribute: a @string/ reference or the literal text.
        internal static string Text(string value)
        {
            return value != null && value.StartsWith("@string/") ? String(value.Substring(8)) : value;
        }

        static void LoadValues()
        {
            if (strings != null)
                return;
            strings = new Dictionary<string, string>();
            arrays = new Dictionary<string, string[]>();
            colors = new Dictionary<string, string>();
            foreach (string path in List("Resources/values"))
            {
                if (!path.EndsWith(".xml"))
                    continue;
                XElement root;
                using (Stream stream = Open(path))
                    root = XElement.Load(stream);
                foreach (XElement e in root.Elements())
                {
                    string name = (string)e.Attribute("name");
                    switch (e.Name.LocalName)
                    {
                        case "string": strings[name] = Unescape(e.Value); break;
                        case "color": colors[name] = e.Value.Trim(); break;
                        case "string-array": arrays[name] = e.Elements("item").Select(i => Unescape(i.Value)).ToArray(); break;
                    }
                }
            }
        }

        static string Unescape(string value)
        {
            value = value.Trim();
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                value = value.Substring(1, value.Length - 2);
            return Regex.Replace(value, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
        }

        internal static string String(string name)
        {
            lock (sync)
            {
                LoadValues();
                string value;
                if (!strings.TryGetValue(name, out value))
                    throw new Resources.NotFoundException("String resource " + name);
                return value.StartsWith("@string/") ? String(value.Substring(8)) : value;
            }
        }

        internal static string[] Array(string name)
        {
            lock (sync)
            {
                LoadValues();
                string[] value;
                if (!arrays.TryGetValue(name, out value))
                    throw new Resources.NotFoundException("Array resource " + name);
                return value.Select(v => v.StartsWith("@string/") ? String(v.Substring(8)) : v).ToArray();
            }
        }

        internal static Color Color(string name)
        {
            lock (sync)
            {
                LoadValues();
                string value;
                if (!colors.TryGetValue(name, out value))
                    throw new Resources.NotFoundException("Color resource " + name);
                if (value.StartsWith("@color/"))
                    return Color(value.Substring(7));
                if (value.Length == 4 || value.Length == 5)
                    value = "#" + string.Concat(value.Substring(1).Select(c => new string(c, 2)));
                return Android.Graphics.Color.ParseColor(value);
            }
        }
    }

    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        public string GetString(int id)
        {
            KeyValuePair<string, string> name = Package.Name(id);
            return Package.String(name.Value);
        }

        public string[] GetStringArray(int id)
        {
            return Package.Array(Package.Name(id).Value);
        }

        public Color GetColor(int id)
        {
            return Package.Color(Package.Name(id).Value);
        }

        /// <summary>
        /// Only one colour is kept: the colour of the last selector item that has one, with its
        /// state attributes ignored, or else the plain colour of that name. Android builds a colour
        /// for each state set.
        /// </summary>
        public ColorStateList GetColorStateList(int id)
        {
            KeyValuePair<string, string> name = Package.Name(id);
            foreach (string folder in new[] { "Resources/color/", "Resources/drawable/" })
            {
                Stream stream = Package.Open(folder + name.Value + ".xml");
                if (stream == null)
                    continue;
                XElement selector;
                using (stream)
                    selector = XElement.Load(stream);
                XNamespace android = "http://schemas.android.com/apk/res/android";
                XElement item = selector.Elements("item").LastOrDefault(e => e.Attribute(android + "color") != null);
                if (item == null)
                    break;
                string color = (string)item.Attribute(android + "color");
                return new ColorStateList(color.StartsWith("@color/") ? Package.Color(color.Substring(7)) : Color.ParseColor(color));
            }
            return new ColorStateList(Package.Color(name.Value));
        }

        /// <summary>
        /// defType picks the nested class and defPackage is ignored, so name must be a bare entry
        /// name. Android also accepts a full package:type/entry name.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            return Package.Id(defType, name);
        }

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    public sealed class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();

        public Stream Open(string fileName)
        {
            Stream stream = Package.Open("Assets/" + fileName);
            if (stream == null)
                throw new Java.IO.FileNotFoundException(fileName);
            return stream;
        }
    }

    public class ColorStateList : Java.Lang.Object
    {
        public ColorStateList(int defaultColor)
        {
            DefaultColor = defaultColor;
        }

        public int DefaultColor { get; }
    }

    public class TypedArray : Java.Lang.Object
    {
        readonly Android.Util.IAttributeSet set;
        readonly int[] attrs;

        internal TypedArray(Android.Util.IAttributeSet set, int[] attrs)
        {
            this.set = set;
            this.attrs = attrs;
        }

        public string GetString(int index)
        {
            if (set == null || index < 0 || index >= attrs.Length)
                return null;
            string name = Package.Name(attrs[index]).Value;
            for (int i = 0; i < set.AttributeCount; i++)
            {
                string attribute = set.GetAttributeName(i);
                if (attribute == name || attribute.EndsWith(":" + name))
                {
                    string value = set.GetAttributeValue(i);
                    return value != null && value.StartsWith("@string/") ? Package.String(value.Substring(8)) : value;
                }
            }
            return null;
        }

        /// <summary>
        /// Does nothing here, so the array stays usable. On Android, Recycle returns it to a pool
        /// and it must not be used afterwards.
        /// </summary>
        public void Recycle()
        {
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }

        public string VersionName { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        internal static string AppPackageName
        {
            get { return Android.Content.Res.Package.ManifestAttribute("package"); }
        }

        internal static readonly PackageManager Instance = new PackageManager();

        /// <summary>
        /// flags is ignored and only the app's own package, read from the manifest, is known. Any
        /// other name throws NameNotFoundException, even where Android would find an installed
        /// package.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            if (packageName != AppPackageName)
                throw new NameNotFoundException(packageName);
            return new PackageInfo { PackageName = packageName, VersionName = Android.Content.Res.Package.ManifestAttribute("versionName") };
        }

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }
}
