/*
 * Fills the triangle with corners at the view's top-left, top-right and bottom-left in the primary
 * colour, leaving the lower-right half clear; only the XML-attribute constructor exists.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace SeldeTor.Droid
{
    public class GreenRectangle : View
    {
        Paint paint = new Paint();
        Context context;

        public GreenRectangle(Context pContext, IAttributeSet attrs) : base(pContext,attrs)
        {
            context = pContext;
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            paint.Color = context.Resources.GetColor(Resource.Color.colorPrimary);
            paint.StrokeWidth = 2;
            paint.SetStyle(Paint.Style.FillAndStroke);
            paint.AntiAlias = true;

            Path p = new Path();
            p.SetFillType(Path.FillType.EvenOdd);
            p.MoveTo(0,0);
            p.LineTo(Width, 0);
            // The third vertex at (0, Height) makes the edge run diagonally from the top-right to
            // the bottom-left corner.
            p.LineTo(0, Height);
            p.Close();
            canvas.DrawPath(p, paint);
        }


        
    }
}
