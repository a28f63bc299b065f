/*
 * Registers itself for activity lifecycle callbacks at startup and keeps CrossCurrentActivity
 * pointing at the latest created, started or resumed activity. On each resume of any activity
 * other than AppNeedUpdate, it fetches the latest Android version from Rest. If that version's
 * major part is higher, or the major parts match and its minor part is higher, it starts
 * AppNeedUpdate from the resumed activity.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace SeldeTor.Droid
{
    [Application]
    [MetaData("com.google.firebase.messaging.default_notification_icon", Resource = "@mipmap/ic_notification")]
    public class MainApplication : Application, Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// Xamarin uses this handle constructor when the Java runtime creates the Application
        /// instance.
        /// </summary>
        public MainApplication(IntPtr handle, JniHandleOwnership transer)
          : base(handle, transer)
        {
        }
        public override void OnCreate()
        {
            base.OnCreate();
            RegisterActivityLifecycleCallbacks(this);
        }

        /// <summary>
        /// Only the first two dot-separated numbers are compared. Latest "2.3" against installed
        /// "2.1.5" has the same major and 3 &gt; 1, so the update screen opens. "3.0" against "2.9"
        /// opens it on the major part alone.
        /// </summary>
        async void CheckAppVersion(Activity act)
        {
            var latestVersion = await Rest.GetAppLatestVersion("DROID");
            string[] latestParts = latestVersion.Split('.');

            var pInfo = PackageManager.GetPackageInfo(PackageName, 0);

            string currentVersion = pInfo.VersionName;
            string[] currentParts = currentVersion.Split('.');

            bool majDiff = Int32.Parse(latestParts[0]) > Int32.Parse(currentParts[0]);
            bool sameMaj = Int32.Parse(latestParts[0]) == Int32.Parse(currentParts[0]);
            bool minDiff = Int32.Parse(latestParts[1]) > Int32.Parse(currentParts[1]);

            if (majDiff || (sameMaj && minDiff))
            {
                act.StartActivity(typeof(AppNeedUpdate));
            }
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
            this.UnregisterActivityLifecycleCallbacks(this);
        }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState) =>
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivityResumed(Activity activity)
            {
                Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
            // Skipping AppNeedUpdate keeps the update screen from starting another copy of itself
            // each time it resumes.
            if (activity.GetType() != typeof(AppNeedUpdate)) CheckAppVersion(activity);
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity) =>
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;

        public void OnActivityStopped(Activity activity)
        {
        }
    }
}
