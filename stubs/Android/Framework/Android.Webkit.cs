// Stand-in for Android.Webkit (Xamarin.Android binding): a WebView that keeps what it is asked to load and reports the page lifecycle (fetching a page that calls back into the app, and making its calls); nothing is rendered.
using System;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace Android.Webkit
{
    public enum ClientError
    {
        Unknown = -1,
        HostLookup = -2,
        Connect = -6,
        Timeout = -8
    }

    public interface IWebResourceRequest : Android.Runtime.IJavaObject
    {
        Android.Net.Uri Url { get; }

        bool IsForMainFrame { get; }
    }

    // The request of the page itself, as a failed load reports it.
    class MainFrameRequest : Java.Lang.Object, IWebResourceRequest
    {
        internal MainFrameRequest(string url)
        {
            Url = Android.Net.Uri.Parse(url);
        }

        public Android.Net.Uri Url { get; }

        public bool IsForMainFrame => true;
    }

    public class WebResourceError : Java.Lang.Object
    {
        internal WebResourceError(ClientError errorCode, string description)
        {
            ErrorCode = errorCode;
            Description = description;
        }

        public ClientError ErrorCode { get; }

        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute
    {
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }

        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }

        public bool MediaPlaybackRequiresUserGesture { get; set; } = true;

        public PluginState Plugins { get; private set; }

        public void SetPluginState(PluginState state)
        {
            Plugins = state;
        }

        public enum PluginState
        {
            On = 0,
            OnDemand = 1,
            Off = 2
        }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
        }

        public virtual void OnPageFinished(WebView view, string url)
        {
        }

        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
        }

        public virtual bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            return false;
        }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnProgressChanged(WebView view, int newProgress)
        {
        }

        public virtual void OnShowCustomView(View view, ICustomViewCallback callback)
        {
        }

        public virtual void OnHideCustomView()
        {
        }

        public interface ICustomViewCallback : Android.Runtime.IJavaObject
        {
            void OnCustomViewHidden();
        }
    }

    public class WebView : Android.Widget.AbsoluteLayout
    {
        WebViewClient client = new WebViewClient();
        WebChromeClient chromeClient = new WebChromeClient();

        public WebView(Context context) : base(context)
        {
            Click += Tapped;
        }

        public WebView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Click += Tapped;
        }

        // A tap on a page whose frame may go full screen presses its player's full-screen button: the page asks the
        // chrome client to show it full screen.
        void Tapped(object sender, EventArgs e)
        {
            if (!IsDestroyed && Data != null && (Data.Contains("allow=\"fullscreen\"") || Data.Contains("allowfullscreen")))
                chromeClient.OnShowCustomView(new View(Context), new CustomViewCallback());
        }

        class CustomViewCallback : Java.Lang.Object, WebChromeClient.ICustomViewCallback
        {
            public void OnCustomViewHidden()
            {
            }
        }

        public WebSettings Settings { get; } = new WebSettings();

        public string Url { get; private set; }

        public string Data { get; private set; }

        public string LastScript { get; private set; }

        public bool IsDestroyed { get; private set; }

        internal Java.Lang.Object JavascriptInterface { get; private set; }

        internal string JavascriptInterfaceName { get; private set; }

        public void SetWebViewClient(WebViewClient client)
        {
            this.client = client ?? new WebViewClient();
        }

        public void SetWebChromeClient(WebChromeClient client)
        {
            chromeClient = client ?? new WebChromeClient();
        }

        /// <summary>
        /// Only one interface is kept, and a later call replaces it under the new name; Android
        /// keeps each added object under its own name.
        /// </summary>
        public void AddJavascriptInterface(Java.Lang.Object @object, string name)
        {
            JavascriptInterface = @object;
            JavascriptInterfaceName = name;
        }

        /// <summary>
        /// A javascript: URL is only stored in LastScript without its prefix and nothing runs,
        /// whereas Android runs the script in the current page.
        /// </summary>
        public void LoadUrl(string url)
        {
            if (url != null && url.StartsWith("javascript:"))
            {
                LastScript = url.Substring(11);
                return;
            }
            Url = url;
            Data = null;
            Load(url);
        }

        public void LoadData(string data, string mimeType, string encoding)
        {
            Data = data;
            Url = "data:" + mimeType + "," + data;
            Load(Url);
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            Data = data;
            Url = baseUrl ?? "about:blank";
            Load(Url);
        }

        /// <summary>
        /// Nothing is fetched or rendered unless JavaScript is on, an interface was added and the
        /// URL is https; any other page just reports started, full progress and finished, where
        /// Android loads it.
        /// </summary>
        void Load(string url)
        {
            // A page that may call back into the app (JavaScript on, an interface added) is fetched; once it has
            // loaded, its script's calls to that interface run on a worker thread, as page script calls come.
            if (Settings.JavaScriptEnabled && JavascriptInterface != null && url.StartsWith("https://"))
            {
                System.Threading.Tasks.Task.Run(async () =>
                {
                    string page = null;
                    try
                    {
                        page = await new System.Net.Http.HttpClient().GetStringAsync(url);
                    }
                    catch (Exception e) when (e is System.Net.Http.HttpRequestException || e is System.Threading.Tasks.TaskCanceledException)
                    {
                    }
                    Android.OS.MainThread.Later(() =>
                    {
                        if (IsDestroyed || Url != url)
                            return;
                        client.OnPageStarted(this, url, null);
                        // Every failed fetch, a timeout included, is reported as a host lookup
                        // error, where Android reports the error that actually occurred.
                        if (page == null)
                            client.OnReceivedError(this, new MainFrameRequest(url), new WebResourceError(ClientError.HostLookup, "net::ERR_NAME_NOT_RESOLVED"));
                        else
                            chromeClient.OnProgressChanged(this, 100);
                        client.OnPageFinished(this, url);
                        if (page != null)
                            new System.Threading.Thread(() => RunScript(page)).Start();
                    });
                });
                return;
            }
            Android.OS.MainThread.Later(() =>
            {
                if (IsDestroyed || Url != url)
                    return;
                client.OnPageStarted(this, url, null);
                chromeClient.OnProgressChanged(this, 100);
                client.OnPageFinished(this, url);
            });
        }

        // The page's calls to the app's interface with text arguments, e.g. Android.SetTabs('[...]'), in order.
        void RunScript(string page)
        {
            // No JavaScript is executed: only calls written in the page text as interface name,
            // method and string-literal arguments are found and invoked by reflection, unlike
            // Android, which runs the page's script.
            string call = System.Text.RegularExpressions.Regex.Escape(JavascriptInterfaceName) + @"\.(\w+)\(\s*((?:'(?:[^'\\]|\\.)*'\s*,?\s*)*)\)";
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(page, call))
            {
                object[] args = System.Text.RegularExpressions.Regex.Matches(m.Groups[2].Value, @"'((?:[^'\\]|\\.)*)'")
                    .Select(a => (object)System.Text.RegularExpressions.Regex.Replace(a.Groups[1].Value, @"\\(.)", "$1")).ToArray();
                System.Reflection.MethodInfo method = JavascriptInterface.GetType().GetMethod(m.Groups[1].Value);
                if (method == null || method.GetCustomAttributes(typeof(JavascriptInterfaceAttribute), true).Length == 0 || method.GetParameters().Length != args.Length)
                    continue;
                try
                {
                    method.Invoke(JavascriptInterface, args);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    // What the app's method throws ends the app, as on a phone.
                    if (Android.OS.MainThread.Crash == null)
                        Android.OS.MainThread.Crash = e.InnerException;
                    Console.Error.WriteLine("E/AndroidRuntime: " + e.InnerException);
                    return;
                }
            }
        }

        /// <summary>
        /// Does nothing here, whereas Android stops the page currently loading.
        /// </summary>
        public void StopLoading()
        {
        }

        public void Destroy()
        {
            IsDestroyed = true;
        }
    }
}
