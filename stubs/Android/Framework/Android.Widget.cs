// Stand-in for Android.Widget (Xamarin.Android binding): text, buttons, images, layouts, spinners, pickers, toasts.
using System;
using System.Collections;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class TextView : View
    {
        string text = "";
        Drawable[] compoundDrawables = new Drawable[4];

        public TextView(Context context) : base(context)
        {
        }

        public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            ReadText(attrs);
        }

        /// <summary>
        /// Only text, hint and drawableRight are read from layout XML here. A drawableRight yields
        /// a bare placeholder Drawable in slot 2, whereas a real TextView reads many more
        /// attributes and loads the actual image.
        /// </summary>
        void ReadText(IAttributeSet attrs)
        {
            if (attrs == null)
                return;
            text = Android.Content.Res.Package.Text(attrs.GetAttributeValue(XmlAttributeSet.AndroidNamespace, "text")) ?? "";
            Hint = Android.Content.Res.Package.Text(attrs.GetAttributeValue(XmlAttributeSet.AndroidNamespace, "hint"));
            if (attrs.GetAttributeValue(XmlAttributeSet.AndroidNamespace, "drawableRight") != null)
                compoundDrawables[2] = new Drawable();
        }

        protected TextView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public string Text
        {
            get { return text; }
            set
            {
                string before = text;
                text = value ?? "";
                if (before != text)
                    TextChanged?.Invoke(this, new TextChangedEventArgs(text, 0, before.Length, text.Length));
            }
        }

        public string Hint { get; set; }

        public GravityFlags Gravity { get; set; }

        public InputTypes InputType { get; set; }

        public PaintFlags PaintFlags { get; set; }

        public float TextSize { get; set; }

        public Color TextColor { get; private set; }

        public Typeface Typeface { get; private set; }

        public TypefaceStyle TypefaceStyle { get; private set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public event EventHandler<EditorActionEventArgs> EditorAction;

        public void SetTextColor(Color color)
        {
            TextColor = color;
        }

        public void SetTextColor(Android.Content.Res.ColorStateList colors)
        {
            // Only the list's default color is kept, so this stub loses the per-state colors that
            // a real ColorStateList gives a TextView.
            TextColor = new Color(colors.DefaultColor);
        }

        public void SetTypeface(Typeface tf, TypefaceStyle style)
        {
            Typeface = tf;
            TypefaceStyle = style;
        }

        public Drawable[] GetCompoundDrawables()
        {
            return (Drawable[])compoundDrawables.Clone();
        }

        public void SetCompoundDrawables(Drawable left, Drawable top, Drawable right, Drawable bottom)
        {
            compoundDrawables = new[] { left, top, right, bottom };
        }

        public void OnEditorAction(ImeAction actionCode)
        {
            EditorActionEventArgs e = new EditorActionEventArgs(true, actionCode, null);
            EditorAction?.Invoke(this, e);
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e)
            {
                Handled = handled;
                ActionId = actionId;
                Event = e;
            }

            public bool Handled { get; set; }

            public ImeAction ActionId { get; }

            public KeyEvent Event { get; }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }

        public Button(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class CompoundButton : Button
    {
        bool isChecked;

        public CompoundButton(Context context) : base(context)
        {
        }

        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                (Parent as RadioGroup)?.OnChildChecked(this);
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context)
        {
        }

        public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }

        public Switch(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected ImageView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Bitmap Bitmap { get; private set; }

        public Drawable Drawable { get; private set; }

        public int ImageResource { get; private set; }

        public Color ColorFilter { get; private set; }

        /// <summary>
        /// Each setter fills only its own property. So Drawable stays unchanged after
        /// SetImageBitmap or SetImageResource, unlike Android, where any of them replaces the
        /// drawable the view shows.
        /// </summary>
        public void SetImageBitmap(Bitmap bm)
        {
            Bitmap = bm;
        }

        public void SetImageDrawable(Drawable drawable)
        {
            Drawable = drawable;
        }

        public void SetImageResource(int resId)
        {
            ImageResource = resId;
        }

        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            // The mode is ignored and only the color is kept, whereas Android applies a filter
            // that combines color and mode.
            ColorFilter = color;
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }

        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// defStyleAttr is ignored here, whereas Android uses it to pick the default style.
        /// </summary>
        public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }

        public int Progress { get; set; }

        public Drawable IndeterminateDrawable { get; set; } = new Drawable();
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected LinearLayout(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Orientation Orientation { get; set; }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public float Weight { get; set; }
        }
    }

    public class TableLayout : LinearLayout
    {
        public TableLayout(Context context) : base(context)
        {
        }

        public TableLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class RadioGroup : LinearLayout
    {
        public RadioGroup(Context context) : base(context)
        {
        }

        public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public int CheckedRadioButtonId { get; private set; } = -1;

        // A button added already checked becomes the group's choice.
        public override void AddView(View child, int index)
        {
            base.AddView(child, index);
            if ((child as CompoundButton)?.Checked == true)
                OnChildChecked((CompoundButton)child);
        }

        /// <summary>
        /// Any CompoundButton child, Switch included, takes part in the group in this stub, unlike
        /// Android, where RadioGroup tracks only RadioButton children.
        /// </summary>
        internal void OnChildChecked(CompoundButton button)
        {
            if (!button.Checked)
            {
                if (CheckedRadioButtonId == button.Id)
                    CheckedRadioButtonId = -1;
                return;
            }
            CheckedRadioButtonId = button.Id;
            for (int i = 0; i < ChildCount; i++)
            {
                CompoundButton other = GetChildAt(i) as CompoundButton;
                if (other != null && other != button)
                    other.Checked = false;
            }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }

        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected FrameLayout(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context)
        {
        }

        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class HorizontalScrollView : FrameLayout
    {
        public HorizontalScrollView(Context context) : base(context)
        {
        }

        public HorizontalScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class AbsoluteLayout : ViewGroup
    {
        public AbsoluteLayout(Context context) : base(context)
        {
        }

        public AbsoluteLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class DatePicker : FrameLayout
    {
        public DatePicker(Context context) : base(context)
        {
        }

        public DatePicker(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public int Year { get; private set; }

        public int Month { get; private set; }

        public int DayOfMonth { get; private set; }

        public void UpdateDate(int year, int month, int dayOfMonth)
        {
            Year = year;
            Month = month;
            DayOfMonth = dayOfMonth;
        }
    }

    public class TimePicker : FrameLayout
    {
        public TimePicker(Context context) : base(context)
        {
        }

        public TimePicker(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public int Hour { get; set; }

        public int Minute { get; set; }
    }

    public class VideoView : SurfaceView
    {
        Android.Media.MediaPlayer.IOnCompletionListener completionListener;

        public VideoView(Context context) : base(context)
        {
        }

        public VideoView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public string VideoPath { get; private set; }

        public bool IsPlaying { get; private set; }

        public void SetVideoPath(string path)
        {
            VideoPath = path;
        }

        public void SetOnCompletionListener(Android.Media.MediaPlayer.IOnCompletionListener l)
        {
            completionListener = l;
        }

        /// <summary>
        /// Nothing plays here. Start only sets IsPlaying, which nothing clears, and the stored
        /// completion listener is never called, unlike Android's VideoView.
        /// </summary>
        public void Start()
        {
            IsPlaying = true;
        }
    }

    public interface IAdapter : Android.Runtime.IJavaObject
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
    }

    public interface ISpinnerAdapter : IAdapter
    {
    }

    public interface IListAdapter : IAdapter
    {
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        public abstract int Count { get; }

        public abstract Java.Lang.Object GetItem(int position);
    }

    public class ArrayAdapter : BaseAdapter
    {
        readonly IList items;

        /// <summary>
        /// The resource id is only stored and no item views are ever inflated from it, unlike
        /// Android's ArrayAdapter.
        /// </summary>
        public ArrayAdapter(Context context, int textViewResourceId, IList objects)
        {
            Context = context;
            Resource = textViewResourceId;
            items = objects;
        }

        public Context Context { get; }

        internal int Resource { get; }

        public override int Count { get { return items.Count; } }

        public override Java.Lang.Object GetItem(int position)
        {
            object item = items[position];
            return item as Java.Lang.Object ?? (item == null ? null : (Java.Lang.Object)item.ToString());
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId, (IList)objects)
        {
        }
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context)
        {
        }

        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public int SelectedItemPosition { get; protected set; } = -1;

        public virtual void SetSelection(int position)
        {
            SelectedItemPosition = position;
        }
    }

    public abstract class AbsSpinner : AdapterView
    {
        ISpinnerAdapter adapter;

        protected AbsSpinner(Context context) : base(context)
        {
        }

        protected AbsSpinner(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ISpinnerAdapter Adapter
        {
            get { return adapter; }
            set
            {
                adapter = value;
                SelectedItemPosition = value != null && value.Count > 0 ? 0 : -1;
            }
        }
    }

    public class Spinner : AbsSpinner
    {
        public Spinner(Context context) : base(context)
        {
        }

        public Spinner(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class Toast : Java.Lang.Object
    {
        internal static readonly List<Toast> Shown = new List<Toast>();

        Toast(Context context, string text, ToastLength duration)
        {
            Context = context;
            Text = text;
            Duration = duration;
        }

        public Context Context { get; }

        public string Text { get; }

        public ToastLength Duration { get; }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(context, text, duration);
        }

        public static Toast MakeText(Context context, int resId, ToastLength duration)
        {
            return new Toast(context, context.GetString(resId), duration);
        }

        /// <summary>
        /// Show only records the toast in a shared list. Nothing appears on screen and Duration has
        /// no effect, unlike Android.
        /// </summary>
        public void Show()
        {
            lock (Shown)
                Shown.Add(this);
        }
    }
}
