/*
 * Shows a title and a value as two text views, and the Title and Info properties read and write
 * those views directly. When the view is created from XML, both texts come from the
 * InfoWithTitleView styleable; the code-only constructor leaves them as the layout defines them.
 */
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class InfoWithTitleView : LinearLayout
    {
        TextView titleTextView;
        TextView infoTextView;

        public string Title
        {
            get { return titleTextView.Text; }
            set { titleTextView.Text = value; }
        }

        public string Info
        {
            get { return infoTextView.Text; }
            set { infoTextView.Text = value; }
        }

        public InfoWithTitleView(Context context) : base(context)
        {
            Initialize(context);
        }

        public InfoWithTitleView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize(context, attrs);
        }

        void Initialize(Context context, IAttributeSet attrs = null)
        {
            Inflate(context, Resource.Layout.info_with_title_record_item, this);
            // The lookups depend on the inflated layout, so they run after Inflate and before the
            // attributes are applied.
            InitComponents();

            if (attrs != null)
            {
                TypedArray a = context.ObtainStyledAttributes(attrs, Resource.Styleable.InfoWithTitleView, 0, 0);
                // A missing attribute makes GetString return null, which clears that text view.
                titleTextView.Text = a.GetString(Resource.Styleable.InfoWithTitleView_title);
                infoTextView.Text = a.GetString(Resource.Styleable.InfoWithTitleView_info);
                a.Recycle();
            }
            
        }

        void InitComponents()
        {
            titleTextView = FindViewById<TextView>(Resource.Id.title_textview);
            infoTextView = FindViewById<TextView>(Resource.Id.info_textview);
        }
    }
}
