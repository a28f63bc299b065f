// Stand-in for Com.Sothree.Slidinguppanel (Xamarin binding of AndroidSlidingUpPanel): a panel that keeps its state and tells its listeners.
using System.Collections.Generic;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Com.Sothree.Slidinguppanel
{
    public class SlidingUpPanelLayout : ViewGroup
    {
        readonly List<IPanelSlideListener> listeners = new List<IPanelSlideListener>();
        PanelState state = PanelState.Collapsed;

        public SlidingUpPanelLayout(Context context) : base(context)
        {
            Click += Toggle;
        }

        public SlidingUpPanelLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Click += Toggle;
        }

        // A tap on the panel's handle opens it, or closes it when open.
        void Toggle(object sender, System.EventArgs e)
        {
            SetPanelState(state == PanelState.Expanded ? PanelState.Collapsed : PanelState.Expanded);
        }

        internal PanelState State { get { return state; } }

        // While collapsed only the panel's handle (its first child) shows: the rest of the panel lies below the screen.
        internal bool OffScreen(View view)
        {
            ViewGroup panel = ChildCount > 1 ? GetChildAt(1) as ViewGroup : null;
            return state == PanelState.Collapsed && panel != null && view.Parent == panel && view != panel.GetChildAt(0);
        }

        public void AddPanelSlideListener(IPanelSlideListener listener)
        {
            listeners.Add(listener);
        }

        public void SetPanelState(PanelState newState)
        {
            if (newState == state)
                return;
            PanelState previous = state;
            state = newState;
            foreach (IPanelSlideListener listener in listeners.ToArray())
            {
                listener.OnPanelSlide(this, newState == PanelState.Expanded ? 1f : 0f);
                listener.OnPanelStateChanged(this, previous, newState);
            }
        }

        public enum PanelState
        {
            Expanded,
            Collapsed
        }

        public interface IPanelSlideListener : Android.Runtime.IJavaObject
        {
            void OnPanelSlide(View panel, float slideOffset);
            void OnPanelStateChanged(View panel, PanelState previousState, PanelState newState);
        }
    }
}
