/*
 * Drives the favourites flows through the app's screens and checks both what is drawn and what the
 * data behind it holds afterwards. Stored writes guest favourites straight into the test store's
 * database, and LocalFavs reads the same table back, so a test can set up a guest's list before
 * the app starts and see what a chip tap or a login left there. Every test starts the app and taps
 * the first row of rvEvts before opening any event screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Host;
using Android.Views;
using Android.Widget;
using SeldeTor.Droid;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // The favourites screen, adding favourites by search, and following them, through the app's own screens on the
    // Android stand-in, against the web services' stand-in.
    [Collection("Server")]
    public class FavouritesTests : AppTest
    {
        public FavouritesTests(ServerFixture fixture) : base(fixture)
        {
        }

        // Favourites kept on the phone, as a guest's are.
        void Stored(params int[] bibs)
        {
            // A null user id makes each favourite a guest's, one row per bib given, for the live
            // event and its year.
            foreach (int bib in bibs)
                TestStore.Database.InsertFav(new Favorite(null, Live.Id, Live.Year, bib));
        }

        /// <summary>
        /// Pass null to read the guest's rows, or an account id to read that user's copy.
        /// </summary>
        List<int> LocalFavs(string idUser) => TestStore.Database.GetFavs(Live.Id, Live.Year, idUser).Select(f => f.Bib).ToList();

        // The runners of the favourites list: bib and race line, in order.
        static List<(string, string)> Rows()
        {
            // Only the row views the list currently holds as children are read, in screen order.
            ViewGroup list = (ViewGroup)Device.Find("favs_list_RV");
            return Enumerable.Range(0, list.ChildCount).Select(i => list.GetChildAt(i))
                             .Select(v => (v.FindViewById<TextView>(Resource.Id.runner_tile_doss).Text, v.FindViewById<TextView>(Resource.Id.runner_tile_race).Text)).ToList();
        }

        [Theory]
        [InlineData("menu")]
        [InlineData("tile")]
        public void MyFavouritesShowTheirLastPassageAndARowOpensTheSheet(string from)
        {
            // Bib 101 has passed at least one point and 108 none; the row text built below depends
            // on that.
            Server.Runner running = Live.Runner(101), waiting = Live.Runner(108);
            Stored(101, 108);
            app.Start();
            Device.Item("rvEvts", 0);

            // Both the menu entry and the home tile's button must lead to the same FavFragment.
            if (from == "menu")
                Device.Menu("Favs");
            else
                Device.Tap("moreFavsBtn");

            Assert.Contains("\nfragments FavFragment\n", Device.Screen());
            // A runner with a last point shows the race title, that point's number and its pass
            // time as HH:mm:ss; a runner with no passage shows the title only.
            Assert.Equal(new[] { ("101", "Ultra 110 km - " + running.LastPt.N + " " + running.PassTime(running.LastPt).Value.ToString("HH:mm:ss")), ("108", "Ultra 110 km") }, Rows());
            Assert.Null(waiting.LastPt);

            // Tapping the first row opens the runner sheet for that bib.
            Device.Item("favs_list_RV", 0);

            Assert.Equal(101, Assert.IsType<RunnerInfos>(Device.Current).Doss);
        }

        [Fact]
        public void AFavouriteWithoutAClubShowsNoClubLine()
        {
            // Runner 106 has an empty club, so the tile must drop its club line rather than show
            // it blank.
            Assert.Equal("", Live.Runner(106).Club);
            Stored(106);
            app.Start();
            Device.Item("rvEvts", 0);

            Device.Menu("Favs");

            Assert.Equal("106", Rows().Single().Item1);
            Assert.Null(Device.Find("runner_tile_ville"));
        }

        [Fact]
        public void WithoutFavouritesTheScreenSaysSo()
        {
            app.Start();
            Device.Item("rvEvts", 0);

            Device.Menu("Favs");

            Assert.Equal("No favourite runners", Text("error_view_title"));
            Assert.Null(Device.Find("favs_list_RV"));
        }

        // From the favourites screen: two found by name, the first removed again; a logged-in user's reach the server.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task FavouritesAreAddedBySearchAndRemovedFromTheirChips(bool logged)
        {
            // A guest gets no account, so account?.Id is null below and LocalFavs reads the
            // guest's rows.
            Account account = logged ? await LogIn() : null;
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Menu("Favs");
            Device.Tap("favs_list_add_BTN");
            Assert.IsType<AddFavsActivity>(Device.Current);
            Assert.Equal("No favourites", Text("noFollowedFavsTextView"));

            // Each name is typed into the search and the first result tapped; the expected bibs
            // assume those are 101 for the first name and 108 for the second.
            foreach (string name in new[] { "Bernard", "Martin" })
            {
                Device.Type("searchEditText", name);
                Device.Item("searchRunnersResults", 0);
            }
            Assert.Equal(new[] { 101, 108 }, LocalFavs(account?.Id));
            // Tapping the first chip removes the first favourite added, 101, leaving only 108's
            // chip.
            Device.Tap("runnerChip");

            Assert.Equal("108 - Hugo Martin", Text("runnerChip"));
            Assert.Equal(new[] { 108 }, LocalFavs(account?.Id));
            // For a guest there is no account, so the server side is compared as an empty list.
            Assert.Equal(logged ? new[] { 108 } : new int[0], account?.FavsOf(Live) ?? new List<int>());
            Device.Tap("iButtonBack");
            Assert.Equal("108", Rows().Single().Item1);
        }

        [Fact]
        public void RemovingTheLastChipShowsNoFavouritesAgain()
        {
            Stored(101);
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Menu("Favs");
            Device.Tap("favs_list_add_BTN");

            Device.Tap("runnerChip");

            Assert.Equal("No favourites", Text("noFollowedFavsTextView"));
            Assert.Null(Device.Find("followedFavsRecyclerView"));
            Assert.Empty(LocalFavs(null));
        }

        // At login the guest's favourites go to the account, and the account's come down to the phone.
        [Fact]
        public async Task AtLoginTheGuestsFavouritesJoinTheAccountsOnBothSides()
        {
            // The account already holds 206 on the server while the phone holds 101 as a guest, so
            // the login must merge both ways.
            string mail = await Registered("Secret-1");
            Account account = Data.AccountByMail(mail);
            lock (Data.Lock)
                account.FavsOf(Live).Add(206);
            Stored(101);
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Tap("signin_iv");
            Device.Type("emailEditText", mail);
            Device.Type("passwordEditText", "Secret-1");

            Device.Tap("signInButton");
            Device.Menu("Favs");

            // After login both lists hold 101 and 206, and no guest rows are left on the phone.
            Assert.Equal(new[] { 101, 206 }, account.FavsOf(Live).OrderBy(b => b));
            Assert.Equal(new[] { 101, 206 }, LocalFavs(account.Id).OrderBy(b => b));
            Assert.Empty(LocalFavs(null));
            Assert.Equal(new[] { "101", "206" }, Rows().Select(r => r.Item1).OrderBy(b => b));
        }

        [Fact]
        public void FollowingShowsATileForEachFavourite()
        {
            Server.Runner r = Live.Runner(101);
            Stored(101);
            app.Start();
            Device.Item("rvEvts", 0);

            Device.Menu("Following");

            Assert.IsType<FollowingFragment>(((MainEvtActivity)Device.Current).presentedFragment);
            Assert.Equal(r.First + " " + r.Last, Text("runnerNameTextView"));
            Assert.Null(Device.Find("following_errorView"));
        }

        [Fact]
        public void FollowingWithoutFavouritesLeadsToTheFavouritesScreen()
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Menu("Following");
            Assert.Equal("No favourite runners", Text("error_view_title"));

            // The error view's action button switches the event screen to the favourites fragment.
            Device.Tap("error_view_button_action");

            Assert.IsType<FavFragment>(((MainEvtActivity)Device.Current).presentedFragment);
        }
    }
}
