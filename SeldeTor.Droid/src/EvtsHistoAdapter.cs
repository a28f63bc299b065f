/*
 * Binds one RecyclerView row per event group, showing the logo, the name and a comma-separated
 * list of edition years. Tapping a row opens a single-choice dialog of that group's years, and OK
 * raises ItemClick with the chosen edition. The adapter keeps the list object the caller passes in
 * and reads it on each bind and click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Views;
using Android.Widget;
using Com.Nostra13.Universalimageloader.Core;
using Com.Nostra13.Universalimageloader.Core.Assist;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Holds the four views of one row and forwards clicks as the holder's current adapter
    /// position.
    /// </summary>
    public class EvtHistoViewHolder : RecyclerView.ViewHolder
    {
        public TextView evt { get; private set; }

        public TextView descr { get; private set; }
        public TextView year { get; private set; }
        public ImageView logo { get; private set; }
        public EvtHistoViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            evt = itemView.FindViewById<TextView>(Resource.Id.textView29);
            descr = itemView.FindViewById<TextView>(Resource.Id.textView28);
            year = itemView.FindViewById<TextView>(Resource.Id.textView67);
            logo = itemView.FindViewById<ImageView>(Resource.Id.imageView22);
            // The position is read when the click happens, so a recycled row reports the index it
            // is currently bound to.
            itemView.Click += (sender, e) => listener(base.AdapterPosition);
        }
    }
    public class EvtsHistoAdapter : RecyclerView.Adapter
    {
        public List<List<Evt>> mEvts;
        public Activity mActivity;

        public event EventHandler<Evt> ItemClick;
        DisplayImageOptions optionsUIL;

        public EvtsHistoAdapter(Activity activity, List<List<Evt>> evts)
        {
            mEvts = evts;
            mActivity = activity;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.EvtInfo, parent, false);
            var vh = new EvtViewHolder(itemView, OnClick);

            // Disk caching is turned on for the logo loads in OnBindViewHolder, and these options
            // are rebuilt each time a holder is created.
            optionsUIL = new DisplayImageOptions.Builder()
                 .CacheOnDisk(true).Build();
            return vh;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var vh = holder as EvtViewHolder;
            Console.WriteLine(mEvts[position][0].EvtId);
            // The old bitmap is cleared before the asynchronous load, so a recycled row does not
            // show another event's logo in the meantime.
            vh.Logo.SetImageBitmap(null);
            ImageLoader.Instance.LoadImage("https://" + mEvts[position][0].Url + "/images/logo.png", new ImageSize(40, 40), optionsUIL, new EvtsImageLoadingListener("png", ImageLoader.Instance, mEvts[position][0], vh.Logo));
            vh.Evt.Text = Html.FromHtml(mEvts[position][0].EvtName).ToString();
            vh.Descr.Text = "";
            foreach (Evt evt in mEvts[position])
            {
                // The year is the text before the first '-' in Date. For example, dates
                // "2018-05-02" and "2019-06-01" build "2018, 2019, ", and TrimEnd then strips the
                // trailing comma and space to leave "2018, 2019".
                vh.Descr.Text += evt.Date.Split('-')[0] + ", ";
            }
            vh.Descr.Text = vh.Descr.Text.TrimEnd(new char[] { ',', ' ' });
        }

        public override int ItemCount
        {
            get { return mEvts.Count; }
        }
        void OnClick(int position)
        {
            //open choice years dialog
            Evt selectedEvt;
            // With no subscriber attached, a tap does nothing and no dialog opens.
            if (ItemClick != null)
            {
                // The default choice is the first edition, matching checked index 0 in the dialog.
                selectedEvt = mEvts[position][0];
                List<string> evtsYears = new List<string>();
                foreach (Evt evt in mEvts[position])
                {
                    evtsYears.Add(evt.Date.Split('-')[0]);
                }
                
                var builder = new Android.Support.V7.App.AlertDialog.Builder(mActivity)
                    .SetTitle(mEvts[position][0].EvtName)
                    .SetSingleChoiceItems(evtsYears.ToArray(), 0, (sender, e) =>
                    {
                        // The list of years is built in the same order as the group, so e.Which
                        // also indexes the matching edition.
                        selectedEvt = mEvts[position][e.Which];
                    })
                    .SetPositiveButton(Resource.String.OkDialogBox, (senderAlert, args) =>
                    {
                        ItemClick(this, selectedEvt);
                    })
                     .SetNegativeButton(Resource.String.CancelDialogBox, (senderAlert, args) =>
                     {
                        
                     });

                // Cancel closes the dialog without raising ItemClick.
                builder.Create().Show();
            }
        }
    }
}
