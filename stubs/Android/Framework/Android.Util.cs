// Stand-in for Android.Util (Xamarin.Android binding): attribute sets, display metrics, logging, dimensions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Android.Util
{
    public interface IAttributeSet : Android.Runtime.IJavaObject
    {
        int AttributeCount { get; }
        string GetAttributeName(int index);
        string GetAttributeValue(int index);
        string GetAttributeValue(string namespaceUri, string name);
    }

    // The attributes of one element of a layout or menu file, as the views built from it read them.
    internal class XmlAttributeSet : Java.Lang.Object, IAttributeSet
    {
        internal const string AndroidNamespace = "http://schemas.android.com/apk/res/android";
        internal const string AppNamespace = "http://schemas.android.com/apk/res-auto";

        readonly List<XAttribute> attributes;

        internal XmlAttributeSet(XElement element)
        {
            attributes = element.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList();
        }

        public int AttributeCount { get { return attributes.Count; } }

        public string GetAttributeName(int index)
        {
            return attributes[index].Name.LocalName;
        }

        public string GetAttributeValue(int index)
        {
            return attributes[index].Value;
        }

        public string GetAttributeValue(string namespaceUri, string name)
        {
            XAttribute found = attributes.FirstOrDefault(a => a.Name == XName.Get(name, namespaceUri ?? ""));
            return found == null ? null : found.Value;
        }
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 2.625f;

        public int WidthPixels { get; set; } = 1080;

        public int HeightPixels { get; set; } = 1920;
    }

    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2
    }

    public static class TypedValue
    {
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
        {
            // Sp is scaled like Dip, ignoring the font scale Android applies; 10 sp gives 26.25
            // pixels at density 2.625.
            return unit == ComplexUnitType.Px ? value : value * metrics.Density;
        }
    }

    public static class Log
    {
        public static int Debug(string tag, string msg)
        {
            return Write("D", tag, msg);
        }

        public static int Error(string tag, string format, params object[] args)
        {
            // Arguments follow the text joined by spaces, not filled into placeholders as in
            // Xamarin: failed with 1 and 2 logs failed1 2.
            return Write("E", tag, args.Length == 0 ? format : format + string.Join(" ", args));
        }

        static int Write(string level, string tag, string msg)
        {
            string line = level + "/" + tag + ": " + msg;
            Console.Error.WriteLine(line);
            return line.Length;
        }
    }
}
