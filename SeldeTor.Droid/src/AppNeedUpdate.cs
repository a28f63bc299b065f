/*
 * Shows a screen asking the user to update the app. Its update button sends the user to the store
 * page for this app's package and closes the screen. It first tries the market URI, which an
 * installed store app handles, and falls back to the store's web page when no activity can handle
 * that intent.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Android.Widget;
using Android.Support.V7.App;

namespace SeldeTor.Droid
{
	[Activity(Label = "AppNeedUpdate", ScreenOrientation = ScreenOrientation.Portrait)]
	public class AppNeedUpdate : AppCompatActivity
	{
		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			SetContentView(Resource.Layout.App_NeedUpdate);

			TextView appNameTextView = FindViewById<TextView>(Resource.Id.appNameTextView);
			FindViewById<LTButton>(Resource.Id.updateButton).Click += (object sender, System.EventArgs e) => {
				doUpdate();
			};
		}

		void doUpdate()
		{
			string appPackageName = this.PackageName;
			try
			{
				Android.Net.Uri uri = Android.Net.Uri.Parse("market://details?id=" + appPackageName);
				Intent showWeb = new Intent(Intent.ActionView, uri);
				this.StartActivity(showWeb);
				this.Finish();
			}
			catch (ActivityNotFoundException)
			{
				Android.Net.Uri uri = Android.Net.Uri.Parse("http://play.google.com/store/apps/details?id=" + appPackageName);
				Intent showWeb = new Intent(Intent.ActionView, uri);
                this.StartActivity(showWeb);
                this.Finish();
			}
		}
	}
}
