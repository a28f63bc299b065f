/*
 * Exercises the notifications screen and push handling end to end. Each test prepares an account
 * in the server's data with favourites and alerts, starts the app on the emulated device, and then
 * checks what the device renders, the local store and the shared preferences. SignedIn is the
 * usual entry point: it picks the live event once, stops the app, saves a login and optionally
 * adds a purchase, so the second start signs in again and restores premium. RunnerPush builds the
 * data a runner push carries, and Rows reads the list back as name and point pairs. Tests in the
 * "Server" collection share one server, so account edits happen under Data.Lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Host;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Firebase.Iid;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using SeldeTor.Droid;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // Notifications about favourites and pushes (runner passages, announcements, a new token), through the app's own
    // screens and messaging service on the Android stand-in, against the web services' stand-in.
    [Collection("Server")]
    public class NotificationTests : AppTest
    {
        public NotificationTests(ServerFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Bib 101 of the live event, the runner most pushes below are about.
        /// </summary>
        Server.Runner Lucas => Live.Runner(101);

        // The notifications list's rows: the runner's name and the point line.
        static List<string[]> Rows()
        {
            // Only the children the RecyclerView currently holds are read, in display order, each
            // row as [name text, point text].
            ViewGroup list = (RecyclerView)Device.Find("notifRecyclerView");
            return Enumerable.Range(0, list.ChildCount).Select(list.GetChildAt)
                .Select(v => new[] { v.FindViewById<TextView>(Resource.Id.friendNameTextView).Text, v.FindViewById<TextView>(Resource.Id.friendPointTextView).Text })
                .ToList();
        }

        static string Name(Server.Runner r)
        {
            // Full name as pushes and rows show it: first and last name joined by one space.
            return r.First + " " + r.Last;
        }

        // A registered account with alerts on these bibs of the live event.
        async Task<Account> RegisteredWithAlerts(params int[] favs)
        {
            // The returned address is the key for the account lookup below; the password is reused
            // by SaveLogin later.
            string mail = await Registered("Secret-1");
            // The server's data is shared with the running server, so the account's lists are
            // changed only while holding its lock.
            lock (Data.Lock)
            {
                Account account = Data.AccountByMail(mail);
                account.FavsOf(Live).AddRange(favs);
                // The same bibs are added to both lists, favourites and alerts, so every favourite
                // here is also notified.
                account.NotifiedOf(Live).AddRange(favs);
                return account;
            }
        }

        // The live event chosen by a user the start logs in again; with a purchase the start restores it.
        async Task SignedIn(bool premium, params int[] favs)
        {
            Account account = await RegisteredWithAlerts(favs);
            // First start with no login: choosing row 0 of the events list makes that event the
            // one remembered.
            app.Start();
            Device.Item("rvEvts", 0);
            // The app is stopped before the login is saved, so the login is read only by the next
            // start.
            Device.Stop();
            SaveLogin(account.Email, "Secret-1");
            // The purchase has to exist before the second start, which is what restores it; the
            // token is fresh for each call.
            if (premium)
                InAppBillingImplementation.AddPurchase(new InAppBillingPurchase { Id = "GPA.13", ProductId = "premium_alpitrail", PurchaseToken = Guid.NewGuid().ToString("N"), TransactionDateUtc = DateTime.UtcNow });
            app.Start();
            // With both an event and a login remembered, the second start goes straight to the
            // event's main screen.
            Assert.IsType<MainEvtActivity>(Device.Current);
        }

        Dictionary<string, string> RunnerPush(Server.Runner r, Pt pt, bool withdraw = false)
        {
            // Every value is a string, as push data is. checkedTime is the live event's current
            // time; rank, running time and speed are fixed, and withdraw is "true" or "false".
            return new Dictionary<string, string>
            {
                ["type"] = "runner", ["bib"] = r.Bib.ToString(), ["name"] = Name(r), ["evt"] = Live.Id, ["race"] = r.Race, ["pointId"] = pt.Id.ToString(),
                ["pointName"] = pt.N, ["checkedTime"] = Data.TimeText(Live.Now), ["rank"] = "1", ["genderRank"] = "1", ["gender"] = r.Sex,
                ["runningTime"] = "10:31:07", ["speed"] = "9.5", ["withdraw"] = withdraw ? "true" : "false",
            };
        }

        [Fact]
        public async Task APremiumUserSeesTheirFavouritesPassagesNewestFirstFromTheServerThenTheStoreAndOpensOne()
        {
            await SignedIn(true, 101, 102);
            // Expected passages: every point where bib 101 or bib 102 has an elapsed time, with
            // the runner's name, the point name and the pass time.
            var passages = new[] { Lucas, Live.Runner(102) }
                .SelectMany(r => r.RaceData.Pts.Where(p => r.Elapsed(p) != null).Select(p => (Name: Name(r), Pt: p.N, At: r.PassTime(p).Value))).ToList();

            Device.Menu("Notifs");

            List<string[]> rows = Rows();
            Assert.Equal(passages.Count, rows.Count);
            // Each row is mapped back to its passage by name and by a point line that starts with
            // "point - "; Single throws if a row matches none or more than one.
            List<DateTime> times = rows.Select(row => passages.Single(p => p.Name == row[0] && row[1].StartsWith(p.Pt + " - ")).At).ToList();
            Assert.Equal(times.OrderByDescending(t => t), times);
            var newest = passages.OrderByDescending(p => p.At).First();
            // Opening the first row must show the newest passage, which proves the sort is by pass
            // time.
            Device.Item("notifRecyclerView", 0);
            Assert.Equal(newest.Name, Text("notifNameTextView"));
            Assert.StartsWith(newest.Pt + " on ", Text("notifPointTextView"));

            Device.Back();
            // Offline, reopening the list has to come from what the first visit stored, and must
            // match it row for row.
            Device.Online = false;
            Device.Menu("Home");
            Device.Menu("Notifs");

            Assert.Equal(rows.Select(r => r[0] + r[1]), Rows().Select(r => r[0] + r[1]));
        }

        // Guests are asked to log in, free users to go premium, premium users with nothing to show (nothing on the
        // server, or off line with nothing stored) to choose runners; the button leads there.
        [Theory]
        [InlineData(false, false, true, "Log in to get notifications about your favourites", "LoginActivity\n")]
        [InlineData(true, false, true, "Go premium to get notifications about your favourites", "PremiumSubscriptionActivity\n")]
        [InlineData(true, true, true, "Notifications for all your favourites", "MainEvtActivity\nfragments FavFragment\n")]
        [InlineData(true, true, false, "Notifications for all your favourites", "MainEvtActivity\nfragments FavFragment\n")]
        public async Task WithoutNotificationsToShowTheScreenSaysWhatToDo(bool signedIn, bool premium, bool online, string title, string opens)
        {
            if (signedIn)
                await SignedIn(premium);
            else
            {
                app.Start();
                Device.Item("rvEvts", 0);
            }
            // The connection is switched only after signing in, so the login itself happens
            // online.
            Device.Online = online;

            Device.Menu("Notifs");

            Assert.Equal(title, Text("error_view_title"));
            // While the error view is shown, the list's layout is not present.
            Assert.Null(Device.Find("notifLinearLayout"));
            Device.Tap("error_view_button_action");
            // The screen dump starts with the activity's name and, for the main screen, with its
            // presented fragment.
            Assert.StartsWith(opens, Device.Screen());
        }

        // Back on the screen, its prompt keeps one handler: a tap opens the subscription once.
        [Fact]
        public async Task BackOnTheScreenItsPromptOpensTheSubscriptionOnce()
        {
            // A signed-in free user gets the go-premium prompt.
            await SignedIn(false);
            Device.Menu("Notifs");
            Device.Tap("error_view_button_action");
            Device.Back();

            Device.Tap("error_view_button_action");
            // A second handler attached on return would open a second subscription screen, and one
            // Back would then not reach the main screen.
            Device.Back();

            Assert.StartsWith("MainEvtActivity\n", Device.Screen());
        }

        [Fact]
        public async Task ARunnerPushIsStoredCountedPostedRefreshesTheOpenListAndOpensItFilteredOnItsBib()
        {
            await SignedIn(true, 101, 102);
            Device.Menu("Notifs");
            // Row count from the server before the push, used as the baseline.
            int before = Rows().Count;
            Pt finish = Lucas.RaceData.Pts.Last();

            Device.Push(RunnerPush(Lucas, finish));

            // The push is stored locally: one more notification for the event than the list
            // showed.
            Assert.Equal(before + 1, TestStore.Database.GetNotifs(Live.Id).Count);
            // The counter in preferences counts the runner pushes received.
            Assert.Equal(1, app.Prefs.GetInt("notifsCount", 0));
            Assert.Contains("notifications 1\n  [0] \"" + Name(Lucas) + " has reached " + finish.N + "\"", Device.Screen());
            List<string[]> rows = Rows();
            Assert.Equal(before + 1, rows.Count);
            // The new arrival sorts to the top of the open list.
            Assert.StartsWith(finish.N + " - ", rows[0][1]);

            Device.Notif(0);

            MainEvtActivity main = Assert.IsType<MainEvtActivity>(Device.Current);
            Assert.IsType<NotifsFragment>(main.presentedFragment);
            // Opening the posted notification removes it from the device's list.
            Assert.DoesNotContain("notifications 1", Device.Screen());
            rows = Rows();
            // Filtered on bib 101: every passage with an elapsed time plus the pushed arrival at
            // the finish.
            Assert.Equal(Lucas.RaceData.Pts.Count(p => Lucas.Elapsed(p) != null) + 1, rows.Count);
            Assert.All(rows, r => Assert.Equal(Name(Lucas), r[0]));

            Device.Tap("filterBtn");
            // The filter dialog offers "All runners" and the pushed bib, and the bib is the
            // checked entry.
            Assert.Contains("  [0] \"All runners\"\n  [1] \"101 - " + Name(Lucas) + "\" [x]\n", Device.Screen());
            Device.Item("dialog", 0);
            Device.Dialog("positive");
            // Choosing "All runners" brings back the full list seen before the filter, plus the
            // push.
            Assert.Equal(before + 1, Rows().Count);
        }

        // An arrival at a point before the runner's last one stored is stored but stays silent; a withdrawal there is
        // posted.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void APushAboutAnEarlierPointIsStoredAndPostedOnlyForAWithdrawal(bool withdraw)
        {
            app.Start();
            Device.Item("rvEvts", 0);
            // earlier is the race's second point, which comes before the runner's last one.
            Pt last = Lucas.LastPt, earlier = Lucas.RaceData.Pts[1];
            Device.Push(RunnerPush(Lucas, last));

            Device.Push(RunnerPush(Lucas, earlier, withdraw));

            // Both pushes are stored and both count, whether or not they are posted.
            Assert.Equal(2, TestStore.Database.GetNotifs(Live.Id).Count);
            Assert.Equal(2, app.Prefs.GetInt("notifsCount", 0));
            string posted = withdraw ? " has withdrawn at " + earlier.N : " has reached " + last.N;
            // Either way the device shows one entry: the withdrawal when withdraw is true,
            // otherwise still the arrival at the last point.
            Assert.Contains("notifications 1\n  [0] \"" + Name(Lucas) + posted + "\"", Device.Screen());
        }

        [Fact]
        public void AnAnnouncementPushIsPostedAndOpensItsEventWithTheAnnouncement()
        {
            app.Start();
            Device.Item("rvEvts", 0);
            // Leaving the event for the event list means the push has to open its event by itself.
            Device.Tap("sliding_layout");
            Device.Tap("back_to_list_btn");
            Assert.IsType<EvtChoice>(Device.Current);

            // An announcement push carries only a type, an event, a title and a body.
            Device.Push(new Dictionary<string, string> { ["type"] = "geneNotif", ["evt"] = Live.Id, ["title"] = "Start moved", ["body"] = "The Ultra starts at 6:00." });

            Assert.Contains("notifications 1\n  [0] \"Start moved\" \"The Ultra starts at 6:00.\"", Device.Screen());
            // Announcements are not added to the runner counter.
            Assert.Equal(0, app.Prefs.GetInt("notifsCount", 0));
            Device.Notif(0);
            Assert.IsType<MainEvtActivity>(Device.Current);
            Assert.Equal(Live.Name, Text("evt_name_tv"));
            Assert.Equal("Start moved", Text("titleLabel"));
            Assert.Equal("The Ultra starts at 6:00.", Text("bodyLabel"));
            Device.Back();
            // Back closes the announcement view while the event's screen stays.
            Assert.Null(Device.Find("titleLabel"));
        }

        // A user saved before the install's first start (the app's data restored on a new phone): Firebase's new
        // token reaches the server with the user's login.
        [Fact]
        public async Task ANewTokenGoesToTheServerWithTheSavedUsersLogin()
        {
            // No favourites are needed: the login is saved before the app has ever started.
            Account account = await RegisteredWithAlerts();
            SaveLogin(account.Email, "Secret-1");

            app.Start();

            // The account's token list holds exactly the device's current token.
            lock (Data.Lock)
                Assert.Equal(new[] { FirebaseInstanceId.Instance.Token }, account.Tokens);
        }
    }
}
