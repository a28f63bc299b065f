/*
 * Shows the current event's notifications to the logged-in user. OnActivityCreated reads the
 * event, the user, the views and an optional runner filter from the launching intent. OnResume
 * clears the notifsCount preference, then either calls DisplayNotifs or shows an ErrorView card,
 * depending on login and premium status. DisplayNotifs loads from the local database, falls back
 * to the server, and then fills the list and the filter button on the UI thread. The filter dialog
 * and item taps both depend on selectedRunner, which keeps the adapter's list and the list used to
 * find a tapped notification built the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class NotifsFragment : Android.Support.V4.App.Fragment
    {
        private Android.Views.View view;

        private Evt evt;
        private AppCompatActivity activity;
        private ISharedPreferences prefs;
        private User user;

        private List<Notif> notifs;
        /// <summary>
        /// Maps each Doss seen to a FriendName. It lives as long as the fragment and is only ever
        /// added to, so entries from earlier loads remain.
        /// </summary>
        private Dictionary<int, string> notifsListDict = new Dictionary<int, string>();
        private RecyclerView notifsRecyclerView;
        private LinearLayout notifsLinearLayout;
        private ErrorView errorView;
        private ImageView filterBtn;
        /// <summary>
        /// The Doss value to filter on, or -1 to show every notification.
        /// </summary>
        private int selectedRunner;

        public static NotifsFragment NewInstance() => new NotifsFragment { };

        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            view = inflater.Inflate(Resource.Layout.fragment_notifs, container, false);
            return view;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            activity = (AppCompatActivity)this.Activity;
            prefs = PreferenceManager.GetDefaultSharedPreferences(Context);

            // Both Main and MainEvtActivity host this screen, so the event and the user come from
            // the preferences and the database, not from the activity.
            evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));
            user = DroidServiceProvider.Instance.Database.GetUser();
            notifsRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.notifRecyclerView);
            notifsLinearLayout = view.FindViewById<LinearLayout>(Resource.Id.notifLinearLayout);
            filterBtn = view.FindViewById<ImageView>(Resource.Id.filterBtn);        

            errorView = view.FindViewById<ErrorView>(Resource.Id.errorView);
            errorView.Error = ErrorView.ErrorType.Custom;

            // When the screen is opened from a notification, the bib number extra selects the
            // runner to filter on. A missing or empty extra means no filter.
            if (activity.Intent.GetBooleanExtra("isNotifIntent", false))
            {
                string notifBib = activity.Intent.GetStringExtra("notif_bib_number");
                selectedRunner = string.IsNullOrEmpty(notifBib) ? -1 : int.Parse(notifBib);
            } else
            {
                selectedRunner = -1;
            }
        }

        public override void OnResume()
        {
            base.OnResume();

            activity.RunOnUiThread(() =>
            {
                ISharedPreferencesEditor editor = prefs.Edit();
                // Opening the screen resets the unread count stored in preferences. Commit writes
                // synchronously, before the content is chosen.
                editor.PutInt("notifsCount", 0);
                editor.Commit();

                // There are three outcomes. A logged-in premium user loads the list. A logged-in
                // user without premium gets the subscription card. Anyone else, including a
                // logged-in flag with no stored user, gets the sign-in card.
                if (prefs.GetBoolean("isLogged", false) && user != null)
                {
                    if (user.IsPremium())
                    {
                        DisplayNotifs();
                    }
                    else
                    {
                        errorView.Visibility = ViewStates.Visible;
                        notifsLinearLayout.Visibility = ViewStates.Gone;
                        errorView.Title = GetString(Resource.String.text_card_prompt_registration_notif);
                        errorView.Subtitle = "";
                        errorView.ButtonTitle = GetString(Resource.String.text_card_action_registration_notif);
                        // ErrorView keeps one handler, so the one added at each resume replaces the last.
                        errorView.ButtonClick += (sender, e) => {
                            Activity.StartActivity(typeof(PremiumSubscriptionActivity));
                            Activity.OverridePendingTransition(Resource.Animation.enter, Resource.Animation.leave);
                        };
                        errorView.Update();
                    }
                }
                else
                {
                    errorView.Visibility = ViewStates.Visible;
                    notifsLinearLayout.Visibility = ViewStates.Gone;
                    errorView.Title = GetString(Resource.String.text_card_prompt_notif);
                    errorView.Subtitle = "";
                    errorView.ButtonTitle = GetString(Resource.String.text_card_action_notif);
                    errorView.ButtonClick += (sender, e) => {
                        Intent intent = new Intent(activity, typeof(LoginActivity));
                        intent.PutExtra("SIGN_IN_AND_SUBSCRIBE", true);
                        Activity.StartActivity(intent);
                        Activity.OverridePendingTransition(Resource.Animation.enter, Resource.Animation.leave);
                    };
                    errorView.Update();
                }
            });
        }

        public void DisplayNotifs()
        {
            // Runs on a new thread because it reads the database and may call the server. Every
            // view change is posted back through RunOnUiThread.
            new System.Threading.Thread(new System.Threading.ThreadStart(async delegate
            {
                notifs = DroidServiceProvider.Instance.Database.GetNotifs(evt.EvtId);
                // The database acts as a cache: the server is asked only when no notifications are
                // stored for this event.
                if (notifs.Count == 0)
                {
                    NotifsManager notifsManager = new NotifsManager();
                    try
                    {
                        notifs = await notifsManager.GetUserNotifs(user.IdUser, evt);
                    }
                    catch (Exception e)
                    {
                        // If the call fails, notifs stays the empty list read from the database,
                        // so the empty-state card below is shown.
                        Console.WriteLine(e);
                    }

                    // Stores what the server returned, so the next call is served from the
                    // database.
                    DroidServiceProvider.Instance.Database.InsertNotifs(notifs);
                }

                if (notifs.Count > 0)
                {
                    // Sorts newest first. Lists filtered from this one keep that order, because
                    // Where preserves order.
                    notifs = notifs.OrderByDescending(o => o.CheckedTime).ToList();

                    activity.RunOnUiThread(() =>
                    {
                        // Applies the runner filter taken from the launching intent, if there is
                        // one.
                        SetRecyclerViewData(selectedRunner < 0 ? notifs : notifs.Where(n => n.Doss == selectedRunner).OrderByDescending(n => n.CheckedTime).ToList());
                    });

                    // Runs on the worker thread. It builds the dictionary there and posts only the
                    // button changes to the UI thread.
                    InitFilterView();
                }
                else
                {
                    activity.RunOnUiThread(() =>
                    {
                        errorView.Visibility = ViewStates.Visible;
                        notifsLinearLayout.Visibility = ViewStates.Gone;
                        // A premium user with no notifications is sent to the favourites screen of
                        // whichever host activity is showing the fragment.
                        if (user.IsPremium())
                        {
                            errorView.Title = GetString(Resource.String.text_card_prompt_all_specific_notifs);
                            errorView.Subtitle = GetString(Resource.String.text_card_prompt_undone_notifs);
                            errorView.ButtonTitle = GetString(Resource.String.text_card_action_all_specific_notifs);
                            errorView.ButtonClick += (sender, e) => {
                                (Activity as Main)?.StartFavsFragment();
                                (Activity as MainEvtActivity)?.StartFavsFragment();
                            };
                        }
                        else
                        {
                            errorView.Visibility = ViewStates.Gone;
                            errorView.Title = GetString(Resource.String.text_card_prompt_registration_notif);
                            errorView.Subtitle = "";
                            errorView.ButtonTitle = GetString(Resource.String.text_card_action_premium_notif);
                            errorView.ButtonClick += (sender, e) => {
                                Activity.StartActivity(typeof(PremiumSubscriptionActivity));
                            };
                        }
                        errorView.Update();
                    });
                }
            })).Start();
        }

        private void InitFilterView()
        {
            // A key is added only the first time its Doss appears. Since notifs is newest first, a
            // runner listed under several names keeps the name from the newest notification.
            foreach(Notif notif in notifs)
            {
                if(!notifsListDict.ContainsKey(notif.Doss))
                {
                    notifsListDict.Add(notif.Doss, notif.FriendName);
                }
            }

            activity.RunOnUiThread(() =>
            {
                if (notifsListDict != null && notifsListDict.Any())
                {
                    // Removing the handler before adding it keeps one subscription, even though
                    // this runs after every load.
                    filterBtn.Click -= FilterBtn_Click;
                    filterBtn.Click += FilterBtn_Click;

                    filterBtn.Visibility = ViewStates.Visible;
                }
                else
                {
                    filterBtn.Visibility = ViewStates.Gone;
                }
            });
        }

        private void SetRecyclerViewData(List<Notif> data)
        {
            // Each data set gets a new adapter, so filtering replaces the adapter instead of
            // updating it, and the click handler is wired again.
            NotifsAdapter notifsAdapter = new NotifsAdapter(activity, data);
            notifsAdapter.NotifClick += ExpandBottomSheetNotif;

            notifsRecyclerView.HasFixedSize = true;
            notifsRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));
            notifsRecyclerView.SetAdapter(notifsAdapter);

            notifsLinearLayout.Visibility = ViewStates.Visible;
            errorView.Visibility = ViewStates.Gone;
        }

        private void FilterBtn_Click(object sender, EventArgs e)
        {
            List<KeyValuePair<int, string>> notifsKvpList = notifsListDict.ToList();

            // Index 0 of the dialog is the no-filter entry, so runner entries are shifted by one.
            // For example, with keys 12 and 40 in that list order and selectedRunner 40, IndexOf
            // returns 1 and the dialog opens on item 2.
            int selected = selectedRunner < 0 ? 0 : notifsKvpList.IndexOf(notifsListDict.First(kvp => kvp.Key == selectedRunner)) + 1;

            string[] allRunnersNotifs = notifsKvpList.Select(kvp => (kvp.Key.ToString() + " - " + kvp.Value)).ToArray();
            string[] fullList = new string[] { Resources.GetString(Resource.String.text_dialog_filter_none) }.Concat(allRunnersNotifs).ToArray();

            var builder = new Android.Support.V7.App.AlertDialog.Builder(activity);

            // Only records the choice. Nothing changes until the positive button is pressed.
            builder.SetSingleChoiceItems(fullList, selected, (s, arg) => {
                selected = arg.Which;
            });

            builder.SetPositiveButton(Resource.String.text_dialog_action_validate, (senderAlert, args) => {
                // Undoes the shift: 0 becomes -1, and any other index takes the key at selected -
                // 1. The result is kept in selectedRunner so that later taps map correctly.
                selectedRunner = selected == 0 ? -1 : notifsKvpList[selected - 1].Key;
                DisplayFilteredNotifs(selectedRunner);
            });

            builder.SetNegativeButton(Resource.String.text_dialog_action_cancel, (senderAlert, args) => { });

            builder.Create().Show();
        }

        private void DisplayFilteredNotifs(int doss)
        {
            // With no runner, the full sorted list itself is shown.
            List<Notif> notifsFiltered = doss < 0 ? notifs : notifs.Where(n => n.Doss == doss).OrderByDescending(n => n.CheckedTime).ToList();
            SetRecyclerViewData(notifsFiltered);
        }

        private void ExpandBottomSheetNotif(object sender, int position)
        {
            // Rebuilds the same filtered list the adapter was given, so the adapter position
            // indexes it directly. No re-sort is needed, because notifs is already newest first
            // and Where keeps that order.
            Notif notifItem = selectedRunner < 0 ? notifs[position] : (notifs.Where(n => n.Doss == selectedRunner).ToList())[position];

            Android.Support.Design.Widget.BottomSheetDialogFragment bottomSheetFragment = new NotifBottomSheetDialogFragment(evt.EvtId, notifItem);
            bottomSheetFragment.Show(activity.SupportFragmentManager, bottomSheetFragment.Tag);
        }
    }

}
