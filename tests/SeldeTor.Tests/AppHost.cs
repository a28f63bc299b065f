using System;
using System.IO;
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using Android.Host;
using Android.Preferences;
using SeldeTor.Droid;
using SeldeTor.Server;

namespace SeldeTor.Tests
{
    // Runs the app for a test as examples/Phone does, on the Android stand-in: each test has a fresh data folder (HOME)
    // and an empty store; Start starts the app and waits until it is idle, Dispose stops it and removes the folder.
    public sealed class AppHost : IDisposable
    {
        static readonly string root = Path.Combine(Path.GetTempPath(), "SeldeTor.Tests." + Guid.NewGuid().ToString("N"));

        // Before any test, whichever runs first: HOME is a folder of the test run's own, and the app's SQLite service
        // (set by DroidServiceProvider's static constructor) opens its database there before the core's
        // ServiceProvider is first used, so app, core and TestStore share one connection.
        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("HOME", root);
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
            RuntimeHelpers.RunClassConstructor(typeof(DroidServiceProvider).TypeHandle);
            ServiceProvider.SQLiteInstance.GetConnection();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(root, true);
        }

        readonly string home = Path.Combine(root, Guid.NewGuid().ToString("N"));

        public AppHost(ServerFixture fixture)
        {
            Server = fixture.Server;
            Environment.SetEnvironmentVariable("HOME", home);
            TestStore.Reset();
        }

        public StandInServer Server { get; }

        // The app's default preferences, as the running app (or the next start) reads them.
        public ISharedPreferences Prefs => PreferenceManager.GetDefaultSharedPreferences((Context)Device.Current ?? new Application());

        public void Start()
        {
            Device.Start(typeof(SplashActivity).Assembly);
        }

        // A write the app's threads still make after the stop may recreate the folder; the run's folder goes at exit.
        public void Dispose()
        {
            Device.Stop();
            try
            {
                Directory.Delete(home, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
