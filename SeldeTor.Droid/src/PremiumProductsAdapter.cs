/*
 * Lists in-app billing products in a RecyclerView, one card per product showing its name, its
 * price, an icon and a colour chosen by position, plus a per-day price for known subscription ids.
 * Clicking a card's radio button raises RadioClick with that card's adapter position. The icon and
 * colour lists are filled in OnCreateViewHolder, so binding relies on a holder having been created
 * first, as RecyclerView does. The first bind in the adapter's life checks its radio button, and
 * every later bind clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Support.V4.Content;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Plugin.InAppBilling.Abstractions;

namespace SeldeTor.Droid
{
    public class PremiumProductsAdapter : RecyclerView.Adapter
    {
        public event EventHandler<int> RadioClick;

        List<InAppBillingProduct> products;
        Activity activity;

        List<Drawable> drawables;
        List<ColorStateList> colors;

        /// <summary>
        /// Only the very first OnBindViewHolder call sees true, which checks that row; rebinding
        /// the same row later clears it.
        /// </summary>
        bool isFirstLoad = true;

        public PremiumProductsAdapter(List<InAppBillingProduct> pProducts, Activity pActivity)
        {
            products = pProducts;
            activity = pActivity;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.premium_layout, parent, false);

            PremiumProductsViewHolder vh = new PremiumProductsViewHolder(view, OnRadioClick);

            drawables = new List<Drawable> { ContextCompat.GetDrawable(activity, Resource.Drawable.achive), ContextCompat.GetDrawable(activity, Resource.Drawable.boy_run), ContextCompat.GetDrawable(activity, Resource.Drawable.club), ContextCompat.GetDrawable(activity, Resource.Drawable.running) };
            colors = new List<ColorStateList> { ContextCompat.GetColorStateList(activity, Resource.Color.leave_costs), ContextCompat.GetColorStateList(activity, Resource.Color.my_privileges), ContextCompat.GetColorStateList(activity, Resource.Color.publish_my_results), ContextCompat.GetColorStateList(activity, Resource.Color.career_follow_up) };

            return vh;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            PremiumProductsViewHolder vh = holder as PremiumProductsViewHolder;
            // The literal store suffix is removed from the product name.
            vh.ProductTitleTextView.Text = products[position].Name.Replace("(LiveInfo by SeldeTor)", "");

            // Days stays 1 for any other product id, which leaves the per-day text empty; three
            // months count as 93 days and a year as 365.
            int days = 1;

            switch (products[position].ProductId)
            {
                case "1_week_subscr":
                    days = 7;
                    break;

                case "3_months_subscr":
                    days = 3 * 31;
                    break;

                case "1_year_subscr":
                    days = 1 * 365;
                    break;

            }

            if (days != 1)
            {
                // Takes the first number in the localized price, keeping any comma or dot, and
                // parses it with the current culture. Example: "€9.99" for 1_week_subscr in a
                // dot-decimal culture gives 9.99 / 7, which rounds to 1.427 at three places and is
                // shown as "1.427 EUR/" followed by the premium_day string.
                var prixtotal = float.Parse(Regex.Match(products[position].LocalizedPrice, @"[0-9]+[,\.]*[0-9]*").Value);
                vh.ProductDescrTextView.Text = Math.Round(prixtotal / days, 3) + " " + products[position].CurrencyCode + "/" + activity.GetString(Resource.String.premium_day);
            }
            else
            {
                vh.ProductDescrTextView.Text = "";
            }

            vh.PriceTextView.Text = products[position].LocalizedPrice;

            // Positions 0 to 3 get their own icon and price colour, and any later position reuses
            // the last pair.
            if(position < drawables.Count)
            {
                vh.ImageView.SetImageDrawable(drawables[position]);
                vh.PriceTextView.SetTextColor(colors[position]);
            }
            else
            {
                vh.ImageView.SetImageDrawable(drawables.LastOrDefault());
                vh.PriceTextView.SetTextColor(colors.LastOrDefault());
            }

            if (isFirstLoad)
            {
                isFirstLoad = false;
                vh.RadioButton.Checked = true;
            }
            else
            {
                vh.RadioButton.Checked = false;
            }
        }

        public override int ItemCount => products.Count;

        void OnRadioClick(int position)
        {
            RadioClick?.Invoke(this, position);
        }


    }

    /// <summary>
    /// Holds the views of one product card and reports radio button clicks through the callback
    /// passed to the constructor.
    /// </summary>
    public class PremiumProductsViewHolder : RecyclerView.ViewHolder
    {
        public TextView ProductTitleTextView { get; private set; }

        public TextView ProductDescrTextView { get; private set; }

        public TextView PriceTextView { get; private set; }

        public ImageView ImageView { get; private set; }

        public RadioButton RadioButton { get; private set; }

        public PremiumProductsViewHolder(View itemView, Action<int> purchase) : base(itemView)
        {
            ProductTitleTextView = itemView.FindViewById<TextView>(Resource.Id.premium_product_name);
            ProductDescrTextView = itemView.FindViewById<TextView>(Resource.Id.premium_product_name_description);
            PriceTextView = itemView.FindViewById<TextView>(Resource.Id.premium_product_price);

            ImageView = itemView.FindViewById<ImageView>(Resource.Id.imageview_premium);

            RadioButton = itemView.FindViewById<RadioButton>(Resource.Id.premium_radio_button_id);
            // AdapterPosition is read at click time, so the reported index is the row's current
            // position after it has been rebound.
            RadioButton.Click += delegate (object sender, EventArgs e)
            {
                purchase(AdapterPosition);
            };
        }
    }
}
