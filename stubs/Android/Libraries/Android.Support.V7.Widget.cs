// Stand-in for Android.Support.V7.Widget and .Helper (Xamarin.Android.Support.v7 RecyclerView/AppCompat/CardView bindings): lists, toolbars, search view; nothing is drawn.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V7.Widget
{
    using View = Android.Views.View;

    public class RecyclerView : ViewGroup
    {
        readonly List<ViewHolder> holders = new List<ViewHolder>();
        readonly List<ItemDecoration> decorations = new List<ItemDecoration>();
        readonly List<OnScrollListener> scrollListeners = new List<OnScrollListener>();

        public RecyclerView(Context context) : base(context)
        {
        }

        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public bool HasFixedSize { get; set; }

        internal Adapter CurrentAdapter { get; private set; }

        internal LayoutManager CurrentLayoutManager { get; private set; }

        internal int FirstVisiblePosition { get; private set; }

        internal int HolderCount
        {
            get { lock (holders) return holders.Count; }
        }

        internal ViewHolder HolderAt(int position)
        {
            lock (holders)
                return position >= 0 && position < holders.Count ? holders[position] : null;
        }

        public void SetAdapter(Adapter adapter)
        {
            if (CurrentAdapter != null)
                CurrentAdapter.Detach(this);
            CurrentAdapter = adapter;
            FirstVisiblePosition = 0;
            if (adapter != null)
                adapter.Attach(this);
            Rebind();
        }

        public void SetLayoutManager(LayoutManager layout)
        {
            if (CurrentLayoutManager != null)
                CurrentLayoutManager.RecyclerView = null;
            CurrentLayoutManager = layout;
            if (layout != null)
                layout.RecyclerView = this;
        }

        public void AddItemDecoration(ItemDecoration decor)
        {
            decorations.Add(decor);
        }

        internal IEnumerable<ItemDecoration> Decorations { get { return decorations; } }

        public void AddOnScrollListener(OnScrollListener listener)
        {
            scrollListeners.Add(listener);
        }

        /// <summary>
        /// Compares item positions, not pixel offsets: with 3 holders and FirstVisiblePosition 2,
        /// down gives false and up gives true, whereas RecyclerView asks whether the content can
        /// still move by pixels.
        /// </summary>
        public bool CanScrollVertically(int direction)
        {
            if (direction < 0)
                return FirstVisiblePosition > 0;
            return FirstVisiblePosition < HolderCount - 1;
        }

        public void SmoothScrollToPosition(int position)
        {
            int count = HolderCount;
            int target = Math.Max(0, Math.Min(position, count - 1));
            int dy = target - FirstVisiblePosition;
            FirstVisiblePosition = target;
            ScrollTo(0, target);
            // dy counts items, not pixels, and is reported once, right away, while RecyclerView
            // reports pixel deltas as its animation runs; before the first layout pass there are
            // no holders, so every target clamps to 0.
            foreach (OnScrollListener listener in scrollListeners.ToArray())
                listener.OnScrolled(this, 0, dy);
        }

        // One holder per item, created and bound in order on the UI thread at its next layout pass (after the work
        // already queued, as a layout request waits for the next frame); the old holders are handed back first.
        internal void Rebind()
        {
            Android.OS.MainThread.Later(Bind);
        }

        void Bind()
        {
            ViewHolder[] old;
            lock (holders)
            {
                old = holders.ToArray();
                holders.Clear();
            }
            RemoveAllViews();
            if (CurrentAdapter != null)
            {
                foreach (ViewHolder holder in old)
                {
                    holder.Position = -1;
                    CurrentAdapter.OnViewRecycled(holder);
                }
            }
            if (CurrentAdapter == null)
                return;
            int count = CurrentAdapter.ItemCount;
            for (int i = 0; i < count; i++)
            {
                ViewHolder holder = CurrentAdapter.OnCreateViewHolder(this, 0);
                holder.Position = i;
                lock (holders)
                    holders.Add(holder);
                CurrentAdapter.OnBindViewHolder(holder, i);
                if (holder.ItemView.Parent != null)
                    ((ViewGroup)holder.ItemView.Parent).RemoveView(holder.ItemView);
                AddView(holder.ItemView);
            }
            if (FirstVisiblePosition >= count)
                FirstVisiblePosition = Math.Max(0, count - 1);
        }

        public abstract class Adapter : Java.Lang.Object
        {
            readonly List<RecyclerView> views = new List<RecyclerView>();

            public abstract int ItemCount { get; }

            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);

            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            public virtual void OnViewRecycled(Java.Lang.Object holder)
            {
            }

            internal void Attach(RecyclerView view)
            {
                lock (views)
                    views.Add(view);
            }

            internal void Detach(RecyclerView view)
            {
                lock (views)
                    views.Remove(view);
            }

            /// <summary>
            /// Every notify call rebinds the whole list at the next pass, whatever range it names,
            /// unlike RecyclerView, which updates and animates only the named items.
            /// </summary>
            void Changed()
            {
                RecyclerView[] list;
                lock (views)
                    list = views.ToArray();
                foreach (RecyclerView view in list)
                    view.Rebind();
            }

            public void NotifyDataSetChanged()
            {
                Changed();
            }

            public void NotifyItemChanged(int position)
            {
                Changed();
            }

            public void NotifyItemInserted(int position)
            {
                Changed();
            }

            public void NotifyItemMoved(int fromPosition, int toPosition)
            {
                Changed();
            }

            public void NotifyItemRangeChanged(int positionStart, int itemCount)
            {
                Changed();
            }

            public void NotifyItemRemoved(int position)
            {
                Changed();
            }
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(View itemView)
            {
                if (itemView == null)
                    throw new ArgumentException("itemView may not be null");
                ItemView = itemView;
            }

            public View ItemView { get; }

            internal int Position { get; set; } = -1;

            /// <summary>
            /// Both positions are the same index here, while in RecyclerView they can differ while
            /// adapter changes wait for the next layout.
            /// </summary>
            public int AdapterPosition { get { return Position; } }

            public int LayoutPosition { get { return Position; } }
        }

        public abstract class LayoutManager : Java.Lang.Object
        {
            internal RecyclerView RecyclerView { get; set; }

            internal int ItemCount { get { return RecyclerView == null ? 0 : RecyclerView.HolderCount; } }

            public virtual View FindViewByPosition(int position)
            {
                ViewHolder holder = RecyclerView == null ? null : RecyclerView.HolderAt(position);
                return holder == null ? null : holder.ItemView;
            }
        }

        public abstract class OnScrollListener : Java.Lang.Object
        {
            public virtual void OnScrolled(RecyclerView recyclerView, int dx, int dy)
            {
            }
        }

        public abstract class ItemDecoration : Java.Lang.Object
        {
        }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Horizontal = 0;
        public const int Vertical = 1;

        public LinearLayoutManager(Context context) : this(context, Vertical, false)
        {
        }

        public LinearLayoutManager(Context context, int orientation, bool reverseLayout)
        {
            Orientation = orientation;
            ReverseLayout = reverseLayout;
        }

        public int Orientation { get; set; }

        public bool ReverseLayout { get; set; }

        public int FindFirstVisibleItemPosition()
        {
            return ItemCount == 0 ? -1 : RecyclerView.FirstVisiblePosition;
        }

        /// <summary>
        /// Every item counts as fully shown, so this is the same as the first visible position.
        /// </summary>
        public int FindFirstCompletelyVisibleItemPosition()
        {
            return FindFirstVisibleItemPosition();
        }

        /// <summary>
        /// All holders count as visible, so this is always the last item, or -1 when the list is
        /// empty, whatever fits on screen.
        /// </summary>
        public int FindLastVisibleItemPosition()
        {
            return ItemCount - 1;
        }
    }

    public class DividerItemDecoration : RecyclerView.ItemDecoration
    {
        public DividerItemDecoration(Context context, int orientation)
        {
            Orientation = orientation;
        }

        public int Orientation { get; }
    }

    public class CardView : FrameLayout
    {
        public CardView(Context context) : base(context)
        {
        }

        public CardView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }

        public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public string Title { get; set; }

        public string Subtitle { get; set; }

        public void SetTitle(int resId)
        {
            Title = Context.GetString(resId);
        }
    }

    public class LinearLayoutCompat : ViewGroup
    {
        public LinearLayoutCompat(Context context) : base(context)
        {
        }

        public LinearLayoutCompat(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class SearchView : LinearLayoutCompat
    {
        public SearchView(Context context) : base(context)
        {
        }

        public SearchView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public string Query { get; private set; } = "";

        public string QueryHint { get; set; }

        public event EventHandler<QueryTextChangeEventArgs> QueryTextChange;

        public event EventHandler<QueryTextSubmitEventArgs> QueryTextSubmit;

        // What typing into the field and pressing search does.
        internal void SetQuery(string query, bool submit)
        {
            Query = query ?? "";
            QueryTextChange?.Invoke(this, new QueryTextChangeEventArgs(false, Query));
            if (submit)
                QueryTextSubmit?.Invoke(this, new QueryTextSubmitEventArgs(false, Query));
        }

        public class QueryTextChangeEventArgs : EventArgs
        {
            public QueryTextChangeEventArgs(bool handled, string newText)
            {
                Handled = handled;
                NewText = newText;
            }

            public bool Handled { get; set; }

            public string NewText { get; }
        }

        public class QueryTextSubmitEventArgs : EventArgs
        {
            public QueryTextSubmitEventArgs(bool handled, string query)
            {
                Handled = handled;
                Query = query;
            }

            public bool Handled { get; set; }

            public string Query { get; }
        }
    }

    public class AppCompatButton : Button
    {
        public AppCompatButton(Context context) : base(context)
        {
        }

        public AppCompatButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class AppCompatEditText : EditText
    {
        public AppCompatEditText(Context context) : base(context)
        {
        }

        public AppCompatEditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class ShareActionProvider : ActionProvider
    {
        public ShareActionProvider(Context context) : base(context)
        {
        }

        public Intent ShareIntent { get; private set; }

        public void SetShareIntent(Intent shareIntent)
        {
            ShareIntent = shareIntent;
        }
    }
}

namespace Android.Support.V7.Widget.Helper
{
    public class ItemTouchHelper : RecyclerView.ItemDecoration
    {
        public const int Up = 1;
        public const int Down = 2;
        public const int Start = 16;
        public const int End = 32;
        public const int ActionStateIdle = 0;
        public const int ActionStateDrag = 2;

        readonly Callback callback;
        RecyclerView recyclerView;

        public ItemTouchHelper(Callback callback)
        {
            this.callback = callback;
        }

        internal RecyclerView.ViewHolder Dragged { get; private set; }

        public void AttachToRecyclerView(RecyclerView recyclerView)
        {
            // Moving to another view leaves this decoration on the first one, unlike
            // ItemTouchHelper, which detaches from the old view first.
            if (this.recyclerView == recyclerView)
                return;
            this.recyclerView = recyclerView;
            if (recyclerView != null)
                recyclerView.AddItemDecoration(this);
        }

        public void StartDrag(RecyclerView.ViewHolder viewHolder)
        {
            // GetMovementFlags is never consulted, so a drag starts even without drag flags, where
            // ItemTouchHelper would refuse it.
            if (recyclerView == null)
                return;
            Dragged = viewHolder;
            callback.OnSelectedChanged(viewHolder, ActionStateDrag);
        }

        // Drops the dragged row over the row at the given position.
        internal void MoveDragged(int toPosition)
        {
            RecyclerView.ViewHolder target = recyclerView.HolderAt(toPosition);
            if (Dragged == null || target == null)
                return;
            RecyclerView.ViewHolder dragged = Dragged;
            Dragged = null;
            callback.OnMove(recyclerView, dragged, target);
            callback.OnSelectedChanged(null, ActionStateIdle);
            callback.ClearView(recyclerView, dragged);
        }

        public abstract class Callback : Java.Lang.Object
        {
            public virtual bool IsLongPressDragEnabled { get { return true; } }

            public virtual bool IsItemViewSwipeEnabled { get { return true; } }

            public abstract int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder);

            public abstract bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target);

            public abstract void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction);

            public virtual void OnSelectedChanged(RecyclerView.ViewHolder viewHolder, int actionState)
            {
            }

            public virtual void ClearView(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
            {
            }

            public static int MakeMovementFlags(int dragFlags, int swipeFlags)
            {
                // Packs drag flags into the low byte and swipe flags into the next, while
                // ItemTouchHelper also puts their union in the low byte and the drag flags at bit
                // 16, so Up|Down drag with no swipe gives 3 here but 196611 there.
                return dragFlags | (swipeFlags << 8);
            }
        }
    }
}
