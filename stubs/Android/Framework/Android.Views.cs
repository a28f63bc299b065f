// Stand-in for Android.Views (Xamarin.Android binding): views, view groups, inflaters, menus, gestures, windows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Util;

namespace Android.Views
{
    public class ContextThemeWrapper : ContextWrapper
    {
        public ContextThemeWrapper()
        {
        }

        protected ContextThemeWrapper(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public int ThemeResId { get; private set; }

        public virtual void SetTheme(int resid)
        {
            ThemeResId = resid;
        }
    }

    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        CenterHorizontal = 1,
        Left = 3,
        Right = 5,
        CenterVertical = 16,
        Center = 17,
        Start = 8388611,
        End = 8388613
    }

    [Flags]
    public enum SoftInput
    {
        AdjustResize = 16
    }

    public interface IViewParent : Android.Runtime.IJavaObject
    {
    }

    public class View : Java.Lang.Object
    {
        static readonly Binder windowToken = new Binder();

        ViewTreeObserver viewTreeObserver;
        IOnTouchListener touchListener;

        public View(Context context)
        {
            Context = context;
        }

        public View(Context context, IAttributeSet attrs) : this(context)
        {
            if (attrs != null)
                ReadAttributes(attrs);
        }

        // Reads the attributes every view takes from its layout element (or from an include naming it).
        internal void ReadAttributes(IAttributeSet attrs)
        {
            // Only id and visibility are read; sizes and all other attributes are ignored, so an
            // inflated view's LayoutParameters stays null.
            string id = attrs.GetAttributeValue(XmlAttributeSet.AndroidNamespace, "id");
            if (id != null)
                Id = Package.Reference(id);
            switch (attrs.GetAttributeValue(XmlAttributeSet.AndroidNamespace, "visibility"))
            {
                case "invisible": Visibility = ViewStates.Invisible; break;
                case "gone": Visibility = ViewStates.Gone; break;
                case "visible": Visibility = ViewStates.Visible; break;
            }
        }

        protected View(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Context Context { get; private set; }

        public int Id { get; set; } = -1;

        public Java.Lang.Object Tag { get; set; }

        public ViewStates Visibility { get; set; }

        public bool Enabled { get; set; } = true;

        public bool HasFocus { get; private set; }

        public IViewParent Parent { get; internal set; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public float Elevation { get; set; }

        public bool HorizontalScrollBarEnabled { get; set; }

        public int ScrollX { get; set; }

        public float TranslationY { get; set; }

        public int Left { get; set; }

        public int Top { get; set; }

        public int Right { get; set; }

        public int Bottom { get; set; }

        public int Width { get { return Right - Left; } }

        public int Height { get { return Bottom - Top; } }

        public void SetX(float x)
        {
            // Android sets a translation and keeps the bounds; here the bounds move, Right first
            // from the old Width: Left 0, Right 100 and SetX(50) give Left 50 and Right 150.
            Right = (int)x + Width;
            Left = (int)x;
        }

        public void SetY(float y)
        {
            Bottom = (int)y + Height;
            Top = (int)y;
        }

        public bool IsShown
        {
            get
            {
                View view = this;
                // A visible view with no parent counts as shown here; Android also requires the
                // parent chain to reach a window.
                while (view != null)
                {
                    if (view.Visibility != ViewStates.Visible)
                        return false;
                    view = view.Parent as View;
                }
                return true;
            }
        }

        /// <summary>
        /// All views share one token, attached or not; Android gives null for a view not attached
        /// to a window.
        /// </summary>
        public IBinder WindowToken { get { return windowToken; } }

        public ViewTreeObserver ViewTreeObserver
        {
            get { return viewTreeObserver ?? (viewTreeObserver = new ViewTreeObserver()); }
        }

        public Color BackgroundColor { get; private set; }

        public int BackgroundResource { get; private set; }

        public Android.Views.Animations.Animation Animation { get; private set; }

        public event EventHandler Click;

        public event EventHandler<LongClickEventArgs> LongClick;

        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public event EventHandler<TouchEventArgs> Touch;

        public event EventHandler<LayoutChangeEventArgs> LayoutChange;

        public event EventHandler<ScrollChangeEventArgs> ScrollChange;

        public virtual View FindViewById(int id)
        {
            // A view with no id has -1, so FindViewById(-1) can return it; Android returns null
            // for that id.
            return id == Id ? this : null;
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        public static View Inflate(Context context, int resource, ViewGroup root)
        {
            return LayoutInflater.From(context).Inflate(resource, root);
        }

        public bool PerformClick()
        {
            if (Click == null)
                return false;
            Click(this, EventArgs.Empty);
            return true;
        }

        public bool PerformLongClick()
        {
            if (LongClick == null)
                return false;
            LongClickEventArgs e = new LongClickEventArgs(true);
            LongClick(this, e);
            return e.Handled;
        }

        public bool RequestFocus()
        {
            // Focusability, visibility and Enabled go unchecked and other views keep their focus,
            // so several can report HasFocus at once.
            if (HasFocus)
                return true;
            HasFocus = true;
            FocusChange?.Invoke(this, new FocusChangeEventArgs(true));
            return true;
        }

        public void ClearFocus()
        {
            if (!HasFocus)
                return;
            HasFocus = false;
            FocusChange?.Invoke(this, new FocusChangeEventArgs(false));
        }

        public bool DispatchTouchEvent(MotionEvent e)
        {
            // Enabled is not checked, while Android calls the touch listener only on an enabled
            // view.
            if (touchListener != null && touchListener.OnTouch(this, e))
                return true;
            if (Touch == null)
                return false;
            TouchEventArgs args = new TouchEventArgs(true, e);
            Touch(this, args);
            return args.Handled;
        }

        public void Layout(int l, int t, int r, int b)
        {
            int oldLeft = Left, oldTop = Top, oldRight = Right, oldBottom = Bottom;
            // Only this view's bounds are set; children are not measured or laid out as in
            // Android's layout pass.
            Left = l;
            Top = t;
            Right = r;
            Bottom = b;
            LayoutChange?.Invoke(this, new LayoutChangeEventArgs(l, t, r, b, oldLeft, oldTop, oldRight, oldBottom));
        }

        public void ScrollTo(int x, int y)
        {
            // No ScrollY is kept: y reaches the event but is not stored, and the old y is always
            // reported as 0.
            int oldX = ScrollX;
            ScrollX = x;
            ScrollChange?.Invoke(this, new ScrollChangeEventArgs(this, x, y, oldX, 0));
        }

        /// <summary>
        /// Does nothing; no layout pass is scheduled.
        /// </summary>
        public void RequestLayout()
        {
        }

        // Queues the action behind the work already posted, even from the UI thread.
        public bool Post(Action action)
        {
            MainThread.Later(action);
            return true;
        }

        public void SetOnTouchListener(IOnTouchListener l)
        {
            touchListener = l;
        }

        public void SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
        }

        public void SetBackgroundResource(int resid)
        {
            BackgroundResource = resid;
        }

        public void StartAnimation(Android.Views.Animations.Animation animation)
        {
            Animation = animation;
            animation.Run();
        }

        public ViewPropertyAnimator Animate()
        {
            return new ViewPropertyAnimator(this);
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        public interface IOnTouchListener : Android.Runtime.IJavaObject
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus)
            {
                HasFocus = hasFocus;
            }

            public bool HasFocus { get; }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }

            public MotionEvent Event { get; }
        }

        public class LayoutChangeEventArgs : EventArgs
        {
            public LayoutChangeEventArgs(int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
                OldLeft = oldLeft;
                OldTop = oldTop;
                OldRight = oldRight;
                OldBottom = oldBottom;
            }

            public int Left { get; }
            public int Top { get; }
            public int Right { get; }
            public int Bottom { get; }
            public int OldLeft { get; }
            public int OldTop { get; }
            public int OldRight { get; }
            public int OldBottom { get; }
        }

        public class ScrollChangeEventArgs : EventArgs
        {
            public ScrollChangeEventArgs(View v, int scrollX, int scrollY, int oldScrollX, int oldScrollY)
            {
                V = v;
                ScrollX = scrollX;
                ScrollY = scrollY;
                OldScrollX = oldScrollX;
                OldScrollY = oldScrollY;
            }

            public View V { get; }
            public int ScrollX { get; }
            public int ScrollY { get; }
            public int OldScrollX { get; }
            public int OldScrollY { get; }
        }
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected ViewGroup(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public int ChildCount
        {
            get { lock (children) return children.Count; }
        }

        public View GetChildAt(int index)
        {
            lock (children)
                return index >= 0 && index < children.Count ? children[index] : null;
        }

        public virtual void AddView(View child)
        {
            // A child with no LayoutParameters keeps null, while Android gives it the group's
            // defaults.
            AddView(child, -1);
        }

        public virtual void AddView(View child, int index)
        {
            if (child.Parent != null)
                throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            lock (children)
            {
                // An index past the end appends, where Android throws IndexOutOfBoundsException.
                if (index < 0 || index > children.Count)
                    children.Add(child);
                else
                    children.Insert(index, child);
            }
            child.Parent = this;
        }

        public virtual void AddView(View child, LayoutParams @params)
        {
            child.LayoutParameters = @params;
            AddView(child, -1);
        }

        public virtual void RemoveView(View view)
        {
            lock (children)
                if (!children.Remove(view))
                    return;
            view.Parent = null;
        }

        public virtual void RemoveAllViews()
        {
            View[] removed;
            lock (children)
            {
                removed = children.ToArray();
                children.Clear();
            }
            foreach (View child in removed)
                child.Parent = null;
        }

        public override View FindViewById(int id)
        {
            if (id == Id)
                return this;
            View[] list;
            lock (children)
                list = children.ToArray();
            foreach (View child in list)
            {
                View found = child.FindViewById(id);
                if (found != null)
                    return found;
            }
            return null;
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int FillParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }

            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public int LeftMargin { get; set; }

            public int TopMargin { get; set; }

            public int RightMargin { get; set; }

            public int BottomMargin { get; set; }

            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left;
                TopMargin = top;
                RightMargin = right;
                BottomMargin = bottom;
            }
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        static readonly Dictionary<string, Type> classes = new Dictionary<string, Type>();

        internal LayoutInflater(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public static LayoutInflater From(Context context)
        {
            return new LayoutInflater(context);
        }

        public View Inflate(int resource, ViewGroup root)
        {
            return Inflate(resource, root, root != null);
        }

        // Builds the views the layout file names; with attachToRoot they join root and root is returned.
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            XElement layout = Package.Xml(resource);
            if (layout.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot)
                    throw new Java.Lang.RuntimeException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                AddChildren(layout, root);
                return root;
            }
            View view = Create(layout);
            // Here root is then unused; Android still uses it to build the view's layout
            // parameters.
            if (root == null || !attachToRoot)
                return view;
            root.AddView(view);
            return root;
        }

        View Create(XElement element)
        {
            Type type = ClassType(element.Name.LocalName);
            View view;
            try
            {
                view = (View)Activator.CreateInstance(type, Context, new XmlAttributeSet(element));
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // The constructor's exception is rethrown as is, where Android wraps it in an
                // InflateException.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            ViewGroup group = view as ViewGroup;
            if (group != null)
                AddChildren(element, group);
            return view;
        }

        void AddChildren(XElement element, ViewGroup group)
        {
            foreach (XElement child in element.Elements())
            {
                if (child.Name.LocalName != "include")
                {
                    group.AddView(Create(child));
                    continue;
                }
                XmlAttributeSet attrs = new XmlAttributeSet(child);
                int layout = Package.Reference(attrs.GetAttributeValue(null, "layout"));
                if (Package.Xml(layout).Name.LocalName == "merge")
                {
                    Inflate(layout, group, true);
                    continue;
                }
                View included = Inflate(layout, group, false);
                included.ReadAttributes(attrs);
                group.AddView(included);
            }
        }

        // The C# type of a class named in XML: framework names live in Android.Widget, Android.Views or
        // Android.Webkit; a dotted Java name maps to the same PascalCased namespace; the app's views keep their name.
        internal static Type ClassType(string name)
        {
            lock (classes)
            {
                Type type;
                if (classes.TryGetValue(name, out type))
                    return type;
                // So android.support.v7.widget.Toolbar becomes Android.Support.V7.Widget.Toolbar,
                // and Button is tried in Android.Widget, Android.Views, then Android.Webkit; found
                // types are cached for every inflater.
                string[] candidates = name.Contains(".")
                    ? new[] { string.Join(".", name.Split('.').Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1))) }
                    : new[] { "Android.Widget." + name, "Android.Views." + name, "Android.Webkit." + name };
                Type app = Package.ResourceClass;
                System.Reflection.Assembly[] assemblies = app == null ? new[] { typeof(View).Assembly } : new[] { typeof(View).Assembly, app.Assembly };
                type = candidates.SelectMany(c => assemblies.Select(a => a.GetType(c))).FirstOrDefault(t => t != null);
                if (type == null)
                    throw new Java.Lang.RuntimeException("Error inflating class " + name);
                classes[name] = type;
                return type;
            }
        }
    }

    public class MenuInflater : Java.Lang.Object
    {
        internal MenuInflater(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        // Adds the items of the menu file, with the action view or provider each names.
        public void Inflate(int menuRes, IMenu menu)
        {
            // Items of nested menus are added flat to this menu, where Android builds submenus;
            // only id, title and the two action classes are read, and any IMenu not of the
            // internal Menu type fails the cast.
            foreach (XElement element in Package.Xml(menuRes).Descendants().Where(e => e.Name.LocalName == "item"))
            {
                XmlAttributeSet attrs = new XmlAttributeSet(element);
                MenuItem item = new MenuItem(Package.Reference(attrs.GetAttributeValue(XmlAttributeSet.AndroidNamespace, "id")),
                                             Package.Text(attrs.GetAttributeValue(XmlAttributeSet.AndroidNamespace, "title")));
                string view = attrs.GetAttributeValue(XmlAttributeSet.AppNamespace, "actionViewClass");
                if (view != null)
                    item.SetActionView((View)Activator.CreateInstance(LayoutInflater.ClassType(view), Context));
                string provider = attrs.GetAttributeValue(XmlAttributeSet.AppNamespace, "actionProviderClass");
                if (provider != null)
                    Android.Support.V4.View.MenuItemCompat.SetActionProvider(item, (ActionProvider)Activator.CreateInstance(LayoutInflater.ClassType(provider), Context));
                ((Menu)menu).Items.Add(item);
            }
        }
    }

    public abstract class ActionProvider : Java.Lang.Object
    {
        protected ActionProvider(Context context)
        {
        }
    }

    public interface IMenu : Android.Runtime.IJavaObject
    {
        IMenuItem FindItem(int id);
    }

    public interface IMenuItem : Android.Runtime.IJavaObject
    {
        int ItemId { get; }
        View ActionView { get; }
        bool IsVisible { get; }
        bool IsEnabled { get; }
        bool IsChecked { get; }
        bool ExpandActionView();
        IMenuItem SetActionView(View view);
        IMenuItem SetChecked(bool @checked);
        IMenuItem SetEnabled(bool enabled);
        IMenuItem SetVisible(bool visible);
        IMenuItem SetOnActionExpandListener(IMenuItemOnActionExpandListener listener);
    }

    public interface IMenuItemOnActionExpandListener : Android.Runtime.IJavaObject
    {
        bool OnMenuItemActionCollapse(IMenuItem item);
        bool OnMenuItemActionExpand(IMenuItem item);
    }

    internal class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();

        public IMenuItem FindItem(int id)
        {
            foreach (MenuItem item in Items)
                if (item.ItemId == id)
                    return item;
            return null;
        }
    }

    internal class MenuItem : Java.Lang.Object, IMenuItem
    {
        IMenuItemOnActionExpandListener expandListener;

        public MenuItem(int id, string title)
        {
            ItemId = id;
            Title = title;
        }

        public int ItemId { get; }
        public string Title { get; }
        public View ActionView { get; private set; }
        public bool IsVisible { get; private set; } = true;
        public bool IsEnabled { get; private set; } = true;
        public bool IsChecked { get; private set; }
        public bool IsActionViewExpanded { get; private set; }

        public bool ExpandActionView()
        {
            // Android expands only an item with a collapsible action view; here an item without
            // one still expands and returns true.
            if (IsActionViewExpanded)
                return false;
            if (expandListener != null && !expandListener.OnMenuItemActionExpand(this))
                return false;
            // The toolbar lays the expanded view out with its own default parameters.
            if (ActionView != null && ActionView.LayoutParameters == null)
                ActionView.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            IsActionViewExpanded = true;
            return true;
        }

        public IMenuItem SetActionView(View view)
        {
            ActionView = view;
            return this;
        }

        public IMenuItem SetChecked(bool @checked)
        {
            IsChecked = @checked;
            return this;
        }

        public IMenuItem SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
            return this;
        }

        public IMenuItem SetVisible(bool visible)
        {
            IsVisible = visible;
            return this;
        }

        public IMenuItem SetOnActionExpandListener(IMenuItemOnActionExpandListener listener)
        {
            expandListener = listener;
            return this;
        }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3
    }

    public abstract class InputEvent : Java.Lang.Object
    {
    }

    public class KeyEvent : InputEvent
    {
    }

    public sealed class MotionEvent : InputEvent
    {
        readonly float x;
        readonly float y;

        MotionEvent(MotionEventActions action, float x, float y)
        {
            Action = action;
            this.x = x;
            this.y = y;
        }

        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
        {
            // Times and meta state are dropped.
            return new MotionEvent(action, x, y);
        }

        public MotionEventActions Action { get; }

        public MotionEventActions ActionMasked { get { return Action; } }

        public float GetX()
        {
            return x;
        }

        public float GetY()
        {
            return y;
        }
    }

    public class GestureDetector : Java.Lang.Object
    {
        readonly IOnGestureListener listener;
        MotionEvent down;

        public GestureDetector(Context context, IOnGestureListener listener)
        {
            this.listener = listener;
        }

        public bool OnTouchEvent(MotionEvent e)
        {
            // Android uses a velocity tracker and the device's touch slop; here Move is ignored,
            // an Up under 10 pixels from Down on both axes is a tap, else velocity is ten times
            // the distance: Down (0, 0), Up (30, 5) flings at 300 and 50.
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    down = e;
                    return listener.OnDown(e);
                case MotionEventActions.Up:
                    MotionEvent start = down;
                    down = null;
                    if (start == null)
                        return false;
                    float dx = e.GetX() - start.GetX(), dy = e.GetY() - start.GetY();
                    if (Math.Abs(dx) < 10 && Math.Abs(dy) < 10)
                        return listener.OnSingleTapUp(e);
                    return listener.OnFling(start, e, dx * 10, dy * 10);
            }
            return false;
        }

        public interface IOnGestureListener : Android.Runtime.IJavaObject
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            bool OnSingleTapUp(MotionEvent e);
        }

        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener
        {
            public virtual bool OnDown(MotionEvent e)
            {
                return false;
            }

            public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
            {
                return false;
            }

            public virtual bool OnSingleTapUp(MotionEvent e)
            {
                return false;
            }
        }
    }

    public class ViewTreeObserver : Java.Lang.Object
    {
        public event EventHandler GlobalLayout;

        public void DispatchOnGlobalLayout()
        {
            // Only an explicit DispatchOnGlobalLayout raises it; Layout never does, while Android
            // dispatches it after each layout pass.
            GlobalLayout?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Window : Java.Lang.Object
    {
        public int Width { get; private set; }

        public int Height { get; private set; }

        public void SetLayout(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public class ViewPropertyAnimator : Java.Lang.Object
    {
        readonly View view;
        float? translationY;

        internal ViewPropertyAnimator(View view)
        {
            this.view = view;
        }

        public ViewPropertyAnimator TranslationY(float value)
        {
            translationY = value;
            return this;
        }

        public ViewPropertyAnimator SetInterpolator(Android.Animation.ITimeInterpolator interpolator)
        {
            return this;
        }

        public void Start()
        {
            // The end value is set at once, only on Start and with no interpolation, while Android
            // starts a pending animation by itself on the next frame.
            if (translationY.HasValue)
                view.TranslationY = translationY.Value;
        }
    }

    public static class ViewAnimationUtils
    {
        public static Android.Animation.Animator CreateCircularReveal(View view, int centerX, int centerY, float startRadius, float endRadius)
        {
            // All arguments are ignored and the animator is not tied to the view.
            return new Android.Animation.Animator();
        }
    }

    public class SurfaceView : View
    {
        public SurfaceView(Context context) : base(context)
        {
        }

        public SurfaceView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}
