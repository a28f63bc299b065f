// Stand-in for Com.Nostra13.Universalimageloader (Xamarin binding of Universal Image Loader): fetches an image URL and reports to a listener.
using System;
using System.IO;
using System.Net.Http;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Com.Nostra13.Universalimageloader.Core.Assist;
using Com.Nostra13.Universalimageloader.Core.Listener;

namespace Com.Nostra13.Universalimageloader.Core
{
    public sealed class ImageLoaderConfiguration : Java.Lang.Object
    {
        ImageLoaderConfiguration(Context context)
        {
            Context = context;
        }

        internal Context Context { get; }

        public static ImageLoaderConfiguration CreateDefault(Context context)
        {
            return new ImageLoaderConfiguration(context);
        }
    }

    public sealed class DisplayImageOptions : Java.Lang.Object
    {
        internal bool IsCacheOnDisk { get; private set; }

        public class Builder : Java.Lang.Object
        {
            bool cacheOnDisk;

            public Builder CacheOnDisk(bool cacheOnDisk)
            {
                this.cacheOnDisk = cacheOnDisk;
                return this;
            }

            public DisplayImageOptions Build()
            {
                return new DisplayImageOptions { IsCacheOnDisk = cacheOnDisk };
            }
        }
    }

    public class ImageLoader : Java.Lang.Object
    {
        static readonly ImageLoader instance = new ImageLoader();
        static readonly HttpClient http = new HttpClient();

        ImageLoaderConfiguration configuration;

        public static ImageLoader Instance { get { return instance; } }

        /// <summary>
        /// A null configuration is stored like any other here, whereas Universal Image Loader's
        /// init throws IllegalArgumentException for null; both ignore a second init once a
        /// configuration is set.
        /// </summary>
        public void Init(ImageLoaderConfiguration configuration)
        {
            if (this.configuration == null)
                this.configuration = configuration;
        }

        public void LoadImage(string uri, DisplayImageOptions options, IImageLoadingListener listener)
        {
            LoadImage(uri, null, options, listener);
        }

        // Fetched off the UI thread; the listener hears the outcome on the UI thread.
        public void LoadImage(string uri, ImageSize targetImageSize, DisplayImageOptions options, IImageLoadingListener listener)
        {
            if (configuration == null)
                throw new Java.Lang.IllegalStateException("ImageLoader must be init with configuration before using");
            listener?.OnLoadingStarted(uri, null);
            // Fetches over HTTP(S) only and ignores targetImageSize and options, so nothing is
            // scaled or cached in memory or on disk; the library also reads file, content, assets
            // and drawable URIs, caches by its options and decodes down to the target size.
            System.Threading.Tasks.Task.Run(async () =>
            {
                Bitmap bitmap = null;
                FailReason failure = null;
                try
                {
                    using (HttpResponseMessage response = await http.GetAsync(uri))
                    {
                        if (!response.IsSuccessStatusCode)
                            failure = new FailReason(FailReason.FailType.IoError, new IOException("HTTP " + (int)response.StatusCode + " for " + uri));
                        else
                        {
                            bitmap = BitmapFactory.DecodeStream(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
                            if (bitmap == null)
                                failure = new FailReason(FailReason.FailType.DecodingError, null);
                        }
                    }
                }
                catch (Exception e)
                {
                    failure = new FailReason(FailReason.FailType.IoError, e);
                }
                if (listener == null)
                    return;
                Android.OS.MainThread.Post(() =>
                {
                    if (failure != null)
                        listener.OnLoadingFailed(uri, null, failure);
                    else
                        listener.OnLoadingComplete(uri, null, bitmap);
                });
            });
        }
    }
}

namespace Com.Nostra13.Universalimageloader.Core.Assist
{
    public class ImageSize : Java.Lang.Object
    {
        public ImageSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }

    public class FailReason : Java.Lang.Object
    {
        public enum FailType
        {
            IoError,
            DecodingError
        }

        internal FailReason(FailType type, Exception cause)
        {
            Type = type;
            Cause = cause;
        }

        public FailType Type { get; }

        public Exception Cause { get; }
    }
}

namespace Com.Nostra13.Universalimageloader.Core.Listener
{
    public interface IImageLoadingListener : Android.Runtime.IJavaObject
    {
        void OnLoadingCancelled(string imageUri, View view);
        void OnLoadingComplete(string imageUri, View view, Bitmap loadedImage);
        void OnLoadingFailed(string imageUri, View view, FailReason failReason);
        void OnLoadingStarted(string imageUri, View view);
    }
}
