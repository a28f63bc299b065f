/*
 * Shows the event's live web TV stream in a WebView and lets the user choose among the stream
 * languages. The language-to-URL map is fetched while urls is null and a connection exists, then
 * kept. InitWebTV runs on view creation and again on every resume, and SetWebTV then picks the
 * device language when it is a key, or else the first entry. The language dialog reloads the
 * WebView with another entry through EditLanguage. With no connection, a failed request or an
 * empty map, a dedicated layout replaces the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Plugin.Connectivity;

namespace SeldeTor.Droid
{
    public class WebTVFragment : Android.Support.V4.App.Fragment
    {
        private TextView languageHintTV;
        private TextView selectedLanguageTV;
        private Button editLanguageBtn;
        private Android.Webkit.WebView webtvWV;
        private ProgressBar pgbar;
        private ImageView logoIV;

        private LinearLayout noStreamsOnlineLL;
        private LinearLayout noInternetLL;

        private RelativeLayout webTVRL;
        private RelativeLayout languageRL;

        private MainEvtActivity activity;

        private string deviceLg;
        private string selectedLg;
        /// <summary>
        /// Maps a language code to a stream URL. It is null until the first successful request and
        /// is reused after that.
        /// </summary>
        private Dictionary<string, string> urls;

        public WebTVFragment()
        {
        }

        public WebTVFragment(MainEvtActivity pAct)
        {
            this.activity = pAct;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_webtv, null, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            // A fragment the system recreates has only its host, which is always the event screen.
            activity = activity ?? (MainEvtActivity)Activity;

            languageHintTV = view.FindViewById<TextView>(Resource.Id.languageHintTV);
            selectedLanguageTV = view.FindViewById<TextView>(Resource.Id.selectedLanguageTV);
            editLanguageBtn = view.FindViewById<Button>(Resource.Id.editLanguageBtn);
            webtvWV = view.FindViewById<Android.Webkit.WebView>(Resource.Id.webtvWV);
            pgbar = view.FindViewById<ProgressBar>(Resource.Id.pgbar);
            logoIV = view.FindViewById<ImageView>(Resource.Id.logoIV);
            noInternetLL = view.FindViewById<LinearLayout>(Resource.Id.noInternetLL);
            noStreamsOnlineLL = view.FindViewById<LinearLayout>(Resource.Id.noStreamsOnlineLL);
            webTVRL = view.FindViewById<RelativeLayout>(Resource.Id.webTVRL);
            languageRL = view.FindViewById<RelativeLayout>(Resource.Id.languageRL);

            // Java's language code of the device locale, for example "fr", compared as it is with
            // the keys of urls.
            deviceLg = Java.Util.Locale.Default.Language;

            InitWebTV();
            SetLogo();

            // Removing the handler before adding it keeps one handler if the view is created
            // again.
            editLanguageBtn.Click -= EditLanguageBtn_Click;
            editLanguageBtn.Click += EditLanguageBtn_Click;
           
        }

        public override void OnResume()
        {
            base.OnResume();
            
            // Reruns on every resume; once urls is set the request is skipped and only the stream
            // is reloaded.
            InitWebTV();
        }

        private async void InitWebTV()
        {
            if (CrossConnectivity.Current.IsConnected)
            {
                // Get urls
                if (urls == null)
                {
                    EvtManager manager = new EvtManager();
                    try
                    {
                        urls = await manager.GetWebTVURL(activity.Evt);
                    }
                    catch (Exception e)
                    {
                        // A failed request shows the no-connection layout; the next resume tries again.
                        Console.WriteLine(e);
                        noInternetLL.Visibility = ViewStates.Visible;
                        webTVRL.Visibility = ViewStates.Gone;
                        return;
                    }
                }

                // Set UI
                SetWebTV();
            } else
            {
                noInternetLL.Visibility = ViewStates.Visible;
                noStreamsOnlineLL.Visibility = ViewStates.Gone;
                languageRL.Visibility = ViewStates.Gone;
                webTVRL.Visibility = ViewStates.Gone;
            }
            
        }

        private void EditLanguageBtn_Click(object sender, EventArgs e)
        {
            // Nothing to pick from until the streams have loaded and one was chosen.
            if (urls == null || selectedLg == null)
                return;
            int selectedIndex = 0;
            List<string> languages = urls.Keys.ToList();
            // Starts at the current language's position, or at 0 when it is not a key. OK then
            // uses the last tapped index, or this one if nothing was tapped.
            selectedIndex = Math.Max(0, languages.IndexOf(selectedLg.ToLower()));

            new AlertDialog.Builder(activity)
                    .SetSingleChoiceItems(languages.Select(l => l.ToUpper()).ToArray(), languages.IndexOf(selectedLg.ToLower()), (s, arg) => {
                        selectedIndex = arg.Which;
                    })
                    .SetPositiveButton(Resource.String.confirm_ok, (senderAlert, args) => {
                        selectedLg = languages[selectedIndex];
                        EditLanguage(selectedLg);
                    })
                    .SetNegativeButton(Resource.String.cancel, (senderAlert, args) => { })
                    .Create()
                    .Show();
        }

        private void LaunchWebView(string url)
        {
            // The URL is escaped with EncodeAttribute, and allow="fullscreen" lets the framed
            // player go full screen.
            string data = "<html><head><title></title></head><body><iframe id=\"video\" frameborder=\"0\" width=\"100%\" height=\"100%\" src=\"" + EncodeAttribute(url) + "\"  allow=\"fullscreen\"></iframe></body></html>";
            webtvWV.Settings.JavaScriptEnabled = true;
            webtvWV.SetWebViewClient(new SeldeTor.Droid.WebcamClient(pgbar));
            webtvWV.SetWebChromeClient(new WebcamWebChromeClient(url, this.Context));
            webtvWV.LoadData(data, "text/html", null);

            // The language label appears only once a stream has been launched.
            selectedLanguageTV.Text = selectedLg.ToUpper();
            selectedLanguageTV.Visibility = ViewStates.Visible;
        }

        private static string EncodeAttribute(string value)
        {
            // Escapes & first, then quotes and angle brackets; null yields an empty src.
            if (value == null) return string.Empty;
            return value.Replace("&", "&amp;")
                        .Replace("\"", "&quot;")
                        .Replace("<", "&lt;")
                        .Replace(">", "&gt;");
        }

        private void EditLanguage(string lg)
        {
            selectedLg = lg;
            // lg comes from the keys of urls, so the lookup finds it.
            LaunchWebView(urls[lg]);
        }

        private void SetWebTV()
        {
            if (urls.Count > 0)
            {
                string url = null;

                // Example: with the device set to "de" and keys en and fr, the device language is
                // not a key, so the first entry the dictionary enumerates is used.
                if (urls.ContainsKey(deviceLg))
                {
                    selectedLg = deviceLg;
                    url = urls[deviceLg];
                } else
                {
                    var firstItem = urls.First();
                    selectedLg = firstItem.Key;
                    url = firstItem.Value;
                }

                // A null URL for the chosen language leaves the player as it was.
                if (url == null) return;

                LaunchWebView(url);
            } else
            {
                // An empty map means no stream is live, so only the no-streams layout is shown.
                noInternetLL.Visibility = ViewStates.Gone;
                noStreamsOnlineLL.Visibility = ViewStates.Visible;
                languageRL.Visibility = ViewStates.Gone;
                webTVRL.Visibility = ViewStates.Gone;
            }
            
        }

        private void SetLogo() {
            new LoadImageAsyncTask("https://" + activity.Evt.Url + "/images/logo", this.activity, this.View).Execute();
        }
    }
}
