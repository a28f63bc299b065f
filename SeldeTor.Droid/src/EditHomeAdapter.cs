/*
 * Supplies the two tile lists of the home-screen editor. EditHomeAdapter binds HomeTile objects to
 * card views, and EditHomeViewHolder forwards each card's action button tap as a position.
 * SimpleItemTouchHelperCallback and DragOnTouchListener together make reordering start only from a
 * card's reorder image. A touch-down there raises the adapter's Drag event. Each move the
 * ItemTouchHelper reports is then applied to the Tiles list through the Swap extension. The
 * adapter never adds or removes tiles itself; it reports taps through ItemClick and leaves list
 * changes to its subscriber.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Support.V4.Content;
using Android.Support.V7.Widget;
using Android.Support.V7.Widget.Helper;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Lets the enabled list be reordered vertically by explicit drag only, applying each move to
    /// the adapter and highlighting the dragged card.
    /// </summary>
    public class SimpleItemTouchHelperCallback : ItemTouchHelper.Callback
    {
        private EditHomeAdapter adapter;

        public SimpleItemTouchHelperCallback(EditHomeAdapter pAdapter)
        {
            adapter = pAdapter;
        }

        public override bool IsLongPressDragEnabled
        {
            // With long-press dragging off, drags begin only from an explicit StartDrag call.
            get { return false; }
        }

        public override bool IsItemViewSwipeEnabled
        {
            // With swiping off, the swipe flags below and the empty OnSwiped have no effect.
            get { return false; }
        }

        public override int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
        {
            // Only up and down drags are allowed, matching the vertical list.
            int dragFlags = ItemTouchHelper.Up | ItemTouchHelper.Down;
            int swipeFlags = ItemTouchHelper.Start | ItemTouchHelper.End;
            return MakeMovementFlags(dragFlags, swipeFlags);
        }

        public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target)
        {
            // The move is applied to the list at each step. Returning true tells the helper the
            // adapter now reflects it.
            adapter.OnItemMove(viewHolder.AdapterPosition, target.AdapterPosition);
            return true;
        }

        public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
        {
        }

        public override void OnSelectedChanged(RecyclerView.ViewHolder viewHolder, int actionState)
        {
            // The dragged card is highlighted whenever the state is not idle. The check compares
            // the exact type, so only an EditHomeViewHolder itself is matched.
            if ((actionState != ItemTouchHelper.ActionStateIdle) && viewHolder.GetType() == typeof(EditHomeViewHolder))
            {
                ((EditHomeViewHolder)viewHolder).ItemSelected();
            }
            base.OnSelectedChanged(viewHolder, actionState);
        }

        public override void ClearView(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
        {
            // Restores the normal card background once the drag or selection ends.
            if (viewHolder.GetType() == typeof(EditHomeViewHolder))
            {
                ((EditHomeViewHolder)viewHolder).ItemClear();
            }
            base.ClearView(recyclerView, viewHolder);
        }
    }

    public class EditHomeViewHolder : RecyclerView.ViewHolder
    {
        private readonly View mItemView;
        private readonly Context context;

        public TextView DescriptionTextView { get; private set; }
        public ImageView ReorderImageView { get; private set; }
        public ImageButton ActionButton { get; private set; }

        /// <summary>
        /// Holds the views of one card in the tile lists and reports action button taps as a
        /// position.
        /// </summary>
        public EditHomeViewHolder(View itemView, Action<int> actionClicked, Context pContext) : base(itemView)
        {
            mItemView = itemView;
            context = pContext;

            DescriptionTextView = itemView.FindViewById<TextView>(Resource.Id.textDescription);
            ReorderImageView = itemView.FindViewById<ImageView>(Resource.Id.reorderImageView);
            ActionButton = itemView.FindViewById<ImageButton>(Resource.Id.action_button);

            // AdapterPosition is read at tap time, so the reported position reflects any moves
            // made since the card was bound.
            ActionButton.Click += (sender, e) => actionClicked(AdapterPosition);
        }

        public void ItemSelected()
        {
            mItemView.SetBackgroundResource(Resource.Color.background_card_edit_home_selected);
        }

        public void ItemClear()
        {
            mItemView.SetBackgroundResource(Resource.Color.background_card_edit_home);
        }
    }

    public class EditHomeAdapter : RecyclerView.Adapter
    {
        public event EventHandler<int> ItemClick;
        public event EventHandler<RecyclerView.ViewHolder> Drag;

        private Activity activity;
        private readonly string type;
        public List<HomeTile> Tiles { get; private set; }
        private List<Race> races;
        private List<Runner> favs;

        /// <summary>
        /// Overwritten on every create and bind, so it only refers to the most recently handled
        /// holder.
        /// </summary>
        private EditHomeViewHolder vh;

        public EditHomeAdapter(Activity pActivity, string pType, List<HomeTile> pTiles, List<Race> pRaces, List<Runner> pFavs)
        {
            activity = pActivity;
            type = pType;
            Tiles = pTiles;
            races = pRaces;
            favs = pFavs;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // Every tile uses the same card layout; viewType is not used.
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.simple_list_card, parent, false);
            vh = new EditHomeViewHolder(itemView, OnActionClicked, activity);
            return vh;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            vh = holder as EditHomeViewHolder;
            // The label comes from lookups in races and favs. Race and ranking tiles look up their
            // race by id. A fav tile compares each runner's Doss, as a string, with its Bib, and a
            // Bib of "all" gets a generic label instead.
            switch (Tiles[position].Type)
            {
                case "race":
                    RaceTile raceTile = Tiles[position] as RaceTile;
                    Race currentRace = races.FirstOrDefault(r => r.Id == raceTile.RaceId);
                    vh.DescriptionTextView.Text = currentRace.Title + " " + activity.GetString(Resource.String.edit_home_tiles_race_description);
                    break;
                case "fav":
                    FavTile favTile = Tiles[position] as FavTile;
                    if (favTile.Bib == "all")
                    {
                        vh.DescriptionTextView.Text = activity.GetString(Resource.String.edit_home_tiles_all_fav_description);
                    }
                    else
                    {
                        Runner runner = favs.FirstOrDefault(f => f.Doss.ToString() == favTile.Bib);
                        vh.DescriptionTextView.Text = String.Format("{0} {1} - {2}", runner.FirstName, runner.LastName, runner.Doss);
                    }
                    break;
                case "ranking":
                    RankingTile rankingTile = Tiles[position] as RankingTile;
                    Race currentRaceRankingTile = races.FirstOrDefault(r => r.Id == rankingTile.Race);
                    // Category "scratch" shows the literal "Scratch"; any other category shows the
                    // records_scratch_female string.
                    string cat = rankingTile.Category == "scratch" ? "Scratch" : activity.GetString(Resource.String.records_scratch_female);
                    vh.DescriptionTextView.Text = currentRaceRankingTile.Title + " " + activity.GetString(Resource.String.tiles_ranking_label) + " - " + cat;
                    break;
                default:
                    break;
            }
            // Enabled tiles get a check icon and a visible drag handle with a fresh touch
            // listener. Any other list type gets a red cross and a hidden handle. Both branches
            // set the handle's visibility, so recycled holders never keep the wrong state.
            if (type == "enabled")
            {
                vh.ActionButton.SetImageResource(Resource.Drawable.ic_mark_selected);
                vh.ActionButton.SetColorFilter(new global::Android.Graphics.Color(ContextCompat.GetColor(activity, Resource.Color.main_black)), PorterDuff.Mode.SrcIn);
                vh.ReorderImageView.SetColorFilter(new global::Android.Graphics.Color(ContextCompat.GetColor(activity, Resource.Color.main_grey_op4)), PorterDuff.Mode.SrcIn);
                vh.ReorderImageView.Visibility = ViewStates.Visible;
                vh.ReorderImageView.SetOnTouchListener(new DragOnTouchListener(this, vh));
            }
            else
            {
                vh.ActionButton.SetImageResource(Resource.Drawable.ic_cross_mark);
                vh.ActionButton.SetColorFilter(new global::Android.Graphics.Color(ContextCompat.GetColor(activity, Resource.Color.main_red)), PorterDuff.Mode.SrcIn);
                vh.ReorderImageView.Visibility = ViewStates.Gone;
            }
        }

        public override int ItemCount
        {
            get
            {
                return Tiles.Count;
            }
        }

        /// <summary>
        /// Raised only when a handler is attached; the activity uses the position to move the tile
        /// between lists.
        /// </summary>
        void OnActionClicked(int position)
        {
            if (ItemClick != null)
                ItemClick(this, position);
        }

        public void OnDragTouched(RecyclerView.ViewHolder viewHolder)
        {
            if (Drag != null)
                Drag(this, viewHolder);
        }

        /// <summary>
        /// Shifts one tile to a new index by adjacent swaps, so the tiles in between move by one.
        /// For example, moving 1 to 3 in [A,B,C,D] swaps (1,2) and then (2,3), giving [A,C,D,B].
        /// </summary>
        public void OnItemMove(int fromPosition, int toPosition)
        {
            if (fromPosition < toPosition)
            {
                for (int i = fromPosition; i < toPosition; i++)
                {
                    Tiles.Swap(i, i + 1);
                }
            }
            else
            {
                for (int i = fromPosition; i > toPosition; i--)
                {
                    Tiles.Swap(i, i - 1);
                }
            }
            NotifyItemMoved(fromPosition, toPosition);

        }
    }

    /// <summary>
    /// Raises the adapter's Drag event for its holder when its view is touched down.
    /// </summary>
    public class DragOnTouchListener : Java.Lang.Object, View.IOnTouchListener
    {
        readonly EditHomeAdapter adapter;
        readonly RecyclerView.ViewHolder viewHolder;

        public DragOnTouchListener(EditHomeAdapter pAdapter, RecyclerView.ViewHolder pViewHolder)
        {
            adapter = pAdapter;
            viewHolder = pViewHolder;
        }
        public bool OnTouch(View v, MotionEvent e)
        {
            // Reacts only to the first touch-down. Returning false leaves the event unconsumed for
            // other handlers.
            if (MotionEventActions.Down == e.ActionMasked)
            {
                adapter.OnDragTouched(viewHolder);
            }
            return false;
        }
    }

    public static class IEnumerableExtensions
    {
        /// <summary>
        /// Exchanges two elements in place and returns the same list, so calls can be chained.
        /// </summary>
        public static IList<T> Swap<T>(this IList<T> list, int indexA, int indexB)
        {
            T tmp = list[indexA];
            list[indexA] = list[indexB];
            list[indexB] = tmp;
            return list;
        }
    }
}
