/*
 * Gathers one user's favorites for an event from the local database and, for a logged-in online
 * user, from the server, then turns them into Runner objects. GetMyFavorites gets Favorite records
 * from GetFavs and then reads their runners from the local database or fetches each with
 * GetFavRunners and caches them. UpdateFavoritesAtLogin attaches locally stored favorites to a
 * user id and sends them to the server.
 */
using Android.Content;
using Android.Preferences;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SeldeTor.Droid
{
    public class FavoritesHelper
    {
        /// <summary>
        /// With localDb true no network is used for runners, which are looked up in the database by
        /// the favorites' bibs and the event id.
        /// </summary>
        public static async Task<List<Runner>> GetMyFavorites(Evt evt, User user,Context ctx,bool localDb = false)
        {
            List<Favorite> favsList = await GetFavs(evt, user,ctx);
            List<Runner> runners = new List<Runner>();
            if (localDb)
            {
                runners = DroidServiceProvider.Instance.Database.GetRunnersFromDoss(favsList.Select(f => f.Bib).ToList(), evt.EvtId);
            }
            else
            {
                runners = await GetFavRunners(evt, favsList);
                DroidServiceProvider.Instance.Database.InsertRunners(runners);
            }
            return runners;
        }

        public static async Task<List<Favorite>> GetFavs(Evt evt, User user,Context ctx)
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(ctx);
            bool isLogged = prefs.GetBoolean("isLogged", false);
            // The year key is the text before the first '-' of evt.Date; a user who is not logged
            // in is queried with a null id.
            string annee = evt.Date.Split('-')[0];
            List<Favorite> favs = ServiceProvider.Instance.Database.GetFavs(evt.EvtId, annee, isLogged ? user.IdUser : null);
            // The server is consulted only when logged in and connected; otherwise the local list
            // is returned unchanged.
            if (isLogged && CrossConnectivity.Current.IsConnected)
            {
                var _runnersManager = new RunnersManager();
                List<Favorite> favsFromWeb = new List<Favorite>();
                try
                {
                    favsFromWeb = await _runnersManager.GetFavs(user.IdUser, evt);

                    string lastUpdate = prefs.GetString(user.IdUser + "_favs_last_update", DateTime.Now.ToString());
                    if (!String.IsNullOrEmpty(lastUpdate))
                    {
                        // The local list comes first, so when a bib appears both locally and on
                        // the server, GroupBy with First keeps the local record.
                        favs = favs.Union(favsFromWeb)
                            .GroupBy(f => f.Bib)
                            .Select(g => g.First())
                            .ToList();
                    }

                    // The merged list is saved locally, sent to the server, and the sync time is
                    // stored under the user id plus "_favs_last_update". An exception is only
                    // logged, and favs is returned as far as it got.
                    DroidServiceProvider.Instance.Database.InsertFavs(favs, evt.EvtId, annee);
                    _runnersManager.AddFavs(user.IdUser, favs);
                    prefs.Edit().PutString(user.IdUser + "_favs_last_update", DateTime.Now.ToString()).Apply();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
            return favs;
        }

        public static async Task<List<Runner>> GetFavRunners(Evt evt, List<Favorite> favsList)
        {
            List<Runner> runners = new List<Runner>();

            // Runners are fetched one at a time in favsList order. A failing fetch is logged and
            // skipped, so the result can be shorter than favsList.
            foreach (Favorite f in favsList)
            {
                try
                {
                    Runner runner = await Rest.RetrieveRunner(CrossConnectivity.Current.IsConnected, evt, f.Bib);
                    runners.Add(runner);
                }
                catch (Exception e)
                {
                    Console.WriteLine("GetFavRunners Exception : " + e?.ToString());
                }
            }
            return runners;
        }

        public static void UpdateFavoritesAtLogin(Context ctx,string idUser)
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(ctx);
            // With no stored login date, DateTime.MinValue is used, so every favorite stored
            // locally since then is considered.
            var lastLoginDate = prefs.GetString("LAST_LOGIN_DATE", DateTime.MinValue.ToString());
            var addedFavs = DroidServiceProvider.Instance.Database.UpdateFavsWithUserId(idUser, DateTime.Parse(lastLoginDate));
            if (addedFavs.Count > 0)
            {
                var _runnersManager = new RunnersManager();
                _runnersManager.AddFavs(idUser, addedFavs);
            }
            // The login time is stored even when no favorites were added, which sets the start
            // point for the next login.
            prefs.Edit().PutString("LAST_LOGIN_DATE", DateTime.Now.ToString()).Apply();
        }
    }
}
