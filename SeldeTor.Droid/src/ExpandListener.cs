using Android.Content;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using SeldeTor.Droid;
using static Android.Widget.SearchView;

class ExpandListener : Java.Lang.Object, IMenuItemOnActionExpandListener
{
    private Context context;
    public ExpandListener(Context pContext)
    {
        context = pContext;
    }

    public bool OnMenuItemActionCollapse(IMenuItem item)
    {
        // Collapsing the menu item's action view starts the Main activity through the
        // constructor's context; returning true lets the collapse go ahead.
        context.StartActivity(typeof(Main));
        return true;
    }

    public bool OnMenuItemActionExpand(IMenuItem item)
    {
        // Returning true lets the action view expand.
        return true;
    }
}
