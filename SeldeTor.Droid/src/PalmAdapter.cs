/*
 * Binds an array of Palmares records to PalmCardView cards, one card per element, through
 * PalmViewHolder. Each bind sets or hides the optional parts (name label, sex ranking) in both
 * directions, so a recycled card does not keep the previous row's state.
 */
using System.Linq;
using Android.Content;
using Android.Support.V7.Widget;
using Android.Views;

namespace SeldeTor.Droid
{
    public class PalmAdapter : RecyclerView.Adapter
    {
        private Palmares[] mPalmares;
        private Context context;

        public PalmAdapter(Palmares[] pPalmares, Context pContext)
        {
            mPalmares = pPalmares;
            context = pContext;
        }

        // Creates new cards
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var inflater = LayoutInflater.From(parent.Context);
            View view = inflater.Inflate(Resource.Layout.PalmCardView, parent, false);
            return new PalmViewHolder(view);
        }

        // Fill in the contents of the card (invoked by the layout manager):
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var pvHolder = holder as PalmViewHolder;

            // The name block is shown only when LastName is non-null. A non-empty Cote is added in
            // parentheses, so LastName "X" with Cote "650" gives "X (650)".
            if (mPalmares[position].LastName != null)
            {
                pvHolder.palmLabel.Visibility = ViewStates.Visible;
                pvHolder.firstName.Text = mPalmares[position].FirstName;
                pvHolder.lastName.Text = mPalmares[position].LastName + (mPalmares[position].Cote != "" ? " (" + mPalmares[position].Cote + ")" : "");
            }
            else
            {
                pvHolder.palmLabel.Visibility = ViewStates.Gone;
            }

            // Ranks with one digit get three trailing spaces: 7 gives "7°   ", while 12 gives
            // "12°".
            pvHolder.clt.Text = mPalmares[position].Clt + "°" + (mPalmares[position].Clt.ToString().Count() == 1 ? "   " : "");
            // A CltSex of 0 hides both the sex ranking and the lady view. Any other value shows
            // both, for example 4 gives "4°".
            if (mPalmares[position].CltSex != 0)
            {
                pvHolder.cltSex.Text = mPalmares[position].CltSex + "°";
                pvHolder.cltSex.Visibility = ViewStates.Visible;
                pvHolder.lady.Visibility = ViewStates.Visible;
            }
            else
            {
                pvHolder.cltSex.Visibility = ViewStates.Gone;
                pvHolder.lady.Visibility = ViewStates.Gone;
            }
            pvHolder.evt.Text = mPalmares[position].EvtPalm;
            // With no race name, the text is Km plus " Km" (42 gives "42 Km"), or empty when Km is
            // 0. With a name, Km is added in parentheses only when it is not 0, so "R" with 42
            // gives "R (42Km)".
            if (mPalmares[position].Race.Equals(""))
            {
                pvHolder.race.Text = mPalmares[position].Km != 0 ? mPalmares[position].Km + " Km" : "";
            }
            else
            {
                if (mPalmares[position].Km == 0)
                {
                    pvHolder.race.Text = mPalmares[position].Race;
                }
                else
                {
                    pvHolder.race.Text = mPalmares[position].Race + " (" + mPalmares[position].Km + "Km)";
                }
            }
            // Adding "" turns Year into its string form.
            pvHolder.year.Text = mPalmares[position].Year + "";
            pvHolder.tps.Text = mPalmares[position].Tps;
        }

        // Return the size of the dataset (invoked by the layout manager):
        public override int ItemCount
        {
            get { return mPalmares.Length; }
        }
    }
}
