/*
 * Restyles a button on every draw: it removes the elevation on Lollipop and later, places a
 * down-arrow drawable on the left, sets the text size to 15 and picks a white background by API
 * level. Before Lollipop the background is raised_button_white, and from Lollipop on it is
 * animated_white_button.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Support.V4.Content;
using Android.Support.V7.Widget;
using Android.Util;

namespace SeldeTor.Droid
{
    public class LTButton : AppCompatButton
    {

        Context context;

 

        public LTButton(Context pContext) : base(pContext)
        {
            Initialize(pContext);
        }

        public LTButton(Context pContext, IAttributeSet attrs) : base(pContext, attrs)
        {
            Initialize(pContext, attrs);
        }

        void Initialize(Context pContext, IAttributeSet attrs = null)
        {
            context = pContext;
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                Elevation = 0;
            }

            Drawable img = ContextCompat.GetDrawable(context, Resource.Drawable.down_arrow);
            // The arrow is drawn in a 40 by 50 box, from x 10 to 50 and y 0 to 50, because
            // SetCompoundDrawables uses the bounds set here.
            img.SetBounds(10, 0, 50, 50);
            this.SetCompoundDrawables(img, null, null, null);
            TextSize = 15;

            if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
            {
                this.SetBackgroundResource(Resource.Drawable.raised_button_white);
            }
            else
            {
                this.SetBackgroundResource(Resource.Drawable.animated_white_button);
            }
        }

    }
}
