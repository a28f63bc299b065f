using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Host;
using Android.Preferences;
using Android.Widget;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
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

    // What the test classes that run the app share: an AppHost per test (the device back on line after it), the
    // server's data and its live event, and the accounts they register.
    public abstract class AppTest : IDisposable
    {
        protected readonly AppHost app;

        protected AppTest(ServerFixture fixture)
        {
            app = new AppHost(fixture);
        }

        public void Dispose()
        {
            Device.Online = true;
            app.Dispose();
        }

        protected Data Data => app.Server.Data;

        protected Event Live => Data.Events.Single(e => e.Id == "alpitrail" && !e.Histo);

        protected static string Text(string id)
        {
            return ((TextView)Device.Find(id))?.Text;
        }

        // The password as the app keeps it and sends it: the SHA-1 hex of what the user typed.
        protected static string Hashed(string password)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.ASCII.GetBytes(password))).ToLowerInvariant();
        }

        protected static string NewMail()
        {
            return "user" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.org";
        }

        // A new account, Zoe Ray, with that password: its mail.
        protected static async Task<string> Registered(string password)
        {
            string mail = NewMail();
            await new LoginManager().Register(mail, Hashed(password), "Zoe", "Ray", "1990-05-06", "en", "+33600000000");
            return mail;
        }

        // The login the app keeps, as a login saves it, for its next start.
        protected void SaveLogin(string mail, string password)
        {
            app.Prefs.Edit().PutBoolean("isLogged", true).PutString("login", mail).PutString("password", Hashed(password)).Commit();
        }

        // Registers an account and leaves the app logged in to it, as a login does; premium through a purchase the
        // store hands over at the next start.
        protected async Task<Account> LogIn(bool premium = false)
        {
            string mail = await Registered("Secret-1");
            SaveLogin(mail, "Secret-1");
            if (premium)
                InAppBillingImplementation.AddPurchase(new InAppBillingPurchase { Id = "GPA.9", ProductId = "premium_alpitrail", PurchaseToken = Guid.NewGuid().ToString("N"), TransactionDateUtc = DateTime.UtcNow, State = PurchaseState.Purchased });
            return Data.AccountByMail(mail);
        }

        protected Account Account(string mail)
        {
            lock (Data.Lock)
                return Data.AccountByMail(mail);
        }

        // A ranking tile of the live event's women, then a ranking tile and a race tile of a race the event no longer
        // has.
        protected const string TilesOfARaceGone = "[{\"Type\":\"ranking\",\"Race\":\"ULTRA\",\"Category\":\"scratchF\",\"Position\":0},{\"Type\":\"ranking\",\"Race\":\"GONE\",\"Category\":\"scratch\",\"Position\":1},{\"Type\":\"race\",\"RaceId\":\"GONE\",\"Position\":2}]";

        // The home layout the app keeps for that account on the live event.
        protected void SaveHomeLayout(Account account, string tiles)
        {
            app.Prefs.Edit().PutString(account.Id + "_alpitrail_" + Live.Year + "_homeScreenLayout", tiles).Commit();
        }

        // Runs the steps with the live event offering no country; with last, its empty country list comes a second
        // after the event's other lists.
        protected void WithoutCountries(Action steps, bool last = false)
        {
            List<Named> countries = Live.Countries.ToList();
            lock (Data.Lock)
                Live.Countries.Clear();
            if (last)
                app.Server.Log = line => { if (line.Contains("mode=LTFFGetCountries")) Thread.Sleep(1000); };
            try
            {
                steps();
            }
            finally
            {
                app.Server.Log = null;
                lock (Data.Lock)
                    Live.Countries.AddRange(countries);
            }
        }
    }
}
