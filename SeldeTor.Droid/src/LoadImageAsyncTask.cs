/*
 * Downloads an image off the UI thread and shows it in the eventImg view inside a given view,
 * trying the base URL with ".png" first and then ".jpg". OnPreExecute finds the ImageView on the
 * UI thread and OnPostExecute fills or hides it. The given view is added to the optional layout
 * whether or not the download works.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Net;

namespace SeldeTor.Droid
{
    public class LoadImageAsyncTask : AsyncTask<string, int, Bitmap>
    {
        string mUrl;
        Context mCtx;
        View mView;
        /// <summary>
        /// Optional container; when null the view is only updated and not added anywhere.
        /// </summary>
        LinearLayout mLl;
        ImageView iv;

        public LoadImageAsyncTask(string url, Context context, View view, LinearLayout ll = null)
        {
            mUrl = url;
            mCtx = context;
            mView = view;
            mLl = ll;
        }

        protected override void OnPreExecute()
        {
            base.OnPreExecute();
            iv = mView.FindViewById<ImageView>(Resource.Id.eventImg);
        }

        /// <summary>
        /// The execute arguments are ignored and the address comes from the constructor. Any
        /// failure on the PNG attempt falls back to JPG, and a second failure yields null.
        /// </summary>
        protected override Bitmap RunInBackground(params string[] @params)
        {
            Bitmap bitmap;

            URL url = new URL(mUrl + ".png");
            try
            {
                bitmap = BitmapFactory.DecodeStream(url.OpenConnection().InputStream);
            }
            catch
            {
                try
                {
                    url = new URL(mUrl + ".jpg");
                    bitmap = BitmapFactory.DecodeStream(url.OpenConnection().InputStream);
                }
                catch
                {
                    bitmap = null;
                }
            }

            return bitmap;
        }

        protected override void OnPostExecute(Bitmap result)
        {
            if(result != null)
            {
                iv.SetImageBitmap(result);
                if(mLl != null)
                    mLl.AddView(mView);
            }
            else
            {
                // A failed download collapses the ImageView so the rest of the view still shows.
                iv.Visibility = ViewStates.Gone;
                if (mLl != null)
                    mLl.AddView(mView);
            }
        }

    }
}
