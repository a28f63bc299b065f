using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using System;

namespace SeldeTor.Droid
{
    /// <summary>
    /// Holds one favourite-runner chip; the listener receives the adapter position of a chip whose
    /// cross was tapped.
    /// </summary>
    public class FavsChipViewHolder : RecyclerView.ViewHolder
    {
        public TextView runnerChip { get; private set; }

        public FavsChipViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            runnerChip = itemView.FindViewById<TextView>(Resource.Id.runnerChip);

            runnerChip.Touch += (sender, e) =>
            {
                if (e.Event.Action == MotionEventActions.Up) // check if touch event was a release on the 'X'
                {
                    // Index 2 is the right-hand compound drawable, so only a release within its
                    // width from the chip's right edge counts as a tap on the cross. GetX is
                    // relative to the chip, so the edge is its width, not its Right in the parent.
                    if (e.Event.GetX() >= runnerChip.Width - runnerChip.GetCompoundDrawables()[2].Bounds.Width()) // check that release location is within the 'X'
                        listener(this.AdapterPosition);
                }
                // Every touch is consumed, so the chip gets no other click handling.
                e.Handled = true;
            };
        }
    }
}
