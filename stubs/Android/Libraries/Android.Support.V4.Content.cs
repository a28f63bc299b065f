// Stand-in for Android.Support.V4.Content and .Text (Xamarin.Android.Support.Compat binding): context and HTML compat helpers.
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;

namespace Android.Support.V4.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return ((Android.App.Activity)context).CheckSelfPermission(permission);
        }

        public static int GetColor(Context context, int id)
        {
            return context.Resources.GetColor(id);
        }

        public static ColorStateList GetColorStateList(Context context, int id)
        {
            return context.Resources.GetColorStateList(id);
        }

        public static Drawable GetDrawable(Context context, int id)
        {
            // The id is ignored and an empty drawable is returned, unlike the support library,
            // which loads the resource.
            return new Drawable();
        }
    }
}

namespace Android.Support.V4.Text
{
    public class HtmlCompat : Java.Lang.Object
    {
        public const int FromHtmlModeLegacy = 0;

        public static Android.Text.ISpanned FromHtml(string source, int flags)
        {
            return Android.Text.Html.FromHtml(source);
        }
    }
}
