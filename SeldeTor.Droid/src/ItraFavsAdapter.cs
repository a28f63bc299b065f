using Android.Content;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Lists favourite runners and raises ItemClick with the tapped runner's Doss as a string.
    /// </summary>
    public class ItraFavsAdapter : RecyclerView.Adapter
    {
        public event System.EventHandler<string> ItemClick;
        private ItraFav[] mItraFavs;
        private Context context;
        /// <summary>
        /// Only the last created or bound holder is kept; it is rebound per call and carries no
        /// per-row state.
        /// </summary>
        ItraFavsViewHolder vh;

        public ItraFavsAdapter(ItraFav[] pItraFav, Context pContext)
        {
            mItraFavs = pItraFav;
            context = pContext;
        }

        // Creates new cards
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var inflater = LayoutInflater.From(parent.Context);
            var view = inflater.Inflate(Resource.Layout.ItraFavsCardView, parent, false);
            vh = new ItraFavsViewHolder(view, OnClick);
            return vh;
        }

        // Fill in the contents of the card (invoked by the layout manager):
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            vh = holder as ItraFavsViewHolder;

            vh.RunnerNameTextView.Text = string.Format("{0} {1} - {2}", mItraFavs[position].FirstName, mItraFavs[position].LastName, mItraFavs[position].Doss);
            vh.ItraCotationTextView.Text = mItraFavs[position].Cote.ToString();
            vh.CountryTextView.Text = mItraFavs[position].Country;
            vh.CatTextView.Text = mItraFavs[position].Cat;
            vh.RunningTimeTextView.Text = mItraFavs[position].Tps;

            // These five State codes have a status text; any other code shows none, so a recycled
            // row keeps neither the previous text nor its running-time visibility.
            switch (mItraFavs[position].State)
            {
                case "a":
                {
                    vh.LastPointTextView.Text = context.GetString(Resource.String.Stopped) + " - " + mItraFavs[position].LastPt;
                    vh.RunningTimeLinearLayout.Visibility = ViewStates.Visible;
                    break;
                }
                case "f":
                {
                    vh.LastPointTextView.Text = context.GetString(Resource.String.Arrived) ?? "";
                    vh.RunningTimeLinearLayout.Visibility = ViewStates.Visible;
                    break;
                }
                case "f2":
                {
                    vh.LastPointTextView.Text = context.GetString(Resource.String.DisqualifiedAfterArrival) ?? "";
                    vh.RunningTimeLinearLayout.Visibility = ViewStates.Visible;
                    break;
                }
                // Running time is hidden for this state, so every other case, default included,
                // must set it Visible again for recycled rows.
                case "np":
                {
                    vh.LastPointTextView.Text = context.GetString(Resource.String.NoStart) ?? "";
                    vh.RunningTimeLinearLayout.Visibility = ViewStates.Gone;
                    break;
                }
                case "r":
                {
                    vh.LastPointTextView.Text = context.GetString(Resource.String.Abandonned) + " - " + mItraFavs[position].LastPt;
                    vh.RunningTimeLinearLayout.Visibility = ViewStates.Visible;
                    break;
                }
                default:
                {
                    vh.LastPointTextView.Text = "";
                    vh.RunningTimeLinearLayout.Visibility = ViewStates.Visible;
                    break;
                }
            }
        }

        // Return the size of the dataset (invoked by the layout manager):
        public override int ItemCount
        {
            get { return mItraFavs.Length; }
        }

        /// <summary>
        /// position comes from AdapterPosition, which is -1 while the row has no position and would
        /// index out of range.
        /// </summary>
        private void OnClick(int position)
        {
            ItemClick?.Invoke(this, mItraFavs[position].Doss.ToString());
       }
    }
}
