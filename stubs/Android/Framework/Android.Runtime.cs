// Stand-in for Android.Runtime (Xamarin.Android): handle ownership, char sequence helpers, binding attributes.
using System;
using Java.Lang;

namespace Android.Runtime
{
    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }

    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2
    }

    public static class CharSequence
    {
        public static ICharSequence[] ArrayFromStringArray(string[] values)
        {
            if (values == null)
                return null;
            ICharSequence[] result = new ICharSequence[values.Length];
            for (int i = 0; i < values.Length; i++)
                result[i] = values[i] == null ? null : new Java.Lang.String(values[i]);
            return result;
        }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

}
