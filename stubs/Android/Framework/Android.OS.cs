// Stand-in for Android.OS (Xamarin.Android binding): Bundle, AsyncTask, Build, the window token type and the UI thread.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal void Put(string key, object value)
        {
            values[key] = value;
        }

        internal T Get<T>(string key, T defaultValue)
        {
            object value;
            return values.TryGetValue(key, out value) && value is T ? (T)value : defaultValue;
        }

        public string GetString(string key)
        {
            return Get<string>(key, null);
        }

        public int GetInt(string key)
        {
            return Get(key, 0);
        }

        public void PutString(string key, string value)
        {
            values[key] = value;
        }
    }

    public interface IBinder : Android.Runtime.IJavaObject
    {
    }

    internal class Binder : Java.Lang.Object, IBinder
    {
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23,
        O = 26,
        P = 28
    }

    public static class Build
    {
        public static string Manufacturer { get; } = "unknown";
        public static string Product { get; } = "generic";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt { get; } = BuildVersionCodes.P;
        }
    }

    public abstract class AsyncTask : Java.Lang.Object
    {
        protected abstract Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms);

        protected virtual void OnPreExecute()
        {
        }

        protected virtual void OnPostExecute(Java.Lang.Object result)
        {
        }

        public AsyncTask Execute(params Java.Lang.Object[] @params)
        {
            OnPreExecute();
            MainThread.Background(() =>
            {
                Java.Lang.Object result = DoInBackground(@params);
                MainThread.Post(() => OnPostExecute(result));
            });
            return this;
        }
    }

    public abstract class AsyncTask<TParams, TProgress, TResult> : AsyncTask
    {
        protected abstract TResult RunInBackground(params TParams[] @params);

        protected sealed override Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms)
        {
            return null;
        }

        protected virtual void OnPostExecute(TResult result)
        {
        }

        public AsyncTask<TParams, TProgress, TResult> Execute(params TParams[] @params)
        {
            OnPreExecute();
            MainThread.Background(() =>
            {
                TResult result = RunInBackground(@params);
                MainThread.Post(() => OnPostExecute(result));
            });
            return this;
        }
    }
}

namespace Android.OS
{
    // The app's UI thread: one thread running posted work in order, with a synchronization context so that an await
    // in UI code continues there. Before the host starts it, work runs where it is posted; once stopped, posts of
    // the ended run are dropped.
    internal static class MainThread
    {
        static readonly object sync = new object();
        static readonly Queue<Action> queue = new Queue<Action>();
        static Thread thread;
        static bool stopped;
        static bool running;
        static UiContext context;
        static int background;

        // Counts each run; a run's activities keep the count they were made in.
        internal static int Session { get; private set; }

        internal static long Done { get; private set; }

        internal static Exception Crash { get; set; }

        internal static bool IsCurrent { get { return Thread.CurrentThread == thread; } }

        internal static bool IsIdle
        {
            get { lock (sync) return queue.Count == 0 && !running && (context == null || context.Operations == 0) && background == 0; }
        }

        // Runs work off the UI thread, as an AsyncTask does; it counts as the app's work until it ends.
        internal static void Background(Action work)
        {
            int session;
            lock (sync)
            {
                session = Session;
                background++;
            }
            Task.Run(() =>
            {
                try
                {
                    work();
                }
                finally
                {
                    lock (sync)
                        if (session == Session)
                            background--;
                }
            });
        }

        internal static void Start()
        {
            lock (sync)
            {
                queue.Clear();
                stopped = false;
                Session++;
                Crash = null;
                UiContext ui = context = new UiContext(Session);
                background = 0;
                thread = new Thread(() => Loop(ui)) { Name = "main", IsBackground = true };
            }
            thread.Start();
        }

        internal static void Stop()
        {
            Thread ended;
            lock (sync)
            {
                ended = thread;
                stopped = true;
                thread = null;
                queue.Clear();
                Monitor.PulseAll(sync);
            }
            if (ended != null && ended != Thread.CurrentThread)
                ended.Join();
        }

        // Runs the action now when on the UI thread, else queues it.
        internal static void Post(Action action)
        {
            if (IsCurrent || (thread == null && !stopped))
                action();
            else
                Later(action);
        }

        // Queues the action behind the work already posted, even from the UI thread.
        internal static void Later(Action action)
        {
            lock (sync)
            {
                if (thread == null)
                {
                    if (stopped)
                        return;
                }
                else
                {
                    queue.Enqueue(action);
                    Monitor.PulseAll(sync);
                    return;
                }
            }
            action();
        }

        // Runs the action on the UI thread and waits for it; what it throws is thrown here.
        internal static void Send(Action action)
        {
            if (IsCurrent || thread == null)
            {
                action();
                return;
            }
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Later(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                });
                while (!done.Wait(100))
                    lock (sync)
                        if (thread == null)
                            return;
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        static void Loop(UiContext ui)
        {
            SynchronizationContext.SetSynchronizationContext(ui);
            Thread self = Thread.CurrentThread;
            while (true)
            {
                Action action;
                lock (sync)
                {
                    while (queue.Count == 0 && thread == self)
                        Monitor.Wait(sync);
                    if (thread != self)
                        return;
                    action = queue.Dequeue();
                    running = true;
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // On a phone an exception escaping to the UI loop ends the app; here it is kept for the screen.
                    if (Crash == null)
                        Crash = e;
                    Console.Error.WriteLine("E/AndroidRuntime: " + e);
                }
                lock (sync)
                {
                    running = false;
                    Done++;
                }
            }
        }

        // A run's UI context: what is posted to it after the run ended is dropped.
        class UiContext : SynchronizationContext
        {
            readonly int session;

            internal UiContext(int session)
            {
                this.session = session;
            }

            internal int Operations { get; private set; }

            public override void Post(SendOrPostCallback d, object state)
            {
                if (session == Session)
                    Later(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                MainThread.Send(() => d(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            // An async void method started on the UI thread counts as work until it ends.
            public override void OperationStarted()
            {
                lock (sync)
                    Operations++;
            }

            public override void OperationCompleted()
            {
                lock (sync)
                    Operations--;
            }
        }
    }
}
