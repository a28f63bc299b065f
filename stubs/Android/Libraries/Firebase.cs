// Stand-in for Firebase.Iid, Firebase.Messaging and Android.Gms.Tasks (Xamarin.Firebase/GooglePlayServices bindings): instance token, topics, messaging service, tasks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Android.Gms.Tasks
{
    public class Task : Java.Lang.Object
    {
        internal Task(Java.Lang.Object result)
        {
            Result = result;
        }

        /// <summary>
        /// Every task here is already complete and successful with its result set, so AsAsync
        /// returns at once, while Play services tasks may still be pending or may fail.
        /// </summary>
        public bool IsComplete { get { return true; } }

        public bool IsSuccessful { get { return true; } }

        public Java.Lang.Object Result { get; }
    }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions
    {
        public static System.Threading.Tasks.Task<T> AsAsync<T>(this Android.Gms.Tasks.Task task) where T : class
        {
            return System.Threading.Tasks.Task.FromResult(task.Result as T);
        }
    }
}

namespace Firebase.Iid
{
    public interface IInstanceIdResult : Android.Runtime.IJavaObject
    {
        string Token { get; }
    }

    public class FirebaseInstanceId : Java.Lang.Object
    {
        static readonly object sync = new object();
        static readonly FirebaseInstanceId instance = new FirebaseInstanceId();

        public static FirebaseInstanceId Instance { get { return instance; } }

        internal static string Folder
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify); }
        }

        // Raised with a newly made token, for the app's messaging service to hear of it.
        internal static event Action<string> TokenCreated;

        // Made on first use and kept in the app's data folder, so it lasts as long as the install.
        public string Token
        {
            // Never null: a token is made and stored on first read, whereas
            // FirebaseInstanceId.Token can be null until a token has been fetched.
            get
            {
                string path = Path.Combine(Folder, "firebase_instance_id");
                string token;
                lock (sync)
                {
                    if (File.Exists(path))
                        return File.ReadAllText(path).Trim();
                    token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(Folder);
                    File.WriteAllText(path, token);
                }
                TokenCreated?.Invoke(token);
                return token;
            }
        }

        public Android.Gms.Tasks.Task GetInstanceId()
        {
            return new Android.Gms.Tasks.Task(new InstanceIdResult(Token));
        }

        class InstanceIdResult : Java.Lang.Object, IInstanceIdResult
        {
            public InstanceIdResult(string token)
            {
                Token = token;
            }

            public string Token { get; }
        }
    }

    public class FirebaseInstanceIdService : Android.App.Service
    {
        public virtual void OnTokenRefresh()
        {
        }
    }
}

namespace Firebase.Messaging
{
    public class FirebaseMessaging : Java.Lang.Object
    {
        static readonly object sync = new object();
        static readonly FirebaseMessaging instance = new FirebaseMessaging();

        public static FirebaseMessaging Instance { get { return instance; } }

        static string TopicsPath
        {
            get { return Path.Combine(Firebase.Iid.FirebaseInstanceId.Folder, "firebase_topics"); }
        }

        // The topics this install is subscribed to, kept beside the instance token; tests read them here.
        public static IReadOnlyList<string> Topics
        {
            get
            {
                lock (sync)
                    return File.Exists(TopicsPath) ? File.ReadAllLines(TopicsPath).Where(t => t.Length > 0).ToList() : new List<string>();
            }
        }

        /// <summary>
        /// Only appends the topic to a local file, once per topic; the returned task is complete
        /// with a null result, and no server is contacted.
        /// </summary>
        public Android.Gms.Tasks.Task SubscribeToTopic(string topic)
        {
            lock (sync)
            {
                if (!Topics.Contains(topic))
                {
                    Directory.CreateDirectory(Firebase.Iid.FirebaseInstanceId.Folder);
                    File.AppendAllLines(TopicsPath, new[] { topic });
                }
            }
            return new Android.Gms.Tasks.Task(null);
        }

        public Android.Gms.Tasks.Task UnsubscribeFromTopic(string topic)
        {
            lock (sync)
            {
                List<string> topics = Topics.ToList();
                if (topics.Remove(topic))
                    File.WriteAllLines(TopicsPath, topics);
            }
            return new Android.Gms.Tasks.Task(null);
        }
    }

    public class RemoteMessage : Java.Lang.Object
    {
        internal RemoteMessage(string from, IDictionary<string, string> data, long sentTime)
        {
            From = from;
            Data = data;
            SentTime = sentTime;
        }

        public IDictionary<string, string> Data { get; }

        public string From { get; }

        public long SentTime { get; }
    }

    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        public virtual void OnNewToken(string token)
        {
        }
    }
}
