/*
 * Builds a tile that lists the user's favourite runners for the current event, one row each with
 * the runner's name and Doss, their latest recorded passage and their ranking. Init inflates the
 * tile layout and wires its button, and must run before SetUp fills the list or GetView returns
 * the inflated view. That view is created without a parent, so the caller has to attach it. Each
 * row's passages come from the shared database, looked up by the activity's event id and the
 * runner's Doss, and the button opens the full favourites screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using static Android.Support.V4.View.ViewPager;
using Java.Lang;
using Android.Gms.Tasks;

namespace SeldeTor.Droid
{
    public class FavTileView : LinearLayout
    {
        /// <summary>
        /// Root of the inflated tile, null until Init runs; this view, not the FavTileView itself,
        /// holds all the content.
        /// </summary>
        private View v;
        /// <summary>
        /// Null when the context passed in is not a MainEvtActivity, and Init then fails on its
        /// first use.
        /// </summary>
        MainEvtActivity activity;

        /// <summary>
        /// A single params instance is shared by every full-width child the tile creates.
        /// </summary>
        private LinearLayout.LayoutParams fullWidthLinearLayoutParameters;

        private TextView favsOverviewInfosTextView;
        private LinearLayout favsInfosOverviewLinearLayout;
        private Button moreFavsBtn;

        public FavTileView(Context act) : base(act)
        {
            activity = act as MainEvtActivity;
        }

        /// <summary>
        /// Must be called once before SetUp and GetView, since both rely on the fields it fills.
        /// </summary>
        internal void Init()
        {
            fullWidthLinearLayoutParameters = new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);

            // Inflated with no parent, so the view stays unattached until the caller adds it.
            v = (activity.LayoutInflater.Inflate(Resource.Layout.fav_tile_layout, null, false));

            favsOverviewInfosTextView = v.FindViewById<TextView>(Resource.Id.favsOverviewInfos_TextView);
            favsInfosOverviewLinearLayout = v.FindViewById<LinearLayout>(Resource.Id.favsInfosOverview_LinearLayout);
            moreFavsBtn = v.FindViewById<Button>(Resource.Id.moreFavsBtn);
            moreFavsBtn.Click += MoreFavs;
        }

        /// <summary>
        /// Favourites are shown in list order, and each call appends rows to the existing
        /// container.
        /// </summary>
        public void SetUp(List<Runner> favs)
        {
            // An empty list shows the no-favourite heading and a single centred placeholder.
            if (favs.Count == 0)
            {
                favsOverviewInfosTextView.Text = activity.GetString(Resource.String.noFavoriteText);
                TextView noFavsTextView = new TextView(activity)
                {
                    LayoutParameters = fullWidthLinearLayoutParameters,
                    Text = activity.GetString(Resource.String.nodata),
                    Gravity = GravityFlags.Center
                };
                favsInfosOverviewLinearLayout.AddView(noFavsTextView);
            }
            else
            {


                favsOverviewInfosTextView.Text = activity.GetString(Resource.String.loadingNextTimesFav);
                int cpt = 0;
                foreach (Runner r in favs)
                {
                    // cpt counts rows already added and is checked before adding, so at most 11
                    // runners are shown: rows for cpt 0 through 10, then the break at 11.
                    if (cpt > 10) break;

                    List<Point> points = DroidServiceProvider.Instance.Database.GetPoints(activity.Evt.EvtId, r.Doss).ToList();
                    // Picks the latest real passage, the last point not flagged isPrev that has a
                    // Tps value, or null when none qualifies.
                    Point last = points.LastOrDefault((el) => { return !el.isPrev && el.Tps != null; });

                    LinearLayout mainlinearlayout = new LinearLayout(activity)
                    {
                        LayoutParameters = fullWidthLinearLayoutParameters,
                        Orientation = Orientation.Horizontal
                    };
                    // Zero width with weights .85 and .15 splits the row between the name column
                    // and the ranking column.
                    LinearLayout.LayoutParams LeftColumnLayoutParameters = new LinearLayout.LayoutParams(0, LayoutParams.WrapContent)
                    {
                        Weight = .85f
                    };
                    LinearLayout LeftLinearLayout = new LinearLayout(activity)
                    {
                        LayoutParameters = LeftColumnLayoutParameters,
                        Orientation = Orientation.Vertical
                    };

                    LinearLayout.LayoutParams RightColumnLayoutParameters = new LinearLayout.LayoutParams(0, LayoutParams.WrapContent)
                    {
                        Weight = .15f
                    };
                    LinearLayout RightLinearLayout = new LinearLayout(activity)
                    {
                        LayoutParameters = RightColumnLayoutParameters,
                        Orientation = Orientation.Vertical
                    };

                    mainlinearlayout.AddView(LeftLinearLayout);
                    mainlinearlayout.AddView(RightLinearLayout);


                    TextView runnerInfoTextView = new TextView(activity)
                    {
                        LayoutParameters = fullWidthLinearLayoutParameters,
                        TextSize = 13,
                        Text = $"{r.FirstName} {r.LastName} - {r.Doss}"
                    };
                    runnerInfoTextView.SetTypeface(Typeface.Default, TypefaceStyle.Bold);
                    LeftLinearLayout.AddView(runnerInfoTextView);

                    // Day names are indexed with Day - 1, so a point's Day must be 1 to 7, with 1
                    // mapping to Monday and 7 to Sunday.
                    string[] dateStr = { activity.Resources.GetString(Resource.String.MondayNameText), activity.Resources.GetString(Resource.String.TuesdayNameText), activity.Resources.GetString(Resource.String.WendesdayNameText), activity.Resources.GetString(Resource.String.ThursdayNameText), activity.Resources.GetString(Resource.String.FridayNameText), activity.Resources.GetString(Resource.String.SaturdayNameText), activity.Resources.GetString(Resource.String.SundayNameText) };
                    // For example, a point with Day 6 and Pass "14:32" shows its Name, then the
                    // Saturday name, then "14:32".
                    if (points.Count != 0 && last != null)
                    {
                        LeftLinearLayout.AddView(new TextView(activity)
                        {
                            LayoutParameters = fullWidthLinearLayoutParameters,
                            Text = last.Name + " - " + dateStr[last.Day - 1] + " " + last.Pass
                        });
                    }


                    TextView runnerClt = new TextView(activity)
                    {
                        LayoutParameters = fullWidthLinearLayoutParameters
                    };
                    // A runner Clt of 0 falls back to the latest passage's Clt, so "12" shows as
                    // "12°" and "-" or no value shows as "-". Any other runner Clt, such as 5,
                    // shows as "5°".
                    if (r.Clt == 0)
                    {
                        if (last != null && last.Clt != null)
                            runnerClt.Text = last.Clt == "-" ? "-" : last.Clt + "°";
                        else
                            runnerClt.Text = "-";
                    }
                    else
                        runnerClt.Text = r.Clt.ToString() + "°";
                    RightLinearLayout.AddView(runnerClt);


                    favsInfosOverviewLinearLayout.AddView(mainlinearlayout);

                    cpt++;
                }
            }
        }

        void MoreFavs(object sender, EventArgs e)
        {
            // Replaces the main container's content with the full favourites list and records it
            // on the back stack under "Home", so Back returns here.
            activity.SupportFragmentManager.BeginTransaction().Replace(Resource.Id.main_fl, new FavFragment()).AddToBackStack("Home").Commit();
        }

        internal View GetView()
        {
            return v;
        }
    }
}
