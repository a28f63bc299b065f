// Stand-in for Android.Animation, Android.Views.Animations and Android.Views.InputMethods (Xamarin.Android binding); nothing moves on screen.
namespace Android.Animation
{
    public interface ITimeInterpolator : Android.Runtime.IJavaObject
    {
    }

    public class Animator : Java.Lang.Object
    {
        public long Duration { get; private set; }

        public bool IsStarted { get; private set; }

        public Animator SetDuration(long duration)
        {
            Duration = duration;
            return this;
        }

        /// <summary>
        /// The interpolator is ignored in this stub; Android shapes the animation's timing with it.
        /// </summary>
        public void SetInterpolator(ITimeInterpolator value)
        {
        }

        /// <summary>
        /// Only sets IsStarted and nothing plays, whereas Android runs the animation over Duration.
        /// </summary>
        public void Start()
        {
            IsStarted = true;
        }
    }
}

namespace Android.Views.Animations
{
    public interface IInterpolator : Android.Animation.ITimeInterpolator
    {
    }

    public class AccelerateInterpolator : Java.Lang.Object, IInterpolator
    {
        public AccelerateInterpolator(float factor)
        {
        }
    }

    public class DecelerateInterpolator : Java.Lang.Object, IInterpolator
    {
        public DecelerateInterpolator(float factor)
        {
        }
    }

    public abstract class Animation : Java.Lang.Object
    {
        IAnimationListener listener;

        public long Duration { get; set; }

        public bool FillAfter { get; set; }

        public void SetAnimationListener(IAnimationListener listener)
        {
            this.listener = listener;
        }

        internal void Run()
        {
            if (listener == null)
                return;
            listener.OnAnimationStart(this);
            // The end is queued with MainThread.Later rather than coming after Duration as on
            // Android.
            Android.OS.MainThread.Later(() => listener.OnAnimationEnd(this));
        }

        public interface IAnimationListener : Android.Runtime.IJavaObject
        {
            void OnAnimationEnd(Animation animation);
            void OnAnimationRepeat(Animation animation);
            void OnAnimationStart(Animation animation);
        }
    }

    public class TranslateAnimation : Animation
    {
        public TranslateAnimation(float fromXDelta, float toXDelta, float fromYDelta, float toYDelta)
        {
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        None = 1,
        Go = 2,
        Search = 3,
        Send = 4,
        Next = 5,
        Done = 6
    }

    [System.Flags]
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1
    }

    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags)
        {
            return windowToken != null;
        }
    }
}
