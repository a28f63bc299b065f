// Stand-in for library namespaces the app imports without using their members; one bound type each keeps the imports valid.
namespace Android.Support.V4.Content.Res
{
    public sealed class ResourcesCompat : Java.Lang.Object
    {
    }
}

namespace Android.Support.V4.Graphics.Drawable
{
    public sealed class DrawableCompat : Java.Lang.Object
    {
    }
}

namespace Android.Support.V7.Preferences
{
    public abstract class PreferenceFragmentCompat : Android.Support.V4.App.Fragment
    {
    }
}

namespace Android.Support.V7.View
{
    public class SupportMenuInflater : Android.Views.MenuInflater
    {
        SupportMenuInflater(Android.Content.Context context) : base(context)
        {
        }
    }
}

namespace Android.Support.V7.Widget.Util
{
    public abstract class SortedListAdapterCallback : Java.Lang.Object
    {
    }
}

namespace UniversalImageLoader.Core
{
    public sealed class ImageLoaderEngine
    {
    }
}

namespace UniversalImageLoader.Core.Assist
{
    /// <summary>
    /// Only None is defined here; Universal Image Loader's ImageScaleType also has NONE_SAFE,
    /// IN_SAMPLE_POWER_OF_2, IN_SAMPLE_INT, EXACTLY and EXACTLY_STRETCHED.
    /// </summary>
    public enum ImageScaleType
    {
        None
    }
}

namespace ImageBlurLibrary
{
    public static class BlurBuilder
    {
    }
}
