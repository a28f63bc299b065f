/*
 * Handles Firebase Cloud Messaging events for the Android app. When a new token arrives, it logs
 * in again with the saved credentials so the server gets the token. When a data message arrives,
 * it either shows a general notice or records a runner's checkpoint arrival or withdrawal. Runner
 * messages are parsed from string key/value pairs into a Notif, stored in the DroidServiceProvider
 * database, announced by a broadcast, and shown on the "running_notif" channel. Before showing any
 * notification, it writes the message's event to shared preferences, and it calls createChannels
 * so the channels exist on Android 8 and later.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Firebase.Messaging;
using Android.Util;
using Android.Preferences;
using Android.Support.V4.App;
using Android.Support.V4.Text;

namespace SeldeTor.Droid
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        const string TAG = "MyFirebaseMsgService";

        private string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        // Called by Firebase whenever the device token changes; the token is passed on, and only
        // reaches the server if a user is logged in.
        public override void OnNewToken(String token)
        {
            base.OnNewToken(token);
            Console.WriteLine("NEW_TOKEN is : ", token);
            SendRegistrationToServer(token);
        }

        // Sends the token by running a full login with the stored credentials, because
        // LoginManager.Login is what carries the token, platform name and device label to the
        // server.
        void SendRegistrationToServer(string token)
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            // A token that arrives before any login is dropped here and not stored, so it reaches
            // the server only if it is rotated again after a login.
            bool loggedAlready = prefs.GetBoolean("isLogged", false);
            if (!loggedAlready)
                return;

            createChannels();
            var folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            // The async lambda runs on a new thread only up to its first await and resumes
            // elsewhere afterwards. Login failures are written to the console and are not retried.
            new System.Threading.Thread(async () =>
            {
                try
                {
                    // A missing preference yields the literal text "null", which is then sent as
                    // the login or password.
                    var login = prefs.GetString("login", "null");
                    var pw = prefs.GetString("password", "null");
                    LoginManager manager = new LoginManager();
                    // The device label combines manufacturer and product, for example "Samsung
                    // a50", separated by one space.
                    await manager.Login(login, pw, token, "Android",
                        Android.OS.Build.Manufacturer + " " + Android.OS.Build.Product);
                    Console.WriteLine("Token updated on serv with FirebaseMessagingService : "+token);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }).Start();

            Console.WriteLine("TOKEN : "+token);
        }

        // Creating a channel with an id that already exists is allowed, and Android keeps the
        // user's settings for it. That is why this method can run before every notification. Below
        // API 26 there are no channels and the channel id on the builder is ignored.
        void createChannels()
        {
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                var manager = (NotificationManager)GetSystemService(Android.Content.Context.NotificationService);
                manager.CreateNotificationChannel(new Android.App.NotificationChannel("running_notif", GetString(Resource.String.channel_running_notification), Android.App.NotificationImportance.High));
                manager.CreateNotificationChannel(new Android.App.NotificationChannel("gene_notif", GetString(Resource.String.channel_gene_notification), Android.App.NotificationImportance.High));
            }
        }

        // Sends the message either to the general-notice path or to one of two runner paths,
        // chosen by the "withdraw" entry. All fields arrive as strings in message.Data and are
        // parsed here.
        public override void OnMessageReceived(RemoteMessage message)
        {
            Console.WriteLine("### OnMessageReceived");
            Log.Debug(TAG, "From: " + message.From);
            
            var sp = DroidServiceProvider.Instance;

            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            string selectedEvtId = prefs.GetString("evt", "null");


            // FirstOrDefault on the data map yields a default pair with a null Value when the key
            // is absent, so this Equals call needs a "type" entry in every message.
            if (message.Data.FirstOrDefault(d => d.Key == "type").Value.Equals("geneNotif"))
            {
                HandleGeneNotif(message);
                return;
            }

            int selectedUserBibNumber = prefs.GetInt("userBib" + selectedEvtId, 0);

            var bib = message.Data.FirstOrDefault(d => d.Key == "bib").Value;

            // The counter is bumped with a synchronous Commit for every runner message before any
            // field is parsed. A message that later fails to parse is therefore still counted.
            ISharedPreferencesEditor editor = prefs.Edit();
            editor.PutInt("notifsCount", prefs.GetInt("notifsCount", 0) + 1);
            editor.Commit();

            var withdraw = message.Data.FirstOrDefault(d => d.Key == "withdraw").Value;

            // Only the exact string "true" selects the withdrawal path; any other value, or no
            // entry, is treated as an arrival.
            if (withdraw == "true")
            {
                var name = message.Data.FirstOrDefault(d => d.Key == "name").Value;
                var evt = message.Data.FirstOrDefault(d => d.Key == "evt").Value;
                var race = message.Data.FirstOrDefault(d => d.Key == "race").Value;
                // int.Parse and DateTime.Parse throw on missing or malformed values, and
                // DateTime.Parse follows the device culture. Speed is the one field that falls
                // back to 0 instead of throwing.
                var pointId = int.Parse(message.Data.FirstOrDefault(d => d.Key == "pointId").Value);
                var pointName = message.Data.FirstOrDefault(d => d.Key == "pointName").Value;
                var checkedTime = message.Data.FirstOrDefault(d => d.Key == "checkedTime").Value;
                var rank = int.Parse(message.Data.FirstOrDefault(d => d.Key == "rank").Value);
                var genderRank = int.Parse(message.Data.FirstOrDefault(d => d.Key == "genderRank").Value);
                string gender = message.Data.FirstOrDefault(d => d.Key == "gender").Value;

                var catRank = message.Data.FirstOrDefault(d => d.Key == "catRank").Value;
                var cat = message.Data.FirstOrDefault(d => d.Key == "cat").Value;

                var runningTime = message.Data.FirstOrDefault(d => d.Key == "runningTime").Value;

                // The invariant culture makes "12.5" parse as 12.5 whatever the device locale. An
                // absent entry makes TryParse fail, which gives 0.
                double speed = double.TryParse(message.Data.FirstOrDefault(d => d.Key == "speed").Value, NumberStyles.Any,
                    CultureInfo.InvariantCulture, out var _speed) ? _speed : 0;

                var kmsRan = message.Data.FirstOrDefault(d => d.Key == "kmsRan").Value;
                var kmsLeft = message.Data.FirstOrDefault(d => d.Key == "kmsLeft").Value;

                var points = message.Data.FirstOrDefault(d => d.Key == "points").Value;
                string previs = message.Data.FirstOrDefault(d => d.Key == "previs").Value;

                // The first argument is 2 on this withdrawal path and 1 on the arrival path, so
                // stored records keep which kind of message created them.
                Notif notif = new Notif(2, int.Parse(bib), name, evt, race, pointId, pointName, DateTime.Parse(checkedTime),
                    rank, genderRank, gender, runningTime, speed, points, previs);

                new SeldeTorDatabase();
                sp.Database.InsertNotif(notif);
                // Receivers listening for this action are told that a new record exists. The
                // insert runs first so that they can read it.
                Intent intent = new Intent("net.seldetor.seldetor");
                intent.PutExtra("type", 0);
                SendBroadcast(intent);

                // ClearTop brings an existing MainEvtActivity to the front and drops the
                // activities above it instead of stacking a new copy.
                Intent intentToAddNew = new Intent(this, typeof(MainEvtActivity));
                intentToAddNew.PutExtra("isNotifIntent", true);
                intentToAddNew.PutExtra("notif_bib_number", bib);
                intentToAddNew.AddFlags(ActivityFlags.ClearTop);

                // Request code 2, as the notification id, with OneShot: the pending intent can
                // fire once, and a later runner push reuses the same code with its own extras.
                PendingIntent pendIntentToAddNew = PendingIntent.GetActivity(
                    this, 2, intentToAddNew, PendingIntentFlags.OneShot | PendingIntentFlags.UpdateCurrent);

                PreparePrefsToShowRightEvent(evt);

                NotificationCompat.InboxStyle style = new NotificationCompat.InboxStyle();
                style.SetBigContentTitle(name + " " + GetString(Resource.String.has_withdrawn) + " " + GetString(Resource.String.to) + " " + pointName);
                style.AddLine(HtmlCompat.FromHtml("<strong>" + GetString(Resource.String.time) + " : </strong> " + runningTime, HtmlCompat.FromHtmlModeLegacy));

                NotificationCompat.Builder builder =
                    new NotificationCompat.Builder(this, "running_notif")
                            .SetStyle(style)
                        .SetSmallIcon(Resource.Drawable.notification_icon_web)
                        .SetLights(Android.Graphics.Color.White, 3000, 3000)
                        .SetSound(Android.Net.Uri.Parse("default ringtone"))
                        .SetContentTitle(name + " " + GetString(Resource.String.has_withdrawn) + " " + GetString(Resource.String.to) + " " + pointName)
                        .SetContentText(GetString(Resource.String.time) + " " + runningTime)
                        .SetAutoCancel(true).SetChannelId("running_notif").SetContentIntent(pendIntentToAddNew);

                // The pattern is wait 0 ms, then three 200 ms pulses separated by 100 ms pauses.
                builder.SetVibrate(new long[] {0, 200, 100, 200, 100, 200});

                createChannels();
                NotificationManagerCompat managerCompat = NotificationManagerCompat.From(this);
                managerCompat.AreNotificationsEnabled();
                // Id 2 is shared with arrival notifications, so each runner push replaces the
                // previous one in the shade instead of adding another.
                managerCompat.Notify(2, builder.Build());
            }
            else
            {
                var name = message.Data.FirstOrDefault(d => d.Key == "name").Value;
                var evt = message.Data.FirstOrDefault(d => d.Key == "evt").Value;
                var race = message.Data.FirstOrDefault(d => d.Key == "race").Value;
                var pointId = int.Parse(message.Data.FirstOrDefault(d => d.Key == "pointId").Value);
                var pointName = message.Data.FirstOrDefault(d => d.Key == "pointName").Value;
                var checkedTime = message.Data.FirstOrDefault(d => d.Key == "checkedTime").Value;
                var rank = int.Parse(message.Data.FirstOrDefault(d => d.Key == "rank").Value);
                var genderRank = int.Parse(message.Data.FirstOrDefault(d => d.Key == "genderRank").Value);
                string gender = message.Data.FirstOrDefault(d => d.Key == "gender").Value;

                var catRank = message.Data.FirstOrDefault(d => d.Key == "catRank").Value;
                var cat = message.Data.FirstOrDefault(d => d.Key == "cat").Value;

                var runningTime = message.Data.FirstOrDefault(d => d.Key == "runningTime").Value;

                double speed = double.TryParse(message.Data.FirstOrDefault(d => d.Key == "speed").Value, NumberStyles.Any,
                    CultureInfo.InvariantCulture, out var _speed) ? _speed : 0;

                var kmsRan = message.Data.FirstOrDefault(d => d.Key == "kmsRan").Value;
                var kmsLeft = message.Data.FirstOrDefault(d => d.Key == "kmsLeft").Value;

                var points = message.Data.FirstOrDefault(d => d.Key == "points").Value;
                string previs = message.Data.FirstOrDefault(d => d.Key == "previs").Value;

                Notif notif = new Notif(1, int.Parse(bib), name, evt, race, pointId, pointName, DateTime.Parse(checkedTime),
                    rank, genderRank, gender, runningTime, speed, points, previs);

                new SeldeTorDatabase();

                // Reads this runner's earlier records for the event before the new one is
                // inserted, sorted by PointId so that Last() is the furthest point already
                // recorded.
                var basicNotifs = sp.Database.GetNotifs(evt);
                basicNotifs = basicNotifs.OrderBy(k => k.PointId).ToList();
                // Keeps only records whose Doss equals this message's bib. The bib string is
                // parsed again for each record.
                basicNotifs = basicNotifs.Where(n => n.Doss == int.Parse(bib)).ToList();

                // The record is stored and broadcast even when the check below then suppresses the
                // visible notification.
                sp.Database.InsertNotif(notif);
                Intent intent = new Intent("net.seldetor.seldetor");
                intent.PutExtra("type", 0);
                SendBroadcast(intent);

                // A passage at an earlier point than one already recorded gets no notification.
                // For example, with points 3 and 5 stored for bib 12 and a push for point 4,
                // Last().PointId is 5 > 4 and the method returns. That return also skips the
                // fragment refresh at the end.
                if (basicNotifs.Any() && basicNotifs.Last().PointId > pointId)
                    return;


                Intent intentToAddNew = new Intent(this, typeof(MainEvtActivity));
                intentToAddNew.PutExtra("isNotifIntent", true);
                intentToAddNew.PutExtra("notif_bib_number", bib);
                intentToAddNew.PutExtra("NOTIF_TITLE", name + " " + GetString(Resource.String.has_arrived) + " " + pointName);
                // Any gender value other than "M", including a missing one, is labelled with the
                // women string. Rank and gender rank follow as "7° (3° …)".
                intentToAddNew.PutExtra("NOTIF_BODY", 
                    GetString(Resource.String.time) + " " + runningTime + " | " 
                    + GetString(Resource.String.sentence_rank_gender) + " " + rank + "° (" + genderRank + "° " + (gender == "M"
                        ? GetString(Resource.String.men)
                        : GetString(Resource.String.women)) + ")"
                    );
                intentToAddNew.AddFlags(ActivityFlags.ClearTop);

                PendingIntent pendIntentToAddNew = PendingIntent.GetActivity(
                    this, 2, intentToAddNew, PendingIntentFlags.OneShot | PendingIntentFlags.UpdateCurrent);
                PreparePrefsToShowRightEvent(evt);

                NotificationCompat.InboxStyle style = new NotificationCompat.InboxStyle();
                style.SetBigContentTitle(name + " " + GetString(Resource.String.has_arrived) + " " + pointName);
                style.AddLine(HtmlCompat.FromHtml("<strong>" + GetString(Resource.String.time) + " : </strong> " + runningTime, HtmlCompat.FromHtmlModeLegacy));
                style.AddLine(HtmlCompat.FromHtml("<strong>" + GetString(Resource.String.sentence_rank_gender) + " : </strong> " + rank + "°", HtmlCompat.FromHtmlModeLegacy));

                NotificationCompat.Builder builder =
                    new NotificationCompat.Builder(this, "running_notif")
                        .SetStyle(style)
                        .SetSmallIcon(Resource.Drawable.notification_icon_web)
                        .SetLights(Android.Graphics.Color.White, 3000, 3000)
                        .SetSound(Android.Net.Uri.Parse("default ringtone"))
                        .SetContentTitle(name + " " + GetString(Resource.String.has_arrived) + " " + pointName)
                        .SetContentText(GetString(Resource.String.time) + " " + runningTime + " | " + GetString(Resource.String.sentence_rank_gender) + " " + rank + "° (" + genderRank + "° " + (gender == "M" ? GetString(Resource.String.men) : GetString(Resource.String.women)) + ")")
                        .SetAutoCancel(true).SetVibrate(new long[] {0, 200, 100, 200, 100, 200}).SetChannelId("running_notif").SetContentIntent(pendIntentToAddNew);

                NotificationManagerCompat managerCompat = NotificationManagerCompat.From(this);
                createChannels();
                // Same fixed id 2 as the withdrawal path.
                managerCompat.Notify(2, builder.Build());
            }
            
            // Reached after either runner path unless the early return above was taken. When the
            // current activity is Main showing NotifsFragment, calling OnResume makes the list
            // reload with the record just inserted.
            if (Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity is Main &&
                ((Main) Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity).SelectedFragment is NotifsFragment)
            {
                ((NotifsFragment) ((Main) Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity)
                    .SelectedFragment).OnResume();
            }
        }

        // General notices carry their own title, body and event id and do not touch the
        // notification store or the notifsCount counter.
        private void HandleGeneNotif(RemoteMessage message)
        {
            Console.WriteLine("### OnMessageReceived 2");

            var evt = message.Data.FirstOrDefault(d => d.Key == "evt").Value;

            PreparePrefsToShowRightEvent(evt);
            
            var title = message.Data.FirstOrDefault(d => d.Key == "title").Value;
            var body = message.Data.FirstOrDefault(d => d.Key == "body").Value;
            Intent intent = new Intent(this, typeof(MainEvtActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra("GENE_NOTIF_INTENT", true);
            intent.PutExtra("NOTIF_TITLE", title);
            intent.PutExtra("NOTIF_BODY", body);
            // Every general notice shares request code 0, and UpdateCurrent rewrites the extras of
            // that single pending intent. Tapping any of them opens the activity with the latest
            // title and body.
            PendingIntent pendIntentToAddNew = PendingIntent.GetActivity(
                this, 0, intent, PendingIntentFlags.UpdateCurrent);

            NotificationCompat.Builder builder =
                new NotificationCompat.Builder(this, "gene_notif")
                    .SetSmallIcon(Resource.Drawable.notification_icon_web)
                    .SetLights(Android.Graphics.Color.White, 3000, 3000)
                    .SetSound(Android.Net.Uri.Parse("default ringtone"))
                    .SetAutoCancel(true).SetChannelId("gene_notif").SetContentIntent(pendIntentToAddNew)
                    .SetContentTitle(title)
                    .SetContentText(body);

            builder.SetVibrate(new long[] {0, 200, 100, 200, 100, 200});

            NotificationManagerCompat managerCompat = NotificationManagerCompat.From(this);
            createChannels();
            // The id is the message's send time cast to int, unlike the fixed id 2 of runner
            // notifications, so general notices do not replace the runner notification or each
            // other while their ids differ.
            managerCompat.Notify((int) message.SentTime, builder.Build());
        }

        // Points the saved selection at the message's event, using the same "evt" key that
        // OnMessageReceived reads.
        private void PreparePrefsToShowRightEvent(string evtId)
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            // The record returned here is dereferenced directly, so the event must already exist
            // in the local database.
            Evt evtToShowOnCreate = DroidServiceProvider.Instance.Database.GetLastDateEvt(evtId);
            ISharedPreferencesEditor editor = prefs.Edit();
            editor.PutBoolean("rememberEvt", true);
            editor.PutString("evt", evtToShowOnCreate.EvtId);
            editor.PutString("evtDate", evtToShowOnCreate.Date);
            // Apply writes asynchronously, unlike the Commit used for notifsCount, so the
            // notification is shown without waiting for the disk write.
            editor.Apply();
        }
    }
}
