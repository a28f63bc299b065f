// Stand-in for Android/Java namespaces the app imports without using their members; one bound type each keeps the imports valid.
namespace Android.Accounts
{
    /// <summary>
    /// These types are empty, and none of the members of the real bound classes exist in this stub.
    /// </summary>
    public class AccountManager : Java.Lang.Object
    {
    }
}

namespace Android.App.Usage
{
    public sealed class UsageStatsManager : Java.Lang.Object
    {
    }
}

namespace Android.Database
{
    public abstract class DataSetObserver : Java.Lang.Object
    {
    }
}

namespace Android.InputMethodServices
{
    public class Keyboard : Java.Lang.Object
    {
    }
}

namespace Android.Text.Method
{
    public class PasswordTransformationMethod : Java.Lang.Object
    {
    }
}

namespace Android.Text.Style
{
    public class UnderlineSpan : Java.Lang.Object
    {
    }
}

namespace Java.Text
{
    public class SimpleDateFormat : Java.Lang.Object
    {
    }
}

namespace Org.Json
{
    public class JSONObject : Java.Lang.Object
    {
    }
}

namespace Android.Widget
{
    public class SearchView : LinearLayout
    {
        public SearchView(Android.Content.Context context) : base(context)
        {
        }

        public SearchView(Android.Content.Context context, Android.Util.IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}
