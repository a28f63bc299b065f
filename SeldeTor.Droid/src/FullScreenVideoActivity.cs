/*
 * Plays a video page full screen in a landscape activity. The address comes from the "URL" intent
 * extra and becomes the src of an iframe that fills a black HTML page, which is loaded into a
 * WebView whose client is handed the progress bar. The close icon stops loading, destroys the
 * WebView and finishes the activity.
 */
using System;
using System.Diagnostics;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;

namespace SeldeTor.Droid
{
    [Activity(Label = "FullScreenVideoActivity", ScreenOrientation = Android.Content.PM.ScreenOrientation.Landscape)]
    public class FullScreenVideoActivity : AppCompatActivity
    {
        private string url;

        private ImageView closeIV;
        private Android.Webkit.WebView webview;
        private Android.Widget.ProgressBar pgbar;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.SetContentView(Resource.Layout.layout_fullscreen_video);

            try
            {
                url = this.Intent.GetStringExtra("URL");
            } catch (Exception e)
            {
                Console.WriteLine(e);
                this.Finish();
            }

            closeIV = FindViewById<ImageView>(Resource.Id.closeIV);
            webview = FindViewById<Android.Webkit.WebView>(Resource.Id.fullscreenVideoWebView);
            pgbar = FindViewById<ProgressBar>(Resource.Id.pgbar);

            // Runs only after the three FindViewById calls, since it uses webview and pgbar.
            LaunchWebView();

            closeIV.Click += (sender, e) =>
            {
                webview.StopLoading();
                webview.Destroy();
                this.Finish();
            };
            
        }

        private void LaunchWebView()
        {
            // The address goes through EncodeAttribute, so a quote inside it cannot end the src
            // attribute early.
            string data = "<html><head><title></title></head><body bgcolor=\"#000000\" ><iframe id=\"video\" frameborder=\"0\" width=\"100%\" height=\"100%\" src=\"" + EncodeAttribute(url) + "\" ></iframe></body></html>";
            webview.Settings.JavaScriptEnabled = true;
            webview.SetWebViewClient(new SeldeTor.Droid.WebcamClient(pgbar));
            // With a base URL the data is not read as a data: URL, so the '#' of the colour and
            // the '%' of the sizes are kept.
            webview.LoadDataWithBaseURL(null, data, "text/html", "utf-8", null);
        }

        /// <summary>
        /// Escapes &amp; first, so the entities added by the later replacements are not escaped
        /// again. For example, a&amp;b"c becomes a&amp;amp;b&amp;quot;c, and null becomes an empty
        /// src.
        /// </summary>
        private static string EncodeAttribute(string value)
        {
            if (value == null) return string.Empty;
            return value.Replace("&", "&amp;")
                        .Replace("\"", "&quot;")
                        .Replace("<", "&lt;")
                        .Replace(">", "&gt;");
        }
    }
}
