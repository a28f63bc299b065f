/*
 * Loads the event's general information on a worker thread and shows the part in one language.
 * LoadInfos fetches the event's supported languages, picks the display language and fetches the
 * information, storing all three in fields. ShowInfos, run on the UI thread, rebuilds the list
 * from those fields and chooses which error to show. The language dialog only changes selectedLg
 * and calls ShowInfos again, while the error view's button calls LoadInfos for a full reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using Plugin.Connectivity;
using SeldeTor.Classes;

namespace SeldeTor.Droid
{
    /// <summary>
    /// The organiser's general information about the event, in one of the event's languages: the
    /// device language when the event supports it, else English, as for the notification topic.
    /// The language button offers the others.
    /// </summary>
    public class GeneralInformationsFragment : Android.Support.V4.App.Fragment
    {
        private MainEvtActivity activity;

        private LinearLayout languageLL;
        private TextView languageTV;
        private LinearLayout infosLL;
        private ProgressBar progressBar;
        private ErrorView errorView;

        /// <summary>
        /// Filled by LoadInfos and null until a language fetch succeeds; while null, the language
        /// row stays hidden.
        /// </summary>
        private List<string> languages;
        /// <summary>
        /// Language code compared with each GeneralInformation's Lg; it stays null if the first
        /// load fails before a choice is made.
        /// </summary>
        private string selectedLg;
        /// <summary>
        /// Every language's information as received; null when the last load failed.
        /// </summary>
        private List<GeneralInformation> infos;

        public GeneralInformationsFragment(MainEvtActivity act)
        {
            this.activity = act;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_general_informations, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            languageLL = view.FindViewById<LinearLayout>(Resource.Id.general_infos_language_LL);
            languageTV = view.FindViewById<TextView>(Resource.Id.general_infos_language_TV);
            infosLL = view.FindViewById<LinearLayout>(Resource.Id.general_infos_LL);
            progressBar = view.FindViewById<ProgressBar>(Resource.Id.general_infos_PB);
            errorView = view.FindViewById<ErrorView>(Resource.Id.general_infos_errorView);

            errorView.Error = ErrorView.ErrorType.NoContent;
            errorView.ButtonClick += (sender, e) => LoadInfos();
            errorView.Update();
            view.FindViewById<Button>(Resource.Id.general_infos_language_BTN).Click += EditLanguageBtn_Click;

            LoadInfos();
        }

        private void LoadInfos()
        {
            // The spinner is turned on and the error hidden before the worker starts, so a retry
            // from the error button shows progress instead of the old error.
            progressBar.Visibility = ViewStates.Visible;
            errorView.Visibility = ViewStates.Gone;

            new Thread(async () =>
            {
                try
                {
                    languages = await Rest.GetSupportedLanguages(activity.Evt);
                    // Example: device language "fr" with languages ["en", "fr"] gives "fr"; device
                    // "de" with the same list falls back to "en".
                    string deviceLg = Java.Util.Locale.Default.Language;
                    selectedLg = languages.Contains(deviceLg) ? deviceLg : "en";
                    infos = await new EvtManager().GetGeneralInformationWidgets(activity.Evt, selectedLg);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    // A failure in either fetch ends here; a null infos tells ShowInfos to show a
                    // network or server error rather than an empty state.
                    infos = null;
                }
                // The fields are written on the worker and read only after this post to the UI
                // thread.
                activity.RunOnUiThread(ShowInfos);
            }).Start();
        }

        /// <summary>
        /// The information arrives in every language at once, so a language change only filters
        /// it again.
        /// </summary>
        private void ShowInfos()
        {
            progressBar.Visibility = ViewStates.Gone;
            infosLL.RemoveAllViews();

            // With infos null nothing is drawn; otherwise only the entries whose Lg equals
            // selectedLg are drawn.
            var shown = infos == null ? new List<GeneralInformation>() : infos.Where(i => i.Lg == selectedLg).ToList();
            foreach (GeneralInformation info in shown)
            {
                View v = activity.LayoutInflater.Inflate(Resource.Layout.item_general_information, null, false);
                v.FindViewById<TextView>(Resource.Id.general_info_title_TV).Text = info.Title;
                v.FindViewById<TextView>(Resource.Id.general_info_subtitle_TV).Text = info.Subtitle;
                // Content arrives as HTML; ToString keeps only its text and drops the formatting.
                v.FindViewById<TextView>(Resource.Id.general_info_content_TV).Text = Html.FromHtml(info.Content).ToString();
                infosLL.AddView(v);
            }

            languageTV.Text = selectedLg?.ToUpper();
            // The language row shows only when there is another language to choose.
            languageLL.Visibility = languages != null && languages.Count > 1 ? ViewStates.Visible : ViewStates.Gone;

            if (shown.Any())
            {
                errorView.Visibility = ViewStates.Gone;
            }
            else
            {
                // A load that succeeded but has nothing in this language gives NoContent; a failed
                // load gives Connectivity when offline, else Default.
                var error = infos != null ? ErrorView.ErrorType.NoContent
                    : CrossConnectivity.Current.IsConnected ? ErrorView.ErrorType.Default : ErrorView.ErrorType.Connectivity;
                // Each Update subscribes the retry handler to the button again, so it runs only
                // when the kind of error changes.
                if (errorView.Error != error)
                {
                    errorView.Error = error;
                    errorView.Update();
                }
                errorView.Visibility = ViewStates.Visible;
            }
        }

        private void EditLanguageBtn_Click(object sender, EventArgs e)
        {
            var dialog = new SelectLanguageDialogFragment(activity, languages, selectedLg);
            dialog.ItemClick += (s, lg) =>
            {
                selectedLg = lg;
                ShowInfos();
            };
            dialog.Show(activity.SupportFragmentManager, "select_language");
        }
    }
}
