/*
 * Refreshes the notifications screen when a broadcast arrives. It calls DisplayNotifs only when
 * three things hold: the activity passed at construction is a MainEvtActivity, the intent's "type"
 * extra is 0, and that activity currently presents a NotifsFragment. Every other broadcast is
 * ignored.
 */
using Android.App;
using Android.Content;
using Android.Util;

namespace SeldeTor.Droid
{
    public class NotifsBroadcastReceiver : BroadcastReceiver
    {
        private readonly Activity activity;

        public NotifsBroadcastReceiver(Activity pActivity)
        {
            activity = pActivity;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            if (activity is MainEvtActivity)
            {
                MainEvtActivity mainEvtActivity = activity as MainEvtActivity;

                // Bundle.GetInt returns 0 when the key is absent, so a broadcast that carries
                // extras but no "type" also triggers the refresh.
                if (intent.Extras.GetInt("type") == 0)
                {
                    if (mainEvtActivity.presentedFragment is NotifsFragment)
                    {
                        NotifsFragment notifsFragment = mainEvtActivity.presentedFragment as NotifsFragment;
                        notifsFragment.DisplayNotifs();
                    }
                }
            }
        }
    }
}
