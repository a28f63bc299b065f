/*
 * Shows a runner's event videos. Once the view is created, it reads the event from shared
 * preferences and the runner from the local database, sets up a connectivity error view and a
 * no-videos view, then loads the video list and the banner image. When online, LoadData fetches
 * the videos, and InitVideos builds one web-view card per video and may first play an ad
 * billboard. When offline, the error view gets a retry button that calls LoadData again.
 * billboardSeen keeps the ad from replaying once it has played to the end.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.Util;
using Newtonsoft.Json;
using Plugin.Connectivity;


namespace SeldeTor.Droid
{
    public class VideosRunnerFragment : Android.Support.V4.App.Fragment, MediaPlayer.IOnCompletionListener
    {
        RunnerInfos activity;
        View view;

        Evt evt;
        Runner runner;
        List<Dictionary<string, string>> videos;

        VideoView billboardVideoView;
        LinearLayout billboardLL;

        LinearLayout videosLL;

        ScrollView videosSV;

        LinearLayout bandeauLL;

        ErrorView errorView, noVideosErrorView;

        Android.Support.V4.Widget.ContentLoadingProgressBar progressBar;

        /// <summary>
        /// Set when the billboard video completes, so a later InitVideos, such as one after a
        /// retry, skips the ad.
        /// </summary>
        bool billboardSeen = false;

        public static VideosRunnerFragment NewInstance()
        {
            return new VideosRunnerFragment { };
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            view = inflater.Inflate(Resource.Layout.runner_infos_videoview_layout, container, false);

            return view;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            activity = Activity as RunnerInfos;

            ISharedPreferences preferences = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Context);
            // Both preference values default to empty strings when unset.
            evt = DroidServiceProvider.Instance.Database.GetEvt(preferences.GetString("evt", ""), preferences.GetString("evtDate", ""));

            // The runner is looked up by the hosting activity's runner number and event id, so the
            // fragment must be hosted by a RunnerInfos activity.
            runner = DroidServiceProvider.Instance.Database.GetRunner(activity.Doss, activity.Evt.EvtId);

            billboardVideoView = view.FindViewById<VideoView>(Resource.Id.billboardVideoView);
            billboardLL = view.FindViewById<LinearLayout>(Resource.Id.billboardLL);

            videosLL = view.FindViewById<LinearLayout>(Resource.Id.videosLL);
            videosSV = view.FindViewById<ScrollView>(Resource.Id.videosSV);

            bandeauLL = (LinearLayout)view.FindViewById(Resource.Id.bandeauLL);

            progressBar = (Android.Support.V4.Widget.ContentLoadingProgressBar)view.FindViewById(Resource.Id.progressBar);

            errorView = (ErrorView)view.FindViewById(Resource.Id.errorView);
            // Update must follow the property changes, because ErrorView reads them only there.
            errorView.Error = ErrorView.ErrorType.Connectivity;
            errorView.Title = GetString(Resource.String.no_internet_connection);
            errorView.Subtitle = GetString(Resource.String.no_internet_connection_subtitle);
            errorView.Update();

            noVideosErrorView = (ErrorView)view.FindViewById(Resource.Id.noVideosErrorView);
            noVideosErrorView.Error = ErrorView.ErrorType.Custom;
            noVideosErrorView.Title = GetString(Resource.String.nr_no_videos);
            noVideosErrorView.Update();

            LoadData();

            LoadBandeau();
        }

        /// <summary>
        /// Runs as fire-and-forget; the progress bar stays visible until InitVideos or one of the
        /// failure branches hides it.
        /// </summary>
        async void LoadData()
        {
            progressBar.Visibility = ViewStates.Visible;

            // The connection is checked only here; a failing video request shows the error view.
            if (CrossConnectivity.Current.IsConnected)
            {
                try
                {
                    videos = await new RunnersManager().GetRunnerVideos(evt, runner.Doss.ToString(), runner.raceId);
                    InitVideos();
                }
                catch (Exception e)
                {
                    // This branch hides the progress bar but leaves the video list, the billboard
                    // and any button handler as they were.
                    Console.WriteLine(e);
                    errorView.Visibility = ViewStates.Visible;
                    progressBar.Visibility = ViewStates.Gone;
                }
            }
            else
            {
                videosSV.Visibility = ViewStates.Gone;
                billboardLL.Visibility = ViewStates.Gone;
                errorView.Visibility = ViewStates.Visible;
                noVideosErrorView.Visibility = ViewStates.Gone;

                // ErrorView keeps only one handler, so repeated offline retries do not stack
                // handlers; Update then shows the button and wires it.
                errorView.ButtonClick += delegate (object sender, EventArgs e)
                {
                    LoadData();
                };
                errorView.Update();
                progressBar.Visibility = ViewStates.Gone;
            }
        }

        void ShowBillboard(string adUrl)
        {
            billboardLL.Visibility = ViewStates.Visible;

            var url = "https://" + evt.Url + "/" + adUrl;

            billboardVideoView.SetVideoPath(url);
            billboardVideoView.Start();
            // The listener makes OnCompletion run when the ad ends, which hides the billboard and
            // marks it as seen.
            billboardVideoView.SetOnCompletionListener(this);
        }


        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

        }

        void LoadBandeau()
        {
            // The task receives the banner URL under the activity event's host, the activity and
            // this fragment's root view.
            LoadImageAsyncTask task = new LoadImageAsyncTask("https://" + activity.Evt.Url + "/images/bandeau_videos", activity, View, null);
            task.Execute();
        }

        void InitVideos()
        {
            // More than one entry is needed: an empty list, or a single entry even if it is a real
            // video, shows the no-videos view instead.
            if (videos.Count > 1)
            {
                // Earlier cards are removed first, so a retry does not duplicate them.
                videosLL.RemoveAllViews();
                foreach (var item in videos)
                {
                    // Entries with an ad key never become cards, and one that also has a billboard
                    // key plays it unless it has already been seen. Every other entry must have
                    // vid, img and ptname keys, or the indexer throws KeyNotFoundException.
                    if (item.ContainsKey("ad"))
                    {
                        if (item.ContainsKey("billboard") && !billboardSeen)
                        {
                            ShowBillboard(item["billboard"]);
                        }
                    }
                    else
                    {
                        var url = item["vid"];
                        var posterUrl = item["img"];
                        var ptname = item["ptname"];
                        var videoLayout = LayoutInflater.Inflate(Resource.Layout.runner_infos_videos_point_layout, null, false);
                        var titleTextView = videoLayout.FindViewById<Header>(Resource.Id.video_title_header);

                        var webView = videoLayout.FindViewById<WebView>(Resource.Id.webView);
                        webView.SetWebChromeClient(new WebcamWebChromeClient(url, Context));

                        webView.Settings.JavaScriptEnabled = true;
                        webView.Settings.JavaScriptCanOpenWindowsAutomatically = true;
                        webView.Settings.SetPluginState(WebSettings.PluginState.On);
                        // Playback waits for a tap on the video's controls.
                        webView.Settings.MediaPlaybackRequiresUserGesture = true;

                        webView.HorizontalScrollBarEnabled = false;
                        // The poster and source URLs are HTML-encoded, so quotes or ampersands in
                        // them keep the attributes intact.
                        var html = "<html><body scroll=\"no\" style=\"overflow: hidden\">" +
                              "<video width=\"100%\" height=\"auto\"  poster=\"" + WebUtility.HtmlEncode(posterUrl) + "\" controls >" +
                              "<source src=\"" + WebUtility.HtmlEncode(url) + "\" type=\"video/mp4\">" +
                              "</video></body></html>";

                        titleTextView.Text = ptname;
                        webView.LoadData(html, "text/html", null);
                        videosLL.AddView(videoLayout);
                    }
                }
                videosSV.Visibility = ViewStates.Visible;
                errorView.Visibility = ViewStates.Gone;
                noVideosErrorView.Visibility = ViewStates.Gone;
            }
            else
            {
                
                videosSV.Visibility = ViewStates.Gone;
                billboardLL.Visibility = ViewStates.Gone;
                errorView.Visibility = ViewStates.Gone;
                noVideosErrorView.Visibility = ViewStates.Visible;
            }

            progressBar.Visibility = ViewStates.Gone;

        }

        public void OnCompletion(MediaPlayer mp)
        {
            billboardLL.Visibility = ViewStates.Gone;
            billboardVideoView.Visibility = ViewStates.Gone;
            videosSV.Visibility = ViewStates.Visible;
            billboardSeen = true;
        }
    }
}
