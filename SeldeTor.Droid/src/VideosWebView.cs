using System;
using Android.Graphics;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Keeps the web view hidden behind a progress bar until a page finishes loading with no
    /// main-frame error and no pending redirect, and shows the error view on a main-frame error.
    /// </summary>
    public class VideosWebView : WebViewClient
    {
        bool loadingFinished = true;
        bool redirect;

        bool mError;
        ContentLoadingProgressBar progressBar;
        ErrorView errorView;

        public VideosWebView(ContentLoadingProgressBar pProgressBar, ErrorView pErrorView)
        {
            progressBar = pProgressBar;
            errorView = pErrorView;
        }

        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            // A URL requested while a load is still running counts as a redirect, so the finish of
            // the page being left does not reveal the view.
            if (!loadingFinished)
            {
                redirect = true;
            }

            loadingFinished = false;
            view.LoadUrl(url);
            // Returning true after loading the URL itself keeps every navigation inside this web
            // view.
            return true;
        }

        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            // A failed image or script of the page leaves the page shown.
            if (!request.IsForMainFrame)
                return;
            // Cleared when the next page starts, so a reload can show the page.
            mError = true;
            Console.WriteLine("Erreur chargement page");
            view.Visibility = ViewStates.Gone;
            progressBar.Visibility = ViewStates.Gone;
            errorView.Visibility = ViewStates.Visible;
        }

        public override void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
            loadingFinished = false;
            mError = false;

            progressBar.Visibility = ViewStates.Visible;
            view.Visibility = ViewStates.Gone;
        }

        public override void OnPageFinished(WebView view, string url)
        {
            // Example: page A starts and redirects to B before finishing. A's OnPageFinished sees
            // redirect set, keeps loadingFinished false and clears redirect. B's OnPageFinished
            // then sets loadingFinished and shows the view.
            if (!redirect)
            {
                loadingFinished = true;
            }

            if (loadingFinished && !redirect && !mError)
            {
                Console.WriteLine("Page terminée load sans erreurs");
                progressBar.Visibility = ViewStates.Gone;
                view.Visibility = ViewStates.Visible;
            }
            else
            {
                redirect = false;
            }
        }
    }
}
