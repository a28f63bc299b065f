/*
 * Shows a participant's race summary on a tab of the RunnerInfos activity: status, overall and
 * category rank, penalty, running time, last and next checkpoint, distance split, speed or pace,
 * and a course profile image. OnActivityCreated reads the runner, its points and the event's races
 * from the local database, then fills the views inside one RunOnUiThread block. For runners whose
 * state is "c" or "r", a RaceTimer drives Timer_Elapsed to advance the displayed running time
 * until OnStop halts it. The nested listener loads the profile image from one URL and falls back
 * to a second. On success it may draw a predicted-position marker, and the routes button later
 * passes that index on.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Android.App;
using Android.OS;
using Android.Preferences;
using Android.Support.V4.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using Com.Nostra13.Universalimageloader.Core;
using Com.Nostra13.Universalimageloader.Core.Assist;
using Com.Nostra13.Universalimageloader.Core.Listener;
using Android.Content;
using Android.Graphics;
using System.Net.Http;
using System.Timers;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using Fragment = Android.Support.V4.App.Fragment;

namespace SeldeTor.Droid
{
    public class GlobalRunnerFragment : Fragment
    {
        /// <summary>
        /// Host activity: supplies Doss and Evt as database keys, and is finished when the routes
        /// button opens the route screen.
        /// </summary>
        private RunnerInfos activity;
        private Runner runner;
        /// <summary>
        /// Points flagged isPrev are treated as upcoming, since the next point is taken from them.
        /// The others count as reached: the last point, finished time and covered distance come
        /// from them.
        /// </summary>
        private Point[] points;
        /// <summary>
        /// Kept so that InitDistanceView and Timer_Elapsed can look up child views after
        /// OnCreateView returns.
        /// </summary>
        private View view;

        private ImageLoader imageLoader;

        DisplayImageOptions optionsUIL;

        readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        /// <summary>
        /// True when the runner's race asks for pace (min/km) instead of speed (km/h).
        /// </summary>
        private bool mPace;
        /// <summary>
        /// Stays -1 until SetRunnerPredict stores the prediction result; the routes button sends
        /// whatever value it holds at click time.
        /// </summary>
        public int predictedPositionIndex { get; set; } = -1;
        /// <summary>
        /// Only created for runners in state "c" or "r", so it may stay null.
        /// </summary>
        private RaceTimer timer;

        public static GlobalRunnerFragment NewInstance()
        {
            return new GlobalRunnerFragment();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The inflated layout is stored because every later view lookup goes through this
            // field.
            this.view = inflater.Inflate(Resource.Layout.runner_global, container, false);
            return this.view;
        }

        public override void OnStop()
        {
            base.OnStop();
            // Halts the running-time ticks while the fragment is not visible; the null check
            // covers runners that never got a timer.
            timer?.Stop();
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // The host must be a RunnerInfos; otherwise activity is null and the database lookups
            // below throw.
            this.activity = this.Activity as RunnerInfos;

            var preferences = PreferenceManager.GetDefaultSharedPreferences(Activity);
            runner = DroidServiceProvider.Instance.Database.GetRunner(activity.Doss, activity.Evt.EvtId);
            points = DroidServiceProvider.Instance.Database.GetPoints(activity.Evt.EvtId, activity.Doss);
            var races = DroidServiceProvider.Instance.Database.GetRaces(activity.Evt.EvtId);

            // show speed or pace
            mPace = false;
            // If several races share the runner's race id, the last match decides; with no match
            // mPace stays false.
            var raceId = runner.raceId;
            foreach (var race in races)
            {
                if (race.Id == raceId)
                {
                    mPace = race.displayPace;
                }
            }

            // image loader
            imageLoader = ImageLoader.Instance;

            // uil option
            optionsUIL = new DisplayImageOptions.Builder().CacheOnDisk(true).Build();

            var lastPointLinearLayout = view.FindViewById<LinearLayout>(Resource.Id.lastPointLinearLayout);
            var nextPointLinearLayout = view.FindViewById<LinearLayout>(Resource.Id.nextPointLinearLayout);
            TextView raceTextView = view.FindViewById<TextView>(Resource.Id.raceTextView);
            var runnerStatusTextView = view.FindViewById<TextView>(Resource.Id.runnerStatusTextView);
            var lastTimeTextView = view.FindViewById<TextView>(Resource.Id.lastTimeTextView);
            var lastPointTextView = view.FindViewById<TextView>(Resource.Id.lastPointTextView);
            var nextTimeTextView = view.FindViewById<TextView>(Resource.Id.nextTimeTextView);
            var nextPointTextView = view.FindViewById<TextView>(Resource.Id.nextPointTextView);
            var rankingInfoWithTitleView = view.FindViewById<InfoWithTitleView>(Resource.Id.rankingInfoWithTitleView);
            var catRankingInfoWithTitleView = view.FindViewById<InfoWithTitleView>(Resource.Id.catRankingInfoWithTitleView);
            var runningTimeInfoWithTitleView = view.FindViewById<InfoWithTitleView>(Resource.Id.runningTimeInfoWithTitleView);
            var speedInfoWithTitleView = view.FindViewById<InfoWithTitleView>(Resource.Id.speedInfoWithTitleView);
            var penaInfoWithTitleView = view.FindViewById<InfoWithTitleView>(Resource.Id.penaInfoWithTitleView);
            var routesButton = view.FindViewById<Button>(Resource.Id.routesButton);

            raceTextView.Text = runner.Race;

            // Last reached point that has a time; null when the runner has passed no timed point,
            // which hides the routes button and skips the timing block.
            Point lastPointC = points.LastOrDefault(el => !el.isPrev && el.Tps != null);

            // The point at km 0; its pass time gives the clock time of the start.
            Point firstPointC = points.FirstOrDefault(el =>
            {
                return el.km == 0;
            });

            // All view changes below run in this one UI-thread block, in order.
            activity.RunOnUiThread(() =>
            {
                //set live data !!! >>

                if (lastPointC != null)
                {
                    // predictedPositionIndex is read when the click happens, so a prediction that
                    // arrives after setup is still passed to MainEvtActivity.
                    routesButton.Click += (sender, e) =>
                    {
                        var intent = new Intent(this.Activity, typeof(MainEvtActivity));
                        intent.PutExtra("SHOW_FRAGMENT", "ROUTES");
                        intent.PutExtra("pt", lastPointC.IdPt);
                        intent.PutExtra("race", runner.RaceId);
                        intent.PutExtra("predictedPositionIndex", predictedPositionIndex);
                        StartActivity(intent);
                        activity.Finish();
                    };
                }
                else
                {
                    routesButton.Visibility = ViewStates.Gone;
                }

                // States "f", "f2" and "fe" hide the next point. "nl" and "np" hide rank, running
                // time, last point, speed and next point. Any unlisted code shows the
                // unknown-state text.
                switch (runner.State)
                {
                    case "f": // Autre
                        runnerStatusTextView.Text = Context.GetString(Resource.String.idprefs_state_free);
                        runningTimeInfoWithTitleView.Title = GetString(Resource.String.title_global_runner_start_line);
                        nextPointLinearLayout.Visibility = ViewStates.Gone;
                        break;
                    case "f2": // Autre 2
                        runnerStatusTextView.Text = Context.GetString(Resource.String.runner_state_free2);
                        runningTimeInfoWithTitleView.Title = GetString(Resource.String.title_global_runner_start_line);
                        nextPointLinearLayout.Visibility = ViewStates.Gone;
                        break;
                    case "a": // Actif
                        runnerStatusTextView.Text = Context.GetString(Resource.String.runner_state_active);
                        break;
                    case "s": // Sorti
                        runnerStatusTextView.Text = Context.GetString(Resource.String.state_out);
                        break;
                    case "hd": // Hors delai
                        runnerStatusTextView.Text = Context.GetString(Resource.String.idprefs_state_out_of_time);
                        break;
                    case "d": // Dossard en attente de depart
                        runnerStatusTextView.Text = Context.GetString(Resource.String.idprefs_state_bib_wait);
                        break;
                    case "u": // Mort
                        runnerStatusTextView.Text = Context.GetString(Resource.String.state_dead);
                        break;
                    case "nl": // Non localisé
                        runnerStatusTextView.Text = Context.GetString(Resource.String.idprefs_state_non_localised);
                        rankingInfoWithTitleView.Visibility = ViewStates.Gone;
                        catRankingInfoWithTitleView.Visibility = ViewStates.Gone;
                        runningTimeInfoWithTitleView.Visibility = ViewStates.Gone;
                        lastPointLinearLayout.Visibility = ViewStates.Gone;
                        speedInfoWithTitleView.Visibility = ViewStates.Gone;
                        nextPointLinearLayout.Visibility = ViewStates.Gone;
                        break;
                    case "np": // Non parti
                        runnerStatusTextView.Text = Context.GetString(Resource.String.idprefs_state_non_departed);
                        rankingInfoWithTitleView.Visibility = ViewStates.Gone;
                        catRankingInfoWithTitleView.Visibility = ViewStates.Gone;
                        runningTimeInfoWithTitleView.Visibility = ViewStates.Gone;
                        lastPointLinearLayout.Visibility = ViewStates.Gone;
                        speedInfoWithTitleView.Visibility = ViewStates.Gone;
                        nextPointLinearLayout.Visibility = ViewStates.Gone;
                        break;
                    case "fe": // Feminine
                        runnerStatusTextView.Text = Context.GetString(Resource.String.idprefs_state_female);
                        nextPointLinearLayout.Visibility = ViewStates.Gone;
                        break;
                    case "r":
                        runnerStatusTextView.Text = Context.GetString(Resource.String.runner_state_on_race);
                        break;
                    case "c":
                        runnerStatusTextView.Text = Context.GetString(Resource.String.runner_state_on_race);
                        break;
                    default:
                        runnerStatusTextView.Text = Context.GetString(Resource.String.state_unknown);
                        break;
                }

                // ranking master
                if (runner.Clt == 0)
                {
                    // An overall rank of 0 falls back to the last point's Clt text. A missing
                    // value or "-" hides the rank; otherwise, for example, "37" shows as "37°".
                    if (lastPointC != null && lastPointC.Clt != null)
                    {
                        if (lastPointC.Clt == "-")
                        {
                            rankingInfoWithTitleView.Visibility = ViewStates.Gone;
                        }
                        else
                        {
                            rankingInfoWithTitleView.Info = lastPointC.Clt + "°";
                        }
                    }
                    else
                    {
                        rankingInfoWithTitleView.Visibility = ViewStates.Gone;
                    }
                }
                else
                {
                    rankingInfoWithTitleView.Info = runner.Clt + "°";
                }

                // ranking cat
                if (runner.CltCat == 0)
                {
                    // A category rank of 0 hides the view; 5 shows as "5°".
                    catRankingInfoWithTitleView.Visibility = ViewStates.Gone;
                }
                else
                {
                    catRankingInfoWithTitleView.Info = runner.CltCat + "°";
                    catRankingInfoWithTitleView.Visibility = ViewStates.Visible;
                }

                // Penalty is shown in whole minutes of its absolute value. For example, 180 gives
                // 3 under the penalty title, and -120 gives 2 under the advance title. Zero leaves
                // the view as laid out.
                if (runner.Pena != 0)
                {
                    penaInfoWithTitleView.Title = runner.Pena > 0 ? GetString(Resource.String.penalisation) : GetString(Resource.String.avance);
                    penaInfoWithTitleView.Info = Math.Abs(runner.Pena / 60) + GetString(Resource.String.minute);
                    penaInfoWithTitleView.Visibility = ViewStates.Visible;
                }

                // Monday first, so a Point.Day of 1 maps to index 0; Day values outside 1 to 7
                // throw.
                string[] dayNames = new string[]
                { Context.GetString(Resource.String.day_name_mon), Context.GetString(Resource.String.day_name_tue), Context.GetString(Resource.String.day_name_wed), Context.GetString(Resource.String.day_name_thu), Context.GetString(Resource.String.day_name_fri), Context.GetString(Resource.String.day_name_sat), Context.GetString(Resource.String.day_name_sun) };

                // set distanceView
                InitDistanceView(points);

                // With no points, the timing block, the next-point data and the profile image are
                // all skipped.
                if (points.Length != 0)
                {
                    if (lastPointC != null && firstPointC != null)
                    {
                        // First throws if no race matches the runner's race id; the throw is not
                        // caught here.
                        var race = races.First(r => r.Id == runner.raceId);

                        // Only states "c" and "r" get a live clock; other states show the time
                        // recorded at the last reached point.
                        if (runner.state == "c" || runner.state == "r")
                        {
                            // The race start is used only for its calendar date and offset; the
                            // clock time comes from the start point's pass time. A start after
                            // midnight relative to the race date is therefore placed on the race date.
                            DateTimeOffset raceStart = new DateTimeOffset(race.StartTime, TimeSpan.FromHours(race.TimeZone));
                            // Example: a race dated the 12th and a pass of "06:00:00" give the
                            // 12th at 06:00 in the race's offset.
                            DateTimeOffset firstPointTime = DateTimeOffset.Parse(firstPointC.pass);
                            DateTimeOffset time = new DateTimeOffset(raceStart.Year, raceStart.Month, raceStart.Day,
                                    firstPointTime.Hour, firstPointTime.Minute, firstPointTime.Second, raceStart.Offset);

                            // Elapsed time since the start. For example, 1 day 2 h 5 min 3 s
                            // displays 26 hours, then 5 minutes and 3 seconds, because whole days
                            // are folded into hours.
                            var duration = DateTime.UtcNow - time.UtcDateTime;
                            runningTimeInfoWithTitleView.Info = (duration.Days > 0 ? (duration.Days * 24 + duration.Hours).FormatTime() : duration.Hours.FormatTime()) + ":" + duration.Minutes.FormatTime() + ":" + duration.Seconds.FormatTime();
                            // The timer is seeded with the current elapsed components; each tick
                            // adds one second to them in Timer_Elapsed.
                            timer = new RaceTimer(1000)
                            {
                                Days = duration.Days,
                                Hours = duration.Hours,
                                Minutes = duration.Minutes,
                                Seconds = duration.Seconds
                            };
                            timer.Elapsed += Timer_Elapsed;
                            timer.Start();
                        }
                        else
                        {
                            // Last cannot throw here, because lastPointC being non-null proves at
                            // least one reached point exists.
                            string tpsLastPoint = points.Last(p => !p.isPrev).Tps;
                            runningTimeInfoWithTitleView.Info = tpsLastPoint;
                        }

                        // Day is 1-based, Monday first; for example, Day 3 with Pass "14:20" shows
                        // the Wednesday name followed by "14:20".
                        lastTimeTextView.Text = dayNames[lastPointC.Day - 1] + " " + lastPointC.Pass;
                        lastPointTextView.Text = lastPointC.Name;

                        // Distance at the last point divided by PassNumGlobal, rounded to two
                        // decimals; for example, 42 / 6 gives 7.
                        var speed = Math.Round(lastPointC.Km / lastPointC.PassNumGlobal, 2);
                        if (mPace)
                        {
                            // A speed of 7 gives "08'34\"/km" (see GetPaceFromSpeed).
                            var pace = GetPaceFromSpeed(speed);
                            speedInfoWithTitleView.Title = GetString(Resource.String.title_global_runner_pace);
                            speedInfoWithTitleView.Info = pace;
                        }
                        else
                        {
                            // A 0/0 division yields NaN, which shows "- " instead of a speed.
                            speedInfoWithTitleView.Info = !double.IsNaN(Math.Round(lastPointC.Km / lastPointC.PassNumGlobal, 2)) ? speed + " km/h" : "- ";
                        }
                    }

                    // Tries the first profile URL with version "new"; the listener falls back to
                    // the second URL on failure.
                    var runnerImageView = view.FindViewById<ImageView>(Resource.Id.runnerImageView);

                    //load runner img new version >>
                    imageLoader.LoadImage("https://" + activity.Evt.Url + "/images/profil_app_" + runner.RaceId + ".png", optionsUIL, new GlobalRunnerImageLoadingListener(this, view, runnerImageView, lastPointC, points, "new", imageLoader, activity.Evt, runner, Activity));
                }

                //set infos >>

                catRankingInfoWithTitleView.Title = runner.Cat;

                // The first upcoming point with a time counts as the next checkpoint; if there is
                // none, the next-point row is hidden.
                Point nextPoint = points.FirstOrDefault(el => el.isPrev && el.Tps != null);
                if (nextPoint != null && nextPoint.Tps != null)
                {
                    // Tps must contain at least one colon; "14:35:00" shows as "14:35", while a
                    // value without a colon throws.
                    string[] timeParts = nextPoint.Tps.Split(':');
                    nextPointTextView.Text = nextPoint.Name;
                    nextTimeTextView.Text = dayNames[nextPoint.Day - 1] + " " + timeParts[0] + ":" + timeParts[1];
                }
                else
                {
                    nextPointLinearLayout.Visibility = ViewStates.Gone;
                }
            });
        }

        /// <summary>
        /// Shows the distance covered and the distance remaining to the course end, or hides the
        /// row when there is nothing to show or a lookup fails.
        /// </summary>
        private void InitDistanceView(Point[] points)
        {
            var distanceParcourueTextView = view.FindViewById<TextView>(Resource.Id.distanceParcourueTextView);
            var partDistanceParcourueTextView = view.FindViewById<TextView>(Resource.Id.partDistanceParcourueTextView);
            var distanceLinearLayout = view.FindViewById<LinearLayout>(Resource.Id.distanceLinearLayout);
            try
            {
                if (points != null && points.Any())
                {
                    // Throws when every point is upcoming; the catch below then hides the row.
                    var runnerCurrentPoint = points.Last(p => !p.isPrev);
                    // The final point's Km is taken as the course length.
                    var totalDistance = points.Last()?.Km;
                    var runnerDistance = runnerCurrentPoint?.Km;
                    // Example: covered 10 and total 25 give 15 remaining. A null Km makes the
                    // result null, which fails the check below.
                    var partDistance = totalDistance - runnerDistance;


                    // Zero, negative or null remaining distance hides the row, so a finished
                    // runner shows no split.
                    if (partDistance > 0)
                    {
                        distanceParcourueTextView.Text = "" + runnerCurrentPoint.Km + " Km";
                        partDistanceParcourueTextView.Text = "" + partDistance + " Km";
                        distanceLinearLayout.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        distanceLinearLayout.Visibility = ViewStates.Gone;
                    }
                }
                else
                {
                    distanceLinearLayout.Visibility = ViewStates.Gone;
                }
            }
            catch (Exception)
            {
                // Any failure in the lookups hides the row instead of leaving stale text.
                distanceLinearLayout.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Advances the displayed running time by one second per tick. The handler may run off the
        /// UI thread, so the text update is posted through the activity.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TimeSpan newRunningTime;
            try
            {
                var days = timer.Days;
                var hours = timer.Hours;
                var minutes = timer.Minutes;
                var seconds = timer.Seconds + 1;
                // TimeSpan carries overflow: 1 h 59 min 59 s plus one second gives seconds = 60,
                // which becomes 2 h 0 min 0 s.
                newRunningTime = new TimeSpan(days, hours, minutes, seconds);
                Activity.RunOnUiThread(() =>
                {
                    view.FindViewById<InfoWithTitleView>(Resource.Id.runningTimeInfoWithTitleView).Info = (newRunningTime.Days > 0 ? (newRunningTime.Days * 24 + newRunningTime.Hours).FormatTime() : newRunningTime.Hours.FormatTime()) + ":" + newRunningTime.Minutes.FormatTime() + ":" + newRunningTime.Seconds.FormatTime();
                });
                // Stores the new total back in the timer so that the next tick starts from it.
                timer.Update(newRunningTime);
            }
            catch (Exception ex)
            {
                // Exceptions are written to the console and not rethrown, so a failing tick only
                // skips that update.
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Converts km/h to minutes and seconds per km. NaN gives "00'00\"/km", and values under 10
        /// get a leading zero.
        /// </summary>
        private string GetPaceFromSpeed(double speed)
        {
            var pace = double.IsNaN(speed) ? 0 : 60 / speed;
            var minute = 0;
            double seconde = 0;
            if (!double.IsNaN(speed))
            {
                minute = (int)Math.Truncate(pace);
                // Example: speed 7 gives a pace of 8.5714. The whole minutes are 8, and 0.57 × 60
                // = 34.2 truncates to 34 seconds.
                seconde = Math.Truncate((Math.Round(pace, 2) - minute) * 60);
            }

            var min = minute < 10 ? "0" + minute : minute.ToString();
            var sec = seconde < 10 ? "0" + seconde : seconde.ToString();

            return min + "'" + sec + "\"/km";
        }

        /// <summary>
        /// Receives image-loader callbacks for the profile image; it swaps in the bitmap, hides the
        /// progress bar and handles fallback.
        /// </summary>
        public class GlobalRunnerImageLoadingListener : Java.Lang.Object, IImageLoadingListener
        {
            private Context context;
            private GlobalRunnerFragment fragment;
            private ImageView imageView;
            private Point lastPointC;
            private Point[] points;
            private string version;
            private ImageLoader imageLoader;
            private Evt selectedEvt;

            DisplayImageOptions optionsUIL = new DisplayImageOptions.Builder()
                .CacheOnDisk(true)
                .Build();

            private Runner runner;
            private Activity activity;
            private View viewFragment;

            /// <summary>
            /// Full form used for the first URL; it carries the runner, loader and event needed for
            /// the fallback and the prediction marker.
            /// </summary>
            public GlobalRunnerImageLoadingListener(GlobalRunnerFragment pFragment, View pView, ImageView pImageView, Point pLastPointC, Point[] pPoints, string pVersion, ImageLoader pImageLoader, Evt pSelectedEvt, Runner pRunner, Activity pActivity)
            {
                this.fragment = pFragment;
                this.viewFragment = pView;
                this.imageView = pImageView;
                this.lastPointC = pLastPointC;
                this.points = pPoints;
                this.version = pVersion;
                this.imageLoader = pImageLoader;
                this.selectedEvt = pSelectedEvt;
                this.runner = pRunner;
                this.activity = pActivity;
            }

            /// <summary>
            /// Short form used for the fallback URL; runner, loader, event and activity stay null,
            /// so no prediction is drawn on that image.
            /// </summary>
            public GlobalRunnerImageLoadingListener(GlobalRunnerFragment pFragment, View pView, ImageView pImageView, Point pLastPointC, Point[] pPoints, string pVersion)
            {
                this.fragment = pFragment;
                this.viewFragment = pView;
                this.imageView = pImageView;
                this.lastPointC = pLastPointC;
                this.points = pPoints;
                this.version = pVersion;
            }

            public void OnLoadingCancelled(string p0, View p1)
            {
            }

            public void OnLoadingComplete(string imageUri, View view, Bitmap loadedImage)
            {
                imageView.SetImageBitmap(loadedImage);
                viewFragment.FindViewById(Resource.Id.runnerLoadProgressBar).Visibility = ViewStates.Gone;
                imageView.Visibility = ViewStates.Visible;
                // The prediction marker is only attempted for states "c" and "r", and only when a
                // runner was given.
                if (runner != null && (runner.state == "c" || runner.state == "r"))
                {
                    // set runner predict position
                    SetRunnerPredict(loadedImage);
                }
            }

            /// <summary>
            /// Fetches a predicted distance index, stores it on the fragment, and for positive
            /// values draws a marker on a copy of the profile image. Any error is only logged.
            /// </summary>
            private async void SetRunnerPredict(Bitmap img)
            {
                try
                {
                    var manager = new RunnersManager();
                    int predict = await manager.GetGPSPredictionDistance(selectedEvt, runner.Doss);
                    // Stored even when zero or negative, so the routes button passes the raw
                    // result.
                    fragment.predictedPositionIndex = predict;
                    if (predict > 0)
                    {
                        var client = new HttpClient
                        {
                            BaseAddress = new Uri("https://" + selectedEvt.Url)
                        };

                        var response = await client.GetAsync("/data/kmData_" + runner.RaceId + ".json");
                        var content = await response.Content.ReadAsStringAsync();
                        var kmData = JObject.Parse(content);
                        // Looks up the index key, then the next one; if both are missing, the
                        // indexers below throw and the catch logs it.
                        var predictedDistance = kmData[predict.ToString()] ?? kmData[(predict + 1).ToString()];

                        float predictedPointX = predictedDistance["x"].Value<float>();
                        float predictedPointY = predictedDistance["y"].Value<float>();

                        // x and y are percentages of the image; for example, 50 and 20 on an
                        // 800×400 image give 400, 80.
                        float xAxis = ((predictedPointX / 100) * img.Width);
                        float yAxis = (predictedPointY / 100) * img.Height;
                        // add an image
                        Paint imagePaint = new Paint();
                        // A mutable ARGB_8888 copy is needed because a Canvas can only draw on a
                        // mutable bitmap.
                        Bitmap copy = img.Copy(global::Android.Graphics.Bitmap.Config.Argb8888, true);

                        Canvas tempCanvas = new Canvas(copy);
                        Bitmap runnerMarker = BitmapFactory.DecodeResource(fragment.Activity.Resources, Resource.Drawable.run_marker);
                        // Offsets place the marker's bottom centre on the predicted point: left =
                        // x − width/2, top = y − height.
                        int markerX = runnerMarker.Width / 2;
                        int markerY = runnerMarker.Height;
                        imagePaint.FilterBitmap = true;
                        tempCanvas.DrawBitmap(runnerMarker, xAxis - markerX, yAxis - markerY, imagePaint);

                        imageView.SetImageBitmap(copy);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }

            /// <summary>
            /// After a "new" failure, the second URL is tried with an "old" listener. After an
            /// "old" failure, the no-image text is shown and the progress bar hidden.
            /// </summary>
            public void OnLoadingFailed(string p0, View p1, FailReason p2)
            {
                if (version == "new")
                {
                    try
                    {
                        imageLoader.LoadImage("https://" + selectedEvt.Url + "/images/profil_" + runner.RaceId + ".png", optionsUIL, new GlobalRunnerFragment.GlobalRunnerImageLoadingListener(fragment, viewFragment, imageView, lastPointC, points, "old"));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }
                else
                {
                    // Reached only from the fallback listener, whose viewFragment is still set by
                    // the short constructor.
                    viewFragment.FindViewById<TextView>(Resource.Id.noImageTextView).Visibility = ViewStates.Visible;
                    viewFragment.FindViewById(Resource.Id.runnerLoadProgressBar).Visibility = ViewStates.Gone;
                }
            }

            public void OnLoadingStarted(string imageUri, View view)
            {
                System.Console.WriteLine("start load profil");
            }
        }
    }
}
