/*
 * Inflates a layout holding a single title TextView and exposes its text through Text; when the
 * view is created from XML, the title comes from the Header styleable attribute.
 */
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class Header : LinearLayout
    {
        TextView titleTextView;

        public string Text
        {
            get { return titleTextView.Text; }
            set { titleTextView.Text = value; }
        }

        public Header(Context context) : base(context)
        {
            Initialize(context);
        }

        public Header(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize(context, attrs);
        }

        void Initialize(Context context, IAttributeSet attrs = null)
        {
            Inflate(context, Resource.Layout.header_layout, this);
            // InitComponents looks up the title view inside the layout just inflated, so it must
            // run after Inflate and before Text or the attributes are used.
            InitComponents();

            if (attrs != null)
            {
                TypedArray a = context.ObtainStyledAttributes(attrs, Resource.Styleable.Header, 0, 0);
                titleTextView.Text = a.GetString(Resource.Styleable.Header_title);
                // The TypedArray is released once its one value has been read.
                a.Recycle();
            }

        }

        void InitComponents()
        {
            titleTextView = FindViewById<TextView>(Resource.Id.title_textview);
        }
    }
}
