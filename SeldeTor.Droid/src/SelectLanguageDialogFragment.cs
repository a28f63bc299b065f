/*
 * Shows a dialog of radio buttons, one per language in the list it was built with, with the
 * current language checked. On the button press it hands the chosen language to ItemClick and
 * closes. Each radio button's Id is its index in languages, which is how the checked button maps
 * back to a language string.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Util;
using static Android.Views.ViewGroup;

namespace SeldeTor.Droid
{
    public class SelectLanguageDialogFragment : Android.Support.V4.App.DialogFragment
    {
        private Context ctx;
        private List<string> languages;
        /// <summary>
        /// Assigned by the caller. It receives the language as it appears in the list, not the
        /// upper-cased label.
        /// </summary>
        public EventHandler<string> ItemClick;
        private string selectedLg;

        public SelectLanguageDialogFragment(Context pCtx, List<string> pLanguages, string pSelectedLg)
        {
            this.ctx = pCtx;
            this.languages = pLanguages;
            this.selectedLg = pSelectedLg;
        }

        public SelectLanguageDialogFragment()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Recreated by the system, the dialog has lost its languages and handler, so it closes.
            if (languages == null)
                Dismiss();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.dialog_selectlanguage, null, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            RadioGroup rg = view.FindViewById<RadioGroup>(Resource.Id.rg);
            Button btn = view.FindViewById<Button>(Resource.Id.selectLanguageBtn);
            
            int index = 0;
            foreach (string lg in languages)
            {
                RadioButton rb = new RadioButton(this.ctx);
                rb.Text = lg.ToUpper();
                // Ids 0, 1, 2… match list positions. For ["en", "fr"] with "fr" selected, the
                // button with Id 1 starts checked.
                rb.Id = index;
                rb.Checked = lg == this.selectedLg;
                rg.AddView(rb);
                index++;
            }

            btn.Click += (object sender, EventArgs e) =>
             {
                 // With nothing checked, CheckedRadioButtonId is -1: the dialog stays open.
                 if (rg.CheckedRadioButtonId < 0)
                     return;
                 this.ItemClick(sender, languages[rg.CheckedRadioButtonId]);
                 this.Dismiss();
             };
        }

        public override void OnResume()
        {
            base.OnResume();
            // The dialog takes 80% of the screen width, for example 864 px on a 1080 px wide
            // screen, and only the height its content needs.
            var width = (int)(ctx.Resources.DisplayMetrics.WidthPixels * 0.80);
            Dialog.Window.SetLayout(width, ViewGroup.LayoutParams.WrapContent);
        }

    }
}
