// Stand-in for Java.Lang (Xamarin.Android binding): the base object of bound classes, char sequences, exceptions.
using System;
using Android.Runtime;

namespace Java.Lang
{
    public class Object : IJavaObject, IDisposable
    {
        /// <summary>
        /// Handles here are numbers from a process-wide counter, not JNI references as in
        /// Xamarin.Android. The transfer argument is ignored.
        /// </summary>
        static long nextHandle;
        readonly IntPtr handle;
        object value;

        public Object()
        {
            handle = new IntPtr(System.Threading.Interlocked.Increment(ref nextHandle));
        }

        public Object(IntPtr handle, JniHandleOwnership transfer)
        {
            this.handle = handle != IntPtr.Zero ? handle : new IntPtr(System.Threading.Interlocked.Increment(ref nextHandle));
        }

        public IntPtr Handle { get { return handle; } }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public override string ToString()
        {
            return value != null ? value.ToString() : base.ToString();
        }

        /// <summary>
        /// A string converts to a plain Object holding the text, not to a Java.Lang.String as in
        /// Xamarin.Android.
        /// </summary>
        public static implicit operator Object(string value)
        {
            return value == null ? null : new Object { value = value };
        }

        public static implicit operator Object(int value)
        {
            return new Object { value = value };
        }

        public static implicit operator Object(bool value)
        {
            return new Object { value = value };
        }

        public static explicit operator string(Object value)
        {
            return value == null ? null : value.ToString();
        }


    }

    public interface ICharSequence : IJavaObject
    {
    }

    public class String : Object, ICharSequence
    {
        readonly string text;

        public String(string text)
        {
            this.text = text;
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class Throwable : System.Exception
    {
        public Throwable()
        {
        }

        public Throwable(string message) : base(message)
        {
        }
    }

    public class Exception : Throwable
    {
        public Exception()
        {
        }

        public Exception(string message) : base(message)
        {
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException()
        {
        }

        public RuntimeException(string message) : base(message)
        {
        }
    }
}

namespace Java.Lang
{
    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message)
        {
        }
    }
}
