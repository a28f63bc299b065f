/*
 * Shows one notification in a bottom sheet. The constructor stores the event id and the
 * notification. SetupDialog inflates the layout, attaches a BottomSheetCallback that dismisses the
 * fragment once the sheet is dragged to hidden, and fills the text views from the notification.
 * The parameterless constructor leaves the notification null, and OnCreate reads that as a sheet
 * the system has recreated.
 */
using System;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Views;
using Android.Widget;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Detail sheet for one notification. It gets its data through the constructor rather than
    /// arguments, so a sheet the system recreates closes itself.
    /// </summary>
    public class NotifBottomSheetDialogFragment : Android.Support.Design.Widget.BottomSheetDialogFragment
    {
        private string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        private string evtId;
        private Notif notif;

        /// <summary>
        /// NotifsFragment calls this when an item is tapped. The event id and notification are held
        /// only in these two fields.
        /// </summary>
        public NotifBottomSheetDialogFragment(string pEvtId, Notif pNotif)
        {
            evtId = pEvtId;
            notif = pNotif;
        }

        /// <summary>
        /// Android needs a parameterless constructor to recreate a fragment on its own. Here it
        /// leaves evtId and notif null.
        /// </summary>
        public NotifBottomSheetDialogFragment()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Recreated by the system, the sheet has lost its notification, so it closes.
            if (notif == null)
                Dismiss();
        }

        public override void SetupDialog(Dialog dialog, int style)
        {
            base.SetupDialog(dialog, style);

            View contentView = View.Inflate(Context, Resource.Layout.fragment_item_notif, null);
            dialog.SetContentView(contentView);

            // The inflated view's parent is the sheet container that the dialog builds around the
            // content, and its layout params carry the BottomSheetBehavior. The parent exists only
            // after SetContentView, so this must follow that call.
            CoordinatorLayout.Behavior behavior = ((CoordinatorLayout.LayoutParams)((View)contentView.Parent).LayoutParameters).Behavior;
            if (behavior != null && behavior is BottomSheetBehavior)
            {
                ((BottomSheetBehavior)behavior).SetBottomSheetCallback(new BottomSheetCallback(this));
            }

            // The names run Monday first. This matches the (DayOfWeek + 6) % 7 index below rather
            // than the DayOfWeek enum, which starts at Sunday.
            string[] dayNames = { GetString(Resource.String.notifs_monday),
                                  GetString(Resource.String.notifs_tuesday),
                                  GetString(Resource.String.notifs_wednesday),
                                  GetString(Resource.String.notifs_thursday),
                                  GetString(Resource.String.notifs_friday),
                                  GetString(Resource.String.notifs_saturday),
                                  GetString(Resource.String.notifs_sunday) };

            // The avatar and gender rows are both hidden, so the gender image set below is not
            // displayed.
            contentView.FindViewById<LinearLayout>(Resource.Id.notifAvatarLinearLayout).Visibility = ViewStates.Gone;
            contentView.FindViewById<LinearLayout>(Resource.Id.notifGenderLinearLayout).Visibility = ViewStates.Gone;

            // Type 2 notifications get the notifs_passed string after the friend's name. Every
            // other type shows the name alone.
            if (notif.Type == 2)
            {
                contentView.FindViewById<TextView>(Resource.Id.notifNameTextView).Text = notif.FriendName + " " + GetString(Resource.String.notifs_passed);
                contentView.FindViewById<ImageView>(Resource.Id.notifGenderImageView).SetImageResource(Resource.Drawable.gender_woman);
            }
            else
            {
                contentView.FindViewById<TextView>(Resource.Id.notifNameTextView).Text = notif.FriendName;
                contentView.FindViewById<ImageView>(Resource.Id.notifGenderImageView).SetImageResource(Resource.Drawable.gender_man);
            }

            // Builds the point, day and time line. For example, a CheckedTime on a Sunday at 9:05
            // has DayOfWeek 0, and (0 + 6) % 7 = 6 picks notifs_sunday, giving "9:05". The hour is
            // not padded, while minutes always show two digits.
            contentView.FindViewById<TextView>(Resource.Id.notifPointTextView).Text = notif.PointName + " " + GetString(Resource.String.notifs_on) + " " + dayNames[((int)notif.CheckedTime.DayOfWeek + 6) % 7] + " " + notif.CheckedTime.Hour.ToString() + ":" + notif.CheckedTime.Minute.ToString("00");
            contentView.FindViewById<TextView>(Resource.Id.notifRankTextView).Text = notif.Rank.ToString() + "°";
            contentView.FindViewById<TextView>(Resource.Id.notifSpeedTextView).Text = notif.Speed.ToString() + " Km/h";
            contentView.FindViewById<TextView>(Resource.Id.notifTimeTextView).Text = notif.RunningTime;
        }
    }

    /// <summary>
    /// Watches the sheet's drag state so that a sheet dragged fully down also dismisses its
    /// fragment.
    /// </summary>
    public class BottomSheetCallback : BottomSheetBehavior.BottomSheetCallback
    {
        private NotifBottomSheetDialogFragment notifBottomSheetDialogFragment;

        public BottomSheetCallback(NotifBottomSheetDialogFragment pNotifBottomSheetDialogFragment)
        {
            notifBottomSheetDialogFragment = pNotifBottomSheetDialogFragment;
        }

        public override void OnSlide(View bottomSheet, float slideOffset)
        {
        }

        /// <summary>
        /// Only the hidden state is acted on. Every other state change and every slide offset is
        /// ignored.
        /// </summary>
        public override void OnStateChanged(View bottomSheet, int newState)
        {
            if (newState == BottomSheetBehavior.StateHidden)
            {
                notifBottomSheetDialogFragment.Dismiss();
            }
        }
    }
}
