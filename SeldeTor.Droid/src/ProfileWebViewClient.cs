/*
 * Switches between a progress bar, a web view and an error layout as a page loads. A load start
 * shows the progress bar, a main-frame error hides the page and shows the error layout, and a
 * finished load without an error shows the page. isError carries the error into OnPageFinished, so
 * a failed load leaves the error layout in place.
 */
using System;
using Android.Graphics;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace SeldeTor.Droid
{
    public class ProfileWebViewClient : WebViewClient
    {
        ProgressBar progressBar;
        LinearLayout errorLinearLayout;
        WebView webView;

        bool loadingFinished = true;
        bool isError;

        public ProfileWebViewClient(ProgressBar pProgressBar, LinearLayout pError, WebView pWebView)
        {
            progressBar = pProgressBar;
            errorLinearLayout = pError;
            webView = pWebView;
        }

       

        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            // A failed image or script of the page leaves the page shown.
            if (!request.IsForMainFrame)
                return;
            isError = true;
            Console.WriteLine("Erreur chargement page");

            progressBar.Visibility = ViewStates.Gone;
            webView.Visibility = ViewStates.Gone;

            errorLinearLayout.Visibility = ViewStates.Visible;
        }

        public override void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
            loadingFinished = false;
            // Each new load clears the error flag, so a retry that succeeds shows the page again.
            isError = false;
            progressBar.Visibility = ViewStates.Visible;
        }

        public override void OnPageFinished(WebView view, string url)
        {
            if (!isError)
            {
                Console.WriteLine("Page terminée load sans erreurs");
                progressBar.Visibility = ViewStates.Gone;
                webView.Visibility = ViewStates.Visible;
                errorLinearLayout.Visibility = ViewStates.Gone;
            }
        }



    }

}
