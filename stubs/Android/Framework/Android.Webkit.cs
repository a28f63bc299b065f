// Stand-in for Android.Webkit (Xamarin.Android binding): a WebView that keeps what it is asked to load and reports the page lifecycle; nothing is rendered.
using System;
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
        }

        public WebView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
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

        public void AddJavascriptInterface(Java.Lang.Object @object, string name)
        {
            JavascriptInterface = @object;
            JavascriptInterfaceName = name;
        }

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

        void Load(string url)
        {
            Android.OS.MainThread.Later(() =>
            {
                if (IsDestroyed || Url != url)
                    return;
                client.OnPageStarted(this, url, null);
                chromeClient.OnProgressChanged(this, 100);
                client.OnPageFinished(this, url);
            });
        }

        public void StopLoading()
        {
        }

        public void Destroy()
        {
            IsDestroyed = true;
        }
    }
}
