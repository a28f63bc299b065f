/*
 * Tests for the event's webcam and web TV screens: each starts the app, opens the first event of
 * the list, goes to a menu entry and compares the views found on the device screen with the
 * server's data for the live event. Several tests change that shared data first (on-air flags,
 * race points, the web TV list) under Data.Lock. They put it back in finally blocks, so a failed
 * assertion does not leave it changed for the later tests of the same collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using SeldeTor.Droid;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // The event's webcams and web TV, through the app's own screens on the Android stand-in, against the web services'
    // stand-in (and its video service's on-air check).
    [Collection("Server")]
    public class VideoTests : AppTest
    {
        public VideoTests(ServerFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// The page content given to the web view, which the tests search for the embedded stream's
        /// src attribute.
        /// </summary>
        static string Page(string id)
        {
            return ((WebView)Device.Find(id)).Data;
        }

        // Runs the steps with these streams of the live event on or off air, then puts them back.
        void OnAir(IEnumerable<Server.Live> streams, bool onAir, Action steps)
        {
            // Each stream's own previous flag is kept, so the restore puts back mixed states:
            // streams at true and false, set to false, return to true and false, not all to true.
            List<(Server.Live, bool)> was;
            lock (Data.Lock)
            {
                was = streams.Select(s => (s, s.OnAir)).ToList();
                was.ForEach(s => s.Item1.OnAir = onAir);
            }
            try
            {
                steps();
            }
            finally
            {
                lock (Data.Lock)
                    was.ForEach(s => s.Item1.OnAir = s.Item2);
            }
        }

        /// <summary>
        /// Opens the first event of the list, then the named menu entry.
        /// </summary>
        void OpenLive(string destination)
        {
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Menu(destination);
        }

        [Fact]
        public void TheWebcamsShowTheStreamsOnAirTitledByTheirPointAndOneOpensFullScreen()
        {
            // The expected rows: the webcams on air in server order, keeping only the first of
            // several sharing an Id.
            List<Server.Live> shown = Live.Webcams.Where(w => w.OnAir).GroupBy(w => w.Id).Select(g => g.First()).ToList();

            OpenLive("Webcams");

            ViewGroup webcams = (ViewGroup)Device.Find("webcamsLL");
            // Each expected title is the name of the first point, over all races, whose Id is the
            // webcam's Pt; each shown row gives its title and the video id cut from its embed
            // page, between "/video/" and the next quote.
            Assert.Equal(shown.Select(w => Live.Races.SelectMany(r => r.Pts).First(p => p.Id == w.Pt).N + " " + w.Id),
                Enumerable.Range(0, webcams.ChildCount).Select(webcams.GetChildAt)
                    .Select(v => v.FindViewById<TextView>(Resource.Id.tv_title).Text + " " + v.FindViewById<WebView>(Resource.Id.web_view).Data.Split("/video/")[1].Split('"')[0]));
            Assert.Equal(ViewStates.Visible, webcams.GetChildAt(0).FindViewById<WebView>(Resource.Id.web_view).Visibility);

            // The tap goes to the first row's player, as the full-screen page must embed shown[0].
            Device.Tap("web_view");

            Assert.IsType<FullScreenVideoActivity>(Device.Current);
            Assert.Contains("src=\"https://www.dailymotion.com/embed/video/" + shown[0].Id + "\"", Page("fullscreenVideoWebView"));
            Device.Tap("closeIV");
            Assert.IsType<WebcamsFragment>(Assert.IsType<MainEvtActivity>(Device.Current).presentedFragment);
        }

        // An event opened before its points were published has none stored: the webcams fetch them for their titles.
        [Fact]
        public void TheWebcamsOfAnEventOpenedBeforeItsPointsWerePublishedFetchThemForTheirTitles()
        {
            // Read before the points are emptied, so the order and point Ids match the restored
            // data.
            List<Server.Live> shown = Live.Webcams.Where(w => w.OnAir).GroupBy(w => w.Id).Select(g => g.First()).ToList();
            List<List<Pt>> pts;
            lock (Data.Lock)
            {
                pts = Live.Races.Select(r => r.Pts).ToList();
                // With no points served, the first visit to the event stores none.
                Live.Races.ForEach(r => r.Pts = new List<Pt>());
            }
            try
            {
                app.Start();
                Device.Item("rvEvts", 0);
            }
            finally
            {
                // Restored by race index before the Webcams menu, so the titles can only come from
                // points the webcams screen fetches itself.
                lock (Data.Lock)
                    for (int i = 0; i < pts.Count; i++)
                        Live.Races[i].Pts = pts[i];
            }

            Device.Menu("Webcams");

            ViewGroup webcams = (ViewGroup)Device.Find("webcamsLL");
            Assert.Equal(shown.Select(w => Live.Races.SelectMany(r => r.Pts).First(p => p.Id == w.Pt).N),
                Enumerable.Range(0, webcams.ChildCount).Select(i => webcams.GetChildAt(i).FindViewById<TextView>(Resource.Id.tv_title).Text));
        }

        // Off line the screen asks to try again; with no stream on air it says so.
        [Theory]
        [InlineData(false, "noConnectionLL")]
        [InlineData(true, "offlineStreamsLL")]
        public void WebcamsThatCannotShowSayWhy(bool online, string shown)
        {
            // Every webcam goes off air: on line the screen reports no stream on air, off line it
            // asks to connect; the stream list is absent either way.
            OnAir(Live.Webcams, false, () =>
            {
                app.Start();
                Device.Item("rvEvts", 0);
                Device.Online = online;
                Device.Menu("Webcams");

                Assert.NotNull(Device.Find(shown));
                Assert.Null(Device.Find("scrollView"));
            });
        }

        // The user's language (English here) when its stream is on air, else the first one; the picker lists the
        // streams on air and switches to the one chosen.
        [Theory]
        [InlineData(true, "EN", "FR EN DE")]
        [InlineData(false, "FR", "FR DE")]
        public void TheWebTVPlaysTheStreamInTheUsersLanguageAndThePickerSwitchesIt(bool englishOnAir, string played, string languages)
        {
            // Only the English streams change, so French stays first on air when English is off.
            OnAir(Live.WebTv.Where(s => s.Lg == "en"), englishOnAir, () =>
            {
                OpenLive("WebTV");

                Assert.Equal(played, Text("selectedLanguageTV"));
                Assert.Contains("src=\"" + Live.WebTv.Single(s => s.Lg == played.ToLower()).Url + "\"", Page("webtvWV"));
                Device.Tap("editLanguageBtn");
                string[] listed = languages.Split(' ');
                // The dialog lists one line per language, the played one marked; with English off
                // air: "  [0] \"FR\" [x]", "  [1] \"DE\", then "  positive".
                Assert.Contains(string.Concat(listed.Select((l, i) => "  [" + i + "] \"" + l + "\"" + (l == played ? " [x]" : "") + "\n")) + "  positive", Device.Screen());
                // The last entry is DE in both cases, which the next assertions expect.
                Device.Item("dialog", listed.Length - 1);
                Device.Dialog("positive");

                Assert.Equal("DE", Text("selectedLanguageTV"));
                Assert.Contains("src=\"" + Live.WebTv.Single(s => s.Lg == "de").Url + "\"", Page("webtvWV"));
            });
        }

        // None when the service reports an error (no stream for the event), and off line none either.
        [Theory]
        [InlineData(true, "noStreamsOnlineLL")]
        [InlineData(false, "noInternetLL")]
        public void TheWebTVShowsNoStreamWhenTheServiceHasNoneOrIsOutOfReach(bool online, string shown)
        {
            // A copy is kept so the cleared list can be refilled in its order afterwards.
            List<Server.Live> streams = Live.WebTv.ToList();
            lock (Data.Lock)
                Live.WebTv.Clear();
            try
            {
                app.Start();
                Device.Item("rvEvts", 0);
                Device.Online = online;
                Device.Menu("WebTV");

                Assert.NotNull(Device.Find(shown));
                Assert.Null(Device.Find("webTVRL"));
                Assert.Null(Device.Find("languageRL"));
            }
            finally
            {
                lock (Data.Lock)
                    Live.WebTv.AddRange(streams);
            }
        }
    }
}
