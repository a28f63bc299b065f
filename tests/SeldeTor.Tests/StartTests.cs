/*
 * Drives the app's start and the choice of an event, checking which screen opens, the saved
 * preferences, and the error and off-line states. Several tests start the app, stop it and start
 * it again, so the second start runs on what the first one stored. WithData takes a copy of the
 * server's event list and version table under Data.Lock, applies a change, runs the steps, and
 * restores both in a finally block so the next test sees the usual data. Request counting goes
 * through app.Server.Log, which is reset afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Host;
using SeldeTor.Droid;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // Starting the app and choosing an event, through the app's own screens on the Android stand-in, against the web
    // services' stand-in.
    [Collection("Server")]
    public class StartTests : AppTest
    {
        public StartTests(ServerFixture fixture) : base(fixture)
        {
        }

        // Runs the steps with the server's data changed, then puts the data back.
        void WithData(Action change, Action steps)
        {
            List<Event> events;
            Dictionary<string, string> versions;
            lock (Data.Lock)
            {
                // The event list is copied because restoring clears Data.Events. Versions is
                // copied into a new dictionary because a change may edit the existing one in
                // place, as the version test does.
                events = Data.Events.ToList();
                versions = new Dictionary<string, string>(Data.Versions);
                // The change runs inside the same lock as the copy, so no request sees data that
                // is only half changed.
                change();
            }
            try
            {
                steps();
            }
            finally
            {
                lock (Data.Lock)
                {
                    // Refills the existing list rather than replacing it, while Versions is
                    // swapped for the saved copy.
                    Data.Events.Clear();
                    Data.Events.AddRange(events);
                    Data.Versions = versions;
                }
            }
        }

        // Off line the login cannot be checked: the one saved at the last start is kept.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task StartLogsTheSavedUserInAgainAndReopensTheRememberedEvent(bool online)
        {
            string mail = await Registered("Secret-1");
            app.Start();
            // Choosing the event on this first start is what makes the app remember it for the
            // next start.
            Device.Item("rvEvts", 0);
            Device.Stop();
            // The saved login is written while the app is stopped, so the next start has to check
            // it.
            SaveLogin(mail, "Secret-1");
            if (!online)
            {
                // The off-line case needs an extra on-line start, so that a start has already
                // saved this user before the connection is cut.
                app.Start();
                Device.Stop();
                Device.Online = false;
            }

            app.Start();

            Assert.IsType<MainEvtActivity>(Device.Current);
            Assert.Equal(Live.Name, ((Android.Widget.TextView)Device.Find("evt_name_tv")).Text);
            Assert.Equal(mail, TestStore.Database.GetUser().Email);
            Assert.NotNull(Device.Find("account_iv"));
            Assert.Null(Device.Find("signin_iv"));
            // The logged-in state must also be kept in the isLogged preference.
            Assert.True(app.Prefs.GetBoolean("isLogged", false));
        }

        [Fact]
        public void StartForgetsALoginTheServerRefusesAndOpensTheEventList()
        {
            SaveLogin("anna.martin@example.org", "wrong");

            app.Start();

            Assert.IsType<EvtChoice>(Device.Current);
            Assert.False(app.Prefs.GetBoolean("isLogged", true));
            // A refused login is saved as the text "null", not removed or emptied.
            Assert.Equal("null", app.Prefs.GetString("login", ""));
        }

        [Fact]
        public void StartOpensTheEventListWhenTheRememberedEventIsNoLongerLive()
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Stop();
            // Only the restart runs without the live event; the event list is back afterwards.
            WithData(() => Data.Events.Remove(Live), () =>
            {
                app.Start();

                Assert.IsType<EvtChoice>(Device.Current);
            });
        }

        [Fact]
        public void ChoosingALiveEventRemembersItSubscribesItsTopicAndOpensItsHome()
        {
            app.Start();
            string screen = Device.Screen();
            Assert.StartsWith("EvtChoice\n", screen);
            Assert.Contains("evtsListLogo TextView \"" + Live.Name + "\"", screen);
            Assert.Contains("evtsListDescr TextView \"" + Live.Url + "\"", screen);
            // No demo event may appear in the list.
            Assert.DoesNotContain("Demo", screen);

            Device.Item("rvEvts", 0);

            MainEvtActivity main = Assert.IsType<MainEvtActivity>(Device.Current);
            Assert.IsType<HomeFragmentv2>(main.presentedFragment);
            // Choosing a live event saves its code, its date and rememberEvt true.
            Assert.Equal(("alpitrail", Live.Date, true), (app.Prefs.GetString("evt", ""), app.Prefs.GetString("evtDate", ""), app.Prefs.GetBoolean("rememberEvt", false)));
            // The topic preference is keyed by event and year, and its value also holds the year.
            Assert.Equal("droid_alpitrail_" + Live.Year + "_en", app.Prefs.GetString("alpitrail_topic_" + Live.Year, ""));
        }

        [Fact]
        public void PullingTheListOffLineShowsTheLastUpdateAndOnLineHidesIt()
        {
            app.Start();
            // The first, on-line start saves the time of the last list update, which the banner
            // later shows when off line.
            string updated = app.Prefs.GetString("lastUpdateEvts", "");

            Device.Online = false;
            Device.Pull("refresh_evt_choice");

            Assert.Equal("Last update : " + updated, ((Android.Widget.TextView)Device.Find("connectBannerText")).Text);
            Assert.NotNull(Device.Find("evtsListLogo"));

            Device.Online = true;
            Device.Pull("refresh_evt_choice");

            Assert.Null(Device.Find("connectBanner"));
            Assert.NotNull(Device.Find("evtsListLogo"));
        }

        // Off line with nothing stored the list cannot load; on line with no live event it is empty.
        [Theory]
        [InlineData(false, "No connection", "Check your connection")]
        [InlineData(true, "Nothing to show yet", "No event available")]
        public void AnEventListThatCannotLoadShowsTheErrorViewAndRetryLoadsIt(bool online, string title, string subtitle)
        {
            // Removes every event that is not a past one, so the on-line case has nothing to list.
            WithData(() => Data.Events.RemoveAll(e => !e.Histo), () =>
            {
                Device.Online = online;
                app.Start();
                Assert.Equal(title, ((Android.Widget.TextView)Device.Find("error_view_title")).Text);
                Assert.StartsWith(subtitle, ((Android.Widget.TextView)Device.Find("error_view_subtitle")).Text);
                Assert.Null(Device.Find("evtsLayout"));
                // The past-events button stays usable even when the list fails.
                Assert.NotNull(Device.Find("evtChoiceHistoButton"));
            });
            Device.Online = true;
            int loads = 0;
            // Counts list requests only while the retry runs. Interlocked is used because the
            // callback may run on the server's threads.
            app.Server.Log = line => { if (line.Contains("mode=LTFFGetEvts")) Interlocked.Increment(ref loads); };

            try
            {
                Device.Tap("error_view_button_action");
            }
            finally
            {
                // Unhooks the counter so later requests are not counted.
                app.Server.Log = null;
            }

            // One tap loads the list once.
            Assert.Equal(1, loads);
            Assert.Null(Device.Find("errorViewEvtChoice"));
            Assert.Equal(Live.Name, ((Android.Widget.TextView)Device.Find("evtsListLogo")).Text);
        }

        [Fact]
        public void ChoosingAPastEditionByNameOpensThatYear()
        {
            Event past = Data.Events.Single(e => e.Histo);
            app.Start();
            Device.Tap("evtChoiceHistoButton");
            Assert.IsType<EvtChoiceHisto>(Device.Current);
            Assert.Equal(past.Name, ((Android.Widget.TextView)Device.Find("evtsListLogo")).Text);

            Device.Menu("action_search");
            // "Ultra" matches no past event's name, so the list goes empty.
            Device.Type("action_search", "Ultra");
            Assert.Null(Device.Find("evtsListLogo"));
            // A six-letter piece from inside the name is enough to match; the name must be at
            // least eight characters long.
            Device.Type("action_search", past.Name.Substring(2, 6));
            Device.Item("rvEvts", 0);
            // The dialog lists the event's one year, already checked.
            Assert.Contains("dialog AlertDialog \"" + past.Name + "\"\n  [0] \"" + past.Year + "\" [x]", Device.Screen());
            Device.Dialog("positive");

            Assert.IsType<MainEvtActivity>(Device.Current);
            // A past edition is saved with the date Year-00-00 and with rememberEvt false.
            Assert.Equal(("alpitrail", past.Year + "-00-00", false), (app.Prefs.GetString("evt", ""), app.Prefs.GetString("evtDate", ""), app.Prefs.GetBoolean("rememberEvt", true)));
            Assert.Equal(past.Name, ((Android.Widget.TextView)Device.Find("evt_name_tv")).Text);
        }

        // Off line with nothing stored the past events cannot load; a search then has nothing to filter.
        [Fact]
        public void SearchingPastEventsThatCouldNotLoadKeepsTheLoadingError()
        {
            Device.Online = false;
            app.Start();
            Device.Tap("evtChoiceHistoButton");
            Assert.NotNull(Device.Find("llLoadingError"));

            Device.Menu("action_search");
            Device.Type("action_search", "Ultra");

            // The filter must not crash when it has no list to work on.
            Assert.DoesNotContain("crash ", Device.Screen());
            Assert.NotNull(Device.Find("llLoadingError"));
        }

        // A newer major, or a newer minor of the same major, than the manifest's 4.0 asks for an update.
        [Theory]
        [InlineData("4.1", true)]
        [InlineData("5.0", true)]
        [InlineData("4.0.9", false)]
        [InlineData("3.9", false)]
        public void ANewerVersionOnTheServerAsksForAnUpdate(string latest, bool asked)
        {
            // The server's latest Android version is set for this one start. 4.1 and 5.0 ask for
            // an update, while the patch-only 4.0.9 and the older 3.9 do not.
            WithData(() => Data.Versions["DROID"] = latest, () =>
            {
                app.Start();

                Assert.Equal(asked, Device.Current is AppNeedUpdate);
            });
        }
    }
}
