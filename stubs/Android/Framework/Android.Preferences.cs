// Stand-in for Android.Preferences (Xamarin.Android binding): default shared preferences, kept in a file in the app's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;

namespace Android.Preferences
{
    /// <summary>
    /// Only string, int and boolean entries are read; others in the file are skipped, though
    /// Android also stores long, float and string set values.
    /// </summary>
    public static class PreferenceManager
    {
        static readonly Dictionary<string, SharedPreferences> opened = new Dictionary<string, SharedPreferences>();

        // Drops the preferences read so far, so the next read comes from the file, as after the app restarts.
        internal static void Forget()
        {
            lock (opened)
                opened.Clear();
        }

        public static ISharedPreferences GetDefaultSharedPreferences(Context context)
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify), context.PackageName + "_preferences.xml");
            lock (opened)
            {
                SharedPreferences prefs;
                if (!opened.TryGetValue(file, out prefs))
                    opened[file] = prefs = new SharedPreferences(file);
                return prefs;
            }
        }
    }

    internal class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        readonly string file;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal SharedPreferences(string file)
        {
            this.file = file;
            if (!File.Exists(file))
                return;
            foreach (XElement e in XElement.Load(file).Elements())
            {
                string name = (string)e.Attribute("name");
                switch (e.Name.LocalName)
                {
                    case "string": values[name] = e.Value; break;
                    case "int": values[name] = (int)e.Attribute("value"); break;
                    case "boolean": values[name] = (bool)e.Attribute("value"); break;
                }
            }
        }

        T Get<T>(string key, T defValue)
        {
            lock (values)
            {
                object value;
                if (!values.TryGetValue(key, out value))
                    return defValue;
                if (value is T)
                    return (T)value;
                throw new InvalidCastException(value.GetType().Name + " cannot be cast to " + typeof(T).Name);
            }
        }

        public bool GetBoolean(string key, bool defValue)
        {
            return Get(key, defValue);
        }

        public int GetInt(string key, int defValue)
        {
            return Get(key, defValue);
        }

        public string GetString(string key, string defValue)
        {
            return Get(key, defValue);
        }

        public ISharedPreferencesEditor Edit()
        {
            return new Editor(this);
        }

        void Save(Dictionary<string, object> changes)
        {
            lock (values)
            {
                foreach (var change in changes)
                {
                    if (change.Value == null)
                        values.Remove(change.Key);
                    else
                        values[change.Key] = change.Value;
                }
                // The file is rewritten at once on both Commit and Apply, while Android's Apply
                // writes to disk in the background.
                XElement root = new XElement("map", values.Select(p =>
                    p.Value is string ? new XElement("string", new XAttribute("name", p.Key), p.Value)
                    : new XElement(p.Value is bool ? "boolean" : "int", new XAttribute("name", p.Key), new XAttribute("value", p.Value is bool ? ((bool)p.Value ? "true" : "false") : p.Value.ToString()))));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                root.Save(file);
            }
        }

        class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();

            public Editor(SharedPreferences prefs)
            {
                this.prefs = prefs;
            }

            public ISharedPreferencesEditor PutBoolean(string key, bool value)
            {
                changes[key] = value;
                return this;
            }

            public ISharedPreferencesEditor PutInt(string key, int value)
            {
                changes[key] = value;
                return this;
            }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                changes[key] = value;
                return this;
            }

            /// <summary>
            /// Always true; a failed write throws here instead of giving false as on Android. The
            /// edits also stay in the editor after saving, so a later Commit writes them again,
            /// where Android clears them.
            /// </summary>
            public bool Commit()
            {
                prefs.Save(changes);
                return true;
            }

            public void Apply()
            {
                prefs.Save(changes);
            }
        }
    }
}
