using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Host;
using Android.Widget;
using SeldeTor.Droid;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // The organiser's information and the live feed, menu entries of the event screen, through the app's own screens
    // on the Android stand-in, against the web services' stand-in.
    [Collection("Server")]
    public class InformationTests : AppTest
    {
        public InformationTests(ServerFixture fixture) : base(fixture)
        {
        }

        void OpenLive()
        {
            app.Start();
            Device.Item("rvEvts", 0);
        }

        // The widget the event gives in this language: title, subtitle and its text without the markup.
        (string, string, string) Widget(string lg)
        {
            Dictionary<string, object> w = Live.Widgets.Single(i => i["lg"].ToString() == lg);
            return (w["titre"].ToString(), w["sstitre"].ToString(), Regex.Replace(w["texte"].ToString(), "<[^>]*>", ""));
        }

        [Fact]
        public void InformationShowsTheWidgetsInTheDeviceLanguage()
        {
            OpenLive();

            Device.Menu("Informations");

            Assert.IsType<GeneralInformationsFragment>(((MainEvtActivity)Device.Current).presentedFragment);
            Assert.Equal(Widget("en"), (Text("general_info_title_TV"), Text("general_info_subtitle_TV"), Text("general_info_content_TV")));
            Assert.Equal("EN", Text("general_infos_language_TV"));
            Assert.Null(Device.Find("general_infos_errorView"));
        }

        // The information comes in every language at once: another language shows its own widgets, or none.
        [Theory]
        [InlineData(0, "fr")]
        [InlineData(2, null)]
        public void AnotherLanguageShowsItsWidgetsOrNothingYet(int choice, string lg)
        {
            OpenLive();
            Device.Menu("Informations");

            Device.Tap("general_infos_language_BTN");
            Device.Item("rg", choice);
            Device.Tap("selectLanguageBtn");

            Assert.Equal(Live.Languages[choice].ToUpper(), Text("general_infos_language_TV"));
            if (lg != null)
                Assert.Equal(Widget(lg).Item1, Text("general_info_title_TV"));
            else
            {
                Assert.Null(Device.Find("general_info_title_TV"));
                Assert.Equal("Nothing to show yet", Text("error_view_title"));
            }
        }

        // An event without the device's language (English): the dialog opens with none checked and waits for one.
        [Fact]
        public void WithNoLanguageCheckedTheDialogWaitsForOne()
        {
            lock (Data.Lock)
                Live.Languages.Remove("en");
            try
            {
                OpenLive();
                Device.Menu("Informations");

                Device.Tap("general_infos_language_BTN");
                Device.Tap("selectLanguageBtn");
                Assert.DoesNotContain("crash ", Device.Screen());
                Device.Item("rg", 1);
                Device.Tap("selectLanguageBtn");

                Assert.Equal("DE", Text("general_infos_language_TV"));
            }
            finally
            {
                lock (Data.Lock)
                    Live.Languages.Insert(1, "en");
            }
        }

        [Fact]
        public void InformationOffLineShowsNoConnectionAndRetryLoadsIt()
        {
            OpenLive();
            Device.Online = false;

            Device.Menu("Informations");
            Assert.Equal("No connection", Text("error_view_title"));
            Assert.Null(Device.Find("general_infos_language_LL"));

            Device.Online = true;
            Device.Tap("error_view_button_action");

            Assert.Equal(Widget("en").Item1, Text("general_info_title_TV"));
            Assert.Null(Device.Find("general_infos_errorView"));
        }

        // From a Sunday evening start the passages run past midnight: each race under way has a header, then its leaders
        // with the latest passage first, Monday's before Sunday's.
        [Fact]
        public void TheLiveFeedListsEachRaceUnderWayWithItsLatestPassagesFirstAndARowOpensTheRunner()
        {
            DateTime start = Live.StartTime, now = Live.Now;
            DateTime sunday = now.Date.AddDays(-(int)now.DayOfWeek).AddHours(18);
            List<string> feed = new List<string>();
            lock (Data.Lock)
            {
                Live.StartTime = sunday > now ? sunday.AddDays(-7) : sunday;
                foreach (Server.Race race in Live.Races.Where(r => r.Launched && !r.Finished))
                {
                    feed.Add(race.Title);
                    feed.AddRange(race.Ranking().OrderByDescending(r => r.PassTime(r.LastPt)).Select(r => r.First + " " + r.Last + " - " + r.Bib));
                }
            }
            try
            {
                OpenLive();

                Device.Menu("Livefeed");

                Assert.Equal(feed, Regex.Matches(Device.Screen(), "(tvHeader|nameRun) TextView \"(.*)\"").Select(m => m.Groups[2].Value));
                Assert.Contains(" - Monday ", Text("lastPointRun"));
                Device.Item("live_feed_RV", 0);
                Assert.IsType<MainEvtActivity>(Device.Current);
                Device.Item("live_feed_RV", 1);
                Assert.IsType<RunnerInfos>(Device.Current);
                Assert.Equal(feed[1].Split(" - ")[1], Device.Current.Intent.GetIntExtra("doss", 0).ToString());
            }
            finally
            {
                lock (Data.Lock)
                    Live.StartTime = start;
            }
        }

        // Off line the feed shows what the last visit stored; with nothing stored it has nothing under way to show.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheLiveFeedOffLineShowsTheStoredLeadersOrNothingUnderWay(bool visited)
        {
            OpenLive();
            if (visited)
                Device.Menu("Livefeed");
            Device.Menu("Home");
            Device.Online = false;

            Device.Menu("Livefeed");

            Assert.Equal(visited, Device.Find("nameRun") != null);
            Assert.Equal(!visited, Device.Find("live_feed_errorView") != null);
        }
    }
}
