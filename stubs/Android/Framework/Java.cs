// Stand-in for Java.IO, Java.Net, Java.Util and Java.Interop (Xamarin.Android binding).
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message)
        {
        }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Java.Net
{
    public class URL : Java.Lang.Object
    {
        readonly string spec;

        public URL(string spec)
        {
            Uri uri;
            if (!Uri.TryCreate(spec, UriKind.Absolute, out uri))
                throw new MalformedURLException(spec);
            this.spec = spec;
        }

        public URLConnection OpenConnection()
        {
            return new URLConnection(spec);
        }

        public override string ToString()
        {
            return spec;
        }
    }

    public class URLConnection : Java.Lang.Object
    {
        static readonly HttpClient client = new HttpClient();
        readonly string spec;

        internal URLConnection(string spec)
        {
            this.spec = spec;
        }

        /// <summary>
        /// Each read makes a fresh blocking GET and buffers the whole body. Any non-success status
        /// throws FileNotFoundException, whereas Android's HttpURLConnection throws it only for 404
        /// and 410.
        /// </summary>
        public Stream InputStream
        {
            get
            {
                HttpResponseMessage response;
                try
                {
                    response = client.GetAsync(spec).GetAwaiter().GetResult();
                }
                catch (HttpRequestException e)
                {
                    throw new Java.IO.IOException(e.Message);
                }
                if (!response.IsSuccessStatusCode)
                    throw new Java.IO.FileNotFoundException(spec);
                return new MemoryStream(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
            }
        }
    }

    public class MalformedURLException : Java.IO.IOException
    {
        public MalformedURLException(string message) : base(message)
        {
        }
    }
}

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        readonly CultureInfo culture;

        Locale(CultureInfo culture)
        {
            this.culture = culture;
        }

        public static Locale Default { get { return new Locale(CultureInfo.CurrentCulture); } }

        public string Language
        {
            get
            {
                string language = culture.TwoLetterISOLanguageName;
                // The invariant culture reports the code iv, which is mapped to en.
                return language == "iv" ? "en" : language;
            }
        }
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute()
        {
        }

        public ExportAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
