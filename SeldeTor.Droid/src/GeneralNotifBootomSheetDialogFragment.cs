/*
 * Shows a bottom sheet whose two labels hold a notification title and body. The text comes from
 * the two-argument constructor or, when the fragment was built without arguments, from the host
 * activity's intent in OnCreate; SetupDialog then copies it into the views.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

using SeldeTor.Droid;
using Plugin.Connectivity;

namespace SeldeTor.Droid
{
    public class GeneralNotifBootomSheetDialogFragment : BottomSheetDialogFragment
    {
        private string title;
        private string body;
        /// <summary>
        /// Title and body live only in fields; when the system recreates the fragment from its
        /// parameterless path, they are read again from the host's intent.
        /// </summary>
        public GeneralNotifBootomSheetDialogFragment(string pTitle, string pBody)
        {
            this.title = pTitle;
            this.body = pBody;
        }

        public GeneralNotifBootomSheetDialogFragment()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // A null title marks the parameterless path. Title and body are then both read from
            // the NOTIF_TITLE and NOTIF_BODY intent extras.
            if (title == null)
            {
                title = Activity.Intent.GetStringExtra("NOTIF_TITLE");
                body = Activity.Intent.GetStringExtra("NOTIF_BODY");
            }
        }

        public override void SetupDialog(Dialog dialog, int style)
        {
            base.SetupDialog(dialog, style);

            dialog.SetContentView(Resource.Layout.bottom_sheet_general_notif_layout);

            TextView titleLabel = dialog.FindViewById<TextView>(Resource.Id.titleLabel);
            TextView bodyLabel = dialog.FindViewById<TextView>(Resource.Id.bodyLabel);

            titleLabel.Text = title;
            bodyLabel.Text = body;
        }
    }
}
