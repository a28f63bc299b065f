/*
 * Holds the views of the home row layout, looked up once per holder so the adapter can show, hide
 * and fill each section without searching again. The constructor also connects the search field,
 * the premium button, the more-favorites button and the more-ranking button to the callbacks it is
 * given, so clicks and editor actions reach the adapter.
 */
using System;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class HomeViewHolder : RecyclerView.ViewHolder
    {
        /// <summary>
        /// Partner logo section, shown only in the last row.
        /// </summary>
        public LinearLayout PartenLinearLayout { get; private set; }
        public ImageView PartenImageView { get; private set; }
        public LinearLayout SearchBarLinearLayout { get; private set; }
        public EditText SearchEditText { get; private set; }
        /// <summary>
        /// One view per tile kind; when binding a tile row, the adapter shows at most one of these
        /// sections.
        /// </summary>
        public RaceTileView RaceTileView { get; private set; }
        public RunnerTileView RunnerTileView { get; private set; }
        public CardView FavsOverviewCardView { get; private set; }
        public CardView RankingCardView { get; private set; }
        public CardView AboutPremiumCardView { get; private set; }
        public LinearLayout FavsOverviewLinearLayout { get; private set; }
        /// <summary>
        /// The adapter fills this with favorite rows built in code.
        /// </summary>
        public LinearLayout FavsInfosOverviewLinearLayout { get; private set; }
        public LinearLayout LoadingFavsOverviewLinearLayout { get; private set; }
        public Button MoreFavoritesButton { get; private set; }
        public TextView FavsOverviewInfosTextView { get; private set; }
        public RelativeLayout RankingRelativeLayout { get; private set; }
        /// <summary>
        /// The adapter fills this with leader rows built in code.
        /// </summary>
        public LinearLayout RankingContentLinearLayout { get; private set; }
        public TextView RankingTitleTextView { get; private set; }
        public TextView RankingCategoryTextView { get; private set; }
        public Button MoreRankingButton { get; private set; }
        public Button MoreAboutPremiumBtn { get; private set; }

        /// <summary>
        /// Events are attached right after each lookup, so every control that gets a handler must
        /// exist in the inflated layout, or subscribing to it throws.
        /// </summary>
        public HomeViewHolder(View itemView, Action<string> search, Action<int> moreRunner, Action moreFavs,
           Action<int> moreRanking, Action<int> goToRoutes, Action moreAdAction) : base(itemView)
        {
            PartenLinearLayout = itemView.FindViewById<LinearLayout>(Resource.Id.PartenLinearLayout);
            PartenImageView = itemView.FindViewById<ImageView>(Resource.Id.PartenImageView);

            RaceTileView = itemView.FindViewById<RaceTileView>(Resource.Id.RaceTileView);
            RunnerTileView = itemView.FindViewById<RunnerTileView>(Resource.Id.RunnerTileView);
            FavsOverviewCardView = itemView.FindViewById<CardView>(Resource.Id.FavsOverviewCardView);
            RankingCardView = itemView.FindViewById<CardView>(Resource.Id.RankingCardView);
            AboutPremiumCardView = itemView.FindViewById<CardView>(Resource.Id.AboutPremiumCardView);

            SearchBarLinearLayout = itemView.FindViewById<LinearLayout>(Resource.Id.SearchBarLinearLayout);
            SearchEditText = itemView.FindViewById<EditText>(Resource.Id.SearchEditText);

            // Any editor action on the field, such as the keyboard's action key, passes the
            // field's current text to the search callback.
            SearchEditText.EditorAction += (sender, e) =>
            {
                search(SearchEditText.Text);
            };

            MoreAboutPremiumBtn = itemView.FindViewById<Button>(Resource.Id.MoreAboutPremiumBtn);
            // The premium and favorites callbacks take no position, so these clicks carry no row
            // information.
            MoreAboutPremiumBtn.Click += (sender, e) =>
            {
                moreAdAction();
            };

            FavsOverviewLinearLayout = itemView.FindViewById<LinearLayout>(Resource.Id.FavsOverviewLinearLayout);
            FavsInfosOverviewLinearLayout = itemView.FindViewById<LinearLayout>(Resource.Id.FavsInfosOverviewLinearLayout);
            LoadingFavsOverviewLinearLayout = itemView.FindViewById<LinearLayout>(Resource.Id.LoadingFavsOverviewLinearLayout);
            MoreFavoritesButton = itemView.FindViewById<Button>(Resource.Id.MoreFavoritesButton);
            FavsOverviewInfosTextView = itemView.FindViewById<TextView>(Resource.Id.FavsOverviewInfosTextView);

            MoreFavoritesButton.Click += (sender, e) =>
            {
                moreFavs();
            };


            RankingRelativeLayout = itemView.FindViewById<RelativeLayout>(Resource.Id.RankingRelativeLayout);
            RankingContentLinearLayout = itemView.FindViewById<LinearLayout>(Resource.Id.RankingContentLinearLayout);
            RankingTitleTextView = itemView.FindViewById<TextView>(Resource.Id.RankingTitleTextView);
            RankingCategoryTextView = itemView.FindViewById<TextView>(Resource.Id.RankingCategoryTextView);

            MoreRankingButton = itemView.FindViewById<Button>(Resource.Id.MoreRankingButton);
            MoreRankingButton.Click += (sender, e) =>
            {
                // AdapterPosition is read at click time, so a recycled holder reports the row it
                // currently shows; the adapter subtracts one from it to reach the tile.
                moreRanking(AdapterPosition);
            };
        }
    }
}
