/*
 * Registers an Android service for the Firebase instance ID event; a token refresh is handed
 * straight to the base class, and creation only logs a line to the console.
 */
using System;
using Android.App;
using Firebase.Iid;

namespace SeldeTor.Droid
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class FirebaseIIDService : FirebaseInstanceIdService
    {
        public override void OnTokenRefresh()
        {
            base.OnTokenRefresh();
        }

        public override void OnCreate()
        {
            base.OnCreate();
            Console.WriteLine("init firebase");
        }
    }
}
