/*
 * Acts as the launcher: it counts launches, silently logs a saved user back in, restores that
 * user's purchases, then picks the first real screen. Login runs on a worker thread and updates
 * shared preferences from the result. A returned user rewrites the stored credentials, a server
 * answer with no user clears them, and a failed request leaves them as they were. Back on the UI
 * thread, RestorePurchases runs first when there is a user, and LaunchStartScreen follows either
 * way. LaunchStartScreen fetches live events and opens MainEvtActivity only if the remembered
 * event and date are still live; otherwise it opens EvtChoice.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Preferences;
using System;
using System.Collections.Generic;
using Firebase.Iid;
using System.Linq;
using static Android.OS.Build;
using Android.Gms.Extensions;

namespace SeldeTor.Droid
{
    [Activity(MainLauncher = true, Icon = "@mipmap/ic_launcher", Label="LiveInfo", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, Theme = "@style/SplashTheme")]

    public class SplashActivity : AppCompatActivity
    {
        User user;
        ISharedPreferences prefs;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetTheme(Resource.Style.AppTheme);

            SetContentView(Resource.Layout.activity_splash);
            // When this activity is launched on top of an existing task, it closes at once and
            // leaves the running screens in place.
            if (!IsTaskRoot)
            {
                Finish();
                return;
            }

            prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            DroidServiceProvider droidServiceProvider = DroidServiceProvider.Instance;

            // Update number launches
            if (prefs.GetInt("launchNumber", 0) < 5)
            {
                int launchNumber = prefs.GetInt("launchNumber", 0);
                ISharedPreferencesEditor edit = prefs.Edit();
                edit.PutInt("launchNumber", launchNumber + 1);
                edit.Commit();
            }            
       
            new System.Threading.Thread(async () =>
            {
                if (prefs.GetBoolean("isLogged", false))
                {
                    LoginManager _loginManager = new LoginManager();
                    // The string "null" is used as the default here and is the same value written
                    // when credentials are cleared.
                    string email = prefs.GetString("login", "null"), password = prefs.GetString("password", "null");
                    // Only a login the server answered may drop the saved one; off line or on a failed request it stays.
                    bool answered = false;
                    try
                    {
                        Console.WriteLine("user login splash");
                        // The login request sends the device's Firebase instance id token along
                        // with the platform and the device's manufacturer and product name.
                        var token = await FirebaseInstanceId.Instance.GetInstanceId().AsAsync<IInstanceIdResult>();
                        user = await _loginManager.Login(email, password, token.Token, "Android", Build.Manufacturer + " " + Build.Product);
                        answered = true;
                    }
                    catch (Exception userLoginException)
                    {
                        Console.WriteLine(userLoginException);
                    }

                    // user stays null both when Login throws and when it returns null. answered
                    // tells those two cases apart.
                    if (user != null)
                    {
                        ISharedPreferencesEditor edit = prefs.Edit();
                        edit.PutBoolean("isLogged", true);
                        Console.WriteLine("isLogged to true bc user not null");
                        // The login is replaced by the email the server returned, and the locally
                        // stored password is kept.
                        edit.PutString("login", user.Email);
                        edit.PutString("password", password);
                        edit.Commit();
                    }
                    else if (answered)
                    {
                        ISharedPreferencesEditor edit = prefs.Edit();
                        Console.WriteLine("usernull");
                        edit.PutBoolean("isLogged", false);
                        Console.WriteLine("isLogged to false bc user null");
                        edit.PutString("login", "null");
                        edit.PutString("password", "null");
                        edit.Commit();
                    }
                }
                else
                {
                    // When no user is marked as logged in, the credentials are reset to the "null"
                    // strings on every launch.
                    ISharedPreferencesEditor edit = prefs.Edit();
                    edit.PutBoolean("isLogged", false);
                    Console.WriteLine("isLogged to false bc isLogged false");
                    edit.PutString("login", "null");
                    edit.PutString("password", "null");
                    edit.Commit();
                }
                RunOnUiThread(() =>
                {
                    // The user field set on the worker thread is read here, after the login
                    // attempt has finished.
                    if (user != null)
                        RestorePurchases();
                    else
                        LaunchStartScreen();
                });
            }).Start();
        }
        private async void RestorePurchases()
        {
                // Awaited, so the start screen opens only after purchase restoration completes.
                await InAppBillingUtil.RestorePurchases(user);           
            LaunchStartScreen();
        }

        async System.Threading.Tasks.Task<List<Evt>> GetLiveEvts()
        {
            //Pour afficher les évts live
            Evt[] evts = new Evt[0];
            //First time we check if device got connectivity ou not

            var CurrentNetworkConnectivity = Plugin.Connectivity.CrossConnectivity.Current.IsConnected;
            try
            {
                // Passes the connectivity state read from the connectivity plugin, and any
                // exception triggers one more attempt in offline mode.
                evts = await Rest.RetrieveEvts(CurrentNetworkConnectivity);
            }
            catch (Exception ex)
            {
                //On failure retry offline
                Console.WriteLine(ex);
                CurrentNetworkConnectivity = false;
                evts = await Rest.RetrieveEvts(CurrentNetworkConnectivity);
            }

            return evts.ToList();
        }

        private async void LaunchStartScreen()
        {
            List<Evt> evts = await GetLiveEvts();
            bool startEvtChoice = false;
            // All three keys must be set. EvtChoiceHisto writes rememberEvt as false, so an event
            // picked from history always leads to EvtChoice here.
            if (prefs.GetBoolean("rememberEvt", false) && prefs.GetString("evt", "") != "" && prefs.GetString("evtDate", "") != "")
            {
                Evt rememberedEvt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));
                // The remembered event must exist in the local database and match both the id and
                // the date of an event in the live list. Otherwise the user picks again.
                if (rememberedEvt == null || !evts.Any(e => e.EvtId == rememberedEvt.EvtId && e.Date == rememberedEvt.Date))
                {
                    startEvtChoice = true;
                }
                else
                {
                    RunOnUiThread(() =>
                    {
                        StartActivity(typeof(MainEvtActivity));
                        // Finishing the splash keeps the back button from returning to it.
                        this.Finish();
                    });
                }
            }
            else
            {
                startEvtChoice = true;
            }

            if(startEvtChoice)
            {
                RunOnUiThread(() =>
                {
                    StartActivity(typeof(EvtChoice));
                    this.Finish();
                });
            }

        }
    }
}
