/*
 * Lists an event's live video streams, one embedded player per stream, each titled with the name
 * of the event point it belongs to. Streams are fetched on every resume, and any players built are
 * stopped and destroyed on pause. A panel with a retry button covers both no connection and a
 * failed fetch, and another panel shows when there are no streams. Event points come from the
 * local database first, else from the network in the background. WebcamClient reveals each player
 * when its page finishes loading, and WebcamWebChromeClient sends fullscreen requests to a
 * separate activity with the stream URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Plugin.Connectivity;

namespace SeldeTor.Droid
{
    public class WebcamsFragment : Android.Support.V4.App.Fragment
    {

        private LinearLayout webcamsLL;
        private LinearLayout noConnectionLL;
        private LinearLayout offlineStreamsLL;
        private LinearLayout mainLL;
        private ScrollView scrollView;
        private Button tryAgainBtn;
        private MainEvtActivity activity;
        /// <summary>
        /// Keys are point ids as text, matched to EvtPoint.IdPt after int.Parse; values are video
        /// ids placed in the embed URL.
        /// </summary>
        private Dictionary<string, string> streams;
        private List<EvtPoint> points;
        private List<WebView> webviews;

        public WebcamsFragment(MainEvtActivity act)
        {
            activity = act;
        }

        public WebcamsFragment()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The host activity replaces the constructor's value, so a recreated fragment also has
            // one. The cast requires MainEvtActivity.
            activity = (MainEvtActivity)Activity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_webcams, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            webcamsLL = view.FindViewById<LinearLayout>(Resource.Id.webcamsLL);
            noConnectionLL = view.FindViewById<LinearLayout>(Resource.Id.noConnectionLL);
            scrollView = view.FindViewById<ScrollView>(Resource.Id.scrollView);
            tryAgainBtn = view.FindViewById<Button>(Resource.Id.tryAgainBtn);
            offlineStreamsLL = view.FindViewById<LinearLayout>(Resource.Id.offlineStreamsLL);
            mainLL = view.FindViewById<LinearLayout>(Resource.Id.mainLL);

            // Retry reruns the same connectivity check and fetch as OnResume.
            tryAgainBtn.Click += delegate {
                InitWebcams();
            };

            try
            {
                // Event points supply the webcam titles. When the cache has none, they are
                // fetched in the background and assigned when they arrive.
                points = DroidServiceProvider.Instance.Database.GetEvtPoints(activity.Evt.EvtId, DateTime.Parse(activity.Evt.Date).Year);
                if (points == null || points.Count == 0)
                {
                    try
                    {
                        // LoadEvtPoints catches its own errors, and it returns at its first await,
                        // before points is assigned.
                        LoadEvtPoints();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }                    
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

        }

        public override void OnResume()
        {
            base.OnResume();
            // Fetches on every resume and rebuilds the players that OnPause destroyed.
            InitWebcams();
        }

        public override void OnPause()
        {
            base.OnPause();
            // Null until SetWebcams has run once.
            if(webviews != null)
            {
                foreach (WebView webview in webviews)
                {
                    webview.StopLoading();
                    webview.Destroy();
                }
            }
        }

        private async void LoadEvtPoints()
        {
            try
            {
                // Replaces the cached points when the fetch completes.
                points = await new EvtManager().GetEvtPoints(activity.Evt);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

        }

        private async void InitWebcams()
        {
            if (CrossConnectivity.Current.IsConnected)
            {
                noConnectionLL.Visibility = ViewStates.Gone;
                scrollView.Visibility = ViewStates.Visible;
                try
                {
                    streams = await new EvtManager().GetLiveVideos(activity.Evt);
                }
                catch (Exception e)
                {
                    // The service out of reach gets the same try-again panel as off line.
                    Console.WriteLine(e);
                    noConnectionLL.Visibility = ViewStates.Visible;
                    scrollView.Visibility = ViewStates.Gone;
                    offlineStreamsLL.Visibility = ViewStates.Gone;
                    return;
                }
                // A non-empty result builds the players; an empty one shows the no-streams panel.
                if (streams.Count > 0)
                {
                    offlineStreamsLL.Visibility = ViewStates.Gone;
                    scrollView.Visibility = ViewStates.Visible;
                    noConnectionLL.Visibility = ViewStates.Gone;

                    SetWebcams();
                }

                else
                {
                    offlineStreamsLL.Visibility = ViewStates.Visible;
                    scrollView.Visibility = ViewStates.Gone;
                    noConnectionLL.Visibility = ViewStates.Gone;
                }
            }
            else
            {
                noConnectionLL.Visibility = ViewStates.Visible;
                scrollView.Visibility = ViewStates.Gone;
                offlineStreamsLL.Visibility = ViewStates.Gone;
            }


        }

        private void SetWebcams()
        {

            // Clears the earlier items and starts a new list, so OnPause destroys only the current
            // players.
            webcamsLL.RemoveAllViews();
            webviews = new List<WebView>();
            foreach (var stream in streams)
            {
                try
                {
                    View item = LayoutInflater.Inflate(Resource.Layout.item_webcam, null, false);
                    var tvTitle = item.FindViewById<TextView>(Resource.Id.tv_title);
                    // When no point has this id or the key is not a number, an exception is thrown
                    // and the catch below skips the stream, so it gets no item.
                    tvTitle.Text = points.First(p => p.IdPt == int.Parse(stream.Key)).Name;

                    var webView = item.FindViewById<WebView>(Resource.Id.web_view);
                    // Kept invisible, with the progress bar shown, until WebcamClient sees the
                    // page finish.
                    webView.Visibility = ViewStates.Invisible;

                    var progressBar = item.FindViewById<ProgressBar>(Resource.Id.progressBar);
                    progressBar.Visibility = ViewStates.Visible;

                    var url = "https://www.dailymotion.com/embed/video/" + stream.Value;
                    // The player fills the page in a full-size iframe that allows fullscreen,
                    // which triggers OnShowCustomView.
                    string html = "<html><head><title></title></head><body><iframe id=\"video\" frameborder=\"0\" width=\"100%\" height=\"100%\" src=\""+ url + "\"  allow=\"fullscreen\"></iframe></body></html>";

                    webView.Settings.JavaScriptEnabled = true;
                    webView.SetWebViewClient(new WebcamClient(progressBar));
                    // Receives the embed URL so a fullscreen request can reopen the same stream in
                    // its own activity.
                    webView.SetWebChromeClient(new WebcamWebChromeClient(url, Context));


                    webviews.Add(webView);
                    // The player is listed before loading, so OnPause can stop and destroy it even
                    // mid-load.
                    webView.LoadData(html, "text/html", null);
                    webcamsLL.AddView(item);

                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }


            }
        }     
    }

    /// <summary>
    /// Swaps a stream's progress bar for its player once the page has finished loading.
    /// </summary>
    public class WebcamClient: WebViewClient
    {

        View loadingView;
        public WebcamClient(View pLoadingView) : base()
        {
            loadingView = pLoadingView;
        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            view.Visibility = ViewStates.Visible;

            loadingView.Visibility = ViewStates.Gone;
        }
    }

    public class WebcamWebChromeClient : WebChromeClient
    {
        string url;
        Context ctx;
        public WebcamWebChromeClient(string pUrl, Context pCtx) : base()
        {
            url = pUrl;
            ctx = pCtx;
        }

        /// <summary>
        /// Instead of showing the supplied view in place, starts FullScreenVideoActivity with the
        /// stream URL in the "URL" extra.
        /// </summary>
        public override void OnShowCustomView(Android.Views.View view, ICustomViewCallback callback)
        {
            Intent i = new Intent(ctx, typeof(FullScreenVideoActivity));
            i.PutExtra("URL", url);
            ctx.StartActivity(i);

        }

        public override void OnHideCustomView()
        {
        }
    }
}
