/*
 * Shows and edits the current event's notification settings. OnCreate reads the event, the user
 * and the stored topic from preferences and the database, and shows the stored topic's language at
 * once. LoadSettings then runs on a worker thread: it fetches the event's languages and, for a
 * signed-in user, the stored favourites and the bibs the server notifies, and builds one switch
 * per favourite. Each switch change sends the full notified and not-notified split. Choosing a
 * language in the dialog swaps the Firebase topic subscription and stores the new topic under
 * topicKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using Firebase.Messaging;
using SeldeTor.Classes;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Settings for the current event: the language of its push notifications, which is the
    /// language of the topic EvtChoice subscribed to, and, for a signed-in user, which favourites
    /// have their passages notified.
    /// </summary>
    [Activity(Label = "SettingsActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class SettingsActivity : AppCompatActivity
    {
        Evt evt;
        User user;
        /// <summary>
        /// Default shared preferences, read for the event and written with the new topic on a
        /// language change.
        /// </summary>
        ISharedPreferences prefs;
        /// <summary>
        /// EvtChoice's key "evtId_topic_year", holding the topic "droid_evtId_year_lang".
        /// </summary>
        string topicKey;

        /// <summary>
        /// Null until the language fetch succeeds; while null, the language button does nothing.
        /// </summary>
        List<string> languages;
        List<Runner> favs;
        /// <summary>
        /// Kept in the same order as favs, because SaveNotifiedFavs pairs the two lists by index.
        /// </summary>
        List<Switch> favSwitches = new List<Switch>();

        TextView languageTV;
        LinearLayout notifsLL;
        LinearLayout favsLL;
        TextView noFavsTV;
        ProgressBar progressBar;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_settings);

            prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));
            user = DroidServiceProvider.Instance.Database.GetUser();
            // Only the year of Evt.Date goes into the key, so the same event id in different years
            // keeps separate topics.
            topicKey = evt.EvtId + "_topic_" + DateTime.Parse(evt.Date).Year;

            languageTV = FindViewById<TextView>(Resource.Id.settings_language_TV);
            notifsLL = FindViewById<LinearLayout>(Resource.Id.settings_notifs_LL);
            favsLL = FindViewById<LinearLayout>(Resource.Id.settings_favs_LL);
            noFavsTV = FindViewById<TextView>(Resource.Id.settings_no_favs_TV);
            progressBar = FindViewById<ProgressBar>(Resource.Id.settings_PB);

            FindViewById<ImageButton>(Resource.Id.settings_back_BTN).Click += delegate { Finish(); };
            FindViewById<Button>(Resource.Id.settings_language_BTN).Click += LanguageBtn_Click;

            // The topic ends in the language, so the last piece after '_' is the language code: a
            // stored topic ending "_fr" shows "FR", and with no stored topic the label is empty.
            languageTV.Text = prefs.GetString(topicKey, "").Split('_').Last().ToUpper();
            // The notification section needs a user, so it is hidden when there is none.
            notifsLL.Visibility = user == null ? ViewStates.Gone : ViewStates.Visible;

            new Thread(LoadSettings).Start();
        }

        async void LoadSettings()
        {
            try
            {
                // A failure leaves languages null, and the load goes on to the favourites.
                languages = await Rest.GetSupportedLanguages(evt);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            if (user == null)
            {
                RunOnUiThread(() => progressBar.Visibility = ViewStates.Gone);
                return;
            }

            // Read with true, the stored favourites, so the switches match the locally stored
            // list.
            favs = await FavoritesHelper.GetMyFavorites(evt, user, this, true);
            List<string> notifiedBibs = null;
            try
            {
                notifiedBibs = await new NotifsManager().GetNotifiedFavs(user.IdUser, evt);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            RunOnUiThread(() =>
            {
                progressBar.Visibility = ViewStates.Gone;
                // A null notifiedBibs means the server call failed, and then the no-connection
                // text is shown instead of the no-favourites text.
                if (notifiedBibs == null || !favs.Any())
                {
                    noFavsTV.Text = GetString(notifiedBibs == null ? Resource.String.no_internet_connection : Resource.String.noFavoriteText);
                    noFavsTV.Visibility = ViewStates.Visible;
                    return;
                }

                foreach (Runner fav in favs)
                {
                    // Checked is set before the handler is attached, so building the list sends
                    // nothing.
                    Switch favSwitch = new Switch(this)
                    {
                        Text = fav.Doss.ToString() + " - " + (fav.TeamName ?? fav.FirstName + " " + fav.LastName),
                        Checked = notifiedBibs.Contains(fav.Doss.ToString())
                    };
                    favSwitch.CheckedChange += (sender, e) => SaveNotifiedFavs();
                    favSwitches.Add(favSwitch);
                    favsLL.AddView(favSwitch);
                }
            });
        }

        /// <summary>
        /// Sends the whole split between notified and not notified favourites, as the server
        /// expects.
        /// </summary>
        void SaveNotifiedFavs()
        {
            // Pairs each favourite with the switch at the same index, reading every switch and not
            // only the one that was toggled.
            List<Runner> notified = favs.Where((f, i) => favSwitches[i].Checked).ToList();
            List<Runner> notNotified = favs.Except(notified).ToList();

            new Thread(async () =>
            {
                bool ok = false;
                try
                {
                    ok = await new NotifsManager().UpdateNotifiedFavs(user.IdUser, evt, notified, notNotified);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
                if (!ok)
                {
                    // A false result and an exception both end in this toast.
                    RunOnUiThread(() => Toast.MakeText(this, GetString(Resource.String.operation_failed), ToastLength.Short).Show());
                }
            }).Start();
        }

        void LanguageBtn_Click(object sender, EventArgs e)
        {
            if (languages == null)
                return;

            // The label text, lowercased, is the current topic's language code.
            var dialog = new SelectLanguageDialogFragment(this, languages, languageTV.Text.ToLower());
            dialog.ItemClick += (s, lg) => ChangeLanguage(lg);
            dialog.Show(SupportFragmentManager, "select_language");
        }

        /// <summary>
        /// Moves the event's notifications to the topic of the chosen language, named as EvtChoice
        /// names it.
        /// </summary>
        void ChangeLanguage(string lg)
        {
            // Unsubscribing from the stored topic first keeps only one language topic for this
            // event at a time.
            string oldTopic = prefs.GetString(topicKey, "");
            if (!string.IsNullOrEmpty(oldTopic))
            {
                FirebaseMessaging.Instance.UnsubscribeFromTopic(oldTopic);
            }

            string idTopic = "droid_" + evt.EvtId + "_" + DateTime.Parse(evt.Date).Year + "_" + lg;
            FirebaseMessaging.Instance.SubscribeToTopic(idTopic);
            // Stored under the same key EvtChoice uses, so the next unsubscribe and the label in
            // OnCreate both see this topic.
            prefs.Edit().PutString(topicKey, idTopic).Apply();
            languageTV.Text = lg.ToUpper();
        }
    }
}
