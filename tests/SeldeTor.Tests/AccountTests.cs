using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Host;
using Android.Support.Design.Widget;
using Android.Widget;
using SeldeTor.Droid;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // Logging in, creating an account, managing it and the event's settings, through the app's own screens on the
    // Android stand-in, against the web services' stand-in.
    [Collection("Server")]
    public class AccountTests : AppTest
    {
        /// <summary>
        /// Ben's account must already exist in the server's data. The login test expects first name
        /// "Ben" and no premium, creating an account with this mail is refused as existing, and his
        /// names and birth date are reused as another account's identity.
        /// </summary>
        const string BenMail = "ben.okoro@example.org", BenPassword = "Ridge-42";

        public AccountTests(ServerFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Resolves through whichever activity is current, so it is only called while the app is
        /// running.
        /// </summary>
        static string Str(int id)
        {
            return Device.Current.GetString(id);
        }

        /// <summary>
        /// The screen dump has one line per view; a shown snackbar is the line "snackbar
        /// "&lt;text&gt;"". When none is shown this gives null, so the Assert.Equal that follows
        /// fails and shows the expected text.
        /// </summary>
        static string Snackbar()
        {
            return Device.Screen().Split('\n').FirstOrDefault(l => l.StartsWith("snackbar "));
        }

        // Work the app does on a thread of its own without a request open is not seen by the host's wait: a view it
        // then shows may come a moment later.
        static void WaitFor(string id) => WaitFor(() => Device.Find(id) != null);

        // The app's own threads that touch only the store are not seen by the host's idle wait.
        static void WaitFor(Func<bool> shown)
        {
            // Allows at most 50 idle waits. If the condition is still false after that, it returns
            // without failing, and the asserts that follow report the problem.
            for (int i = 0; i < 50 && !shown(); i++)
                Device.WaitIdle();
        }

        (bool, string, string) SavedLogin => (app.Prefs.GetBoolean("isLogged", false), app.Prefs.GetString("login", ""), app.Prefs.GetString("password", ""));

        // Opens the live event's home, then the login screen from its top bar.
        void OpenLogin()
        {
            // Item 0 of rvEvts must be the live event: the login test later reads "Alpi Trail" on
            // its home.
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Tap("signin_iv");
        }

        /// <summary>
        /// An empty string is typed as is, which is how a field is left blank in
        /// ALoginThatCannotGoThroughShowsWhy.
        /// </summary>
        void LogIn(string mail, string password)
        {
            Device.Type("emailEditText", mail);
            Device.Type("passwordEditText", password);
            Device.Tap("signInButton");
        }

        [Fact]
        public void LoggingInSavesTheLoginAndReturnsToTheEvent()
        {
            OpenLogin();
            Assert.IsType<LoginActivity>(Device.Current);

            LogIn(BenMail, BenPassword);

            Assert.IsType<MainEvtActivity>(Device.Current);
            Assert.NotNull(Device.Find("account_iv"));
            Assert.Equal("Alpi Trail", Text("evt_name_tv"));
            // The saved password is the hash, never the typed text.
            Assert.Equal((true, BenMail, Hashed(BenPassword)), SavedLogin);
            // The user row comes from the app's local database, filled from the login answer.
            Assert.Equal(("Ben", false), (TestStore.Database.GetUser().FirstName, TestStore.Database.GetUser().IsPremium()));
        }

        // An empty field is marked on that field; a refused or failed login says so; none logs in.
        [Theory]
        [InlineData("", BenPassword, true, "emailLayout", Resource.String.login_incorrect_data)]
        [InlineData(BenMail, "", true, "passwordLayout", Resource.String.login_incorrect_data)]
        [InlineData(BenMail, "wrong", true, null, Resource.String.login_verification_failed)]
        [InlineData(BenMail, BenPassword, false, null, Resource.String.connection_error_check_connection)]
        public void ALoginThatCannotGoThroughShowsWhy(string mail, string password, bool online, string field, int message)
        {
            OpenLogin();
            // Set only after OpenLogin, so the app start and the event list still reach the server
            // and only the login request is cut off.
            Device.Online = online;

            LogIn(mail, password);

            Assert.IsType<LoginActivity>(Device.Current);
            // Empty fields are reported as the field layout's Error; refused and failed logins are
            // reported in a snackbar instead.
            if (field != null)
                Assert.Equal(Str(message), ((TextInputLayout)Device.Find(field)).Error);
            else
                Assert.Equal("snackbar \"" + Str(message) + "\"", Snackbar());
            Assert.NotNull(Device.Find("signInButton"));
            Assert.False(app.Prefs.GetBoolean("isLogged", false));
        }

        [Theory]
        [InlineData(BenMail, Resource.String.reset_password_success)]
        [InlineData("nobody@example.org", Resource.String.error_incorrect_email)]
        public void ResettingThePasswordSendsTheRequestAndShowsTheAnswer(string mail, int message)
        {
            OpenLogin();

            // The reset link opens a dialog that takes the mail; its positive button sends the
            // request.
            Device.Tap("resetPasswordTextView");
            Device.Type("dialog", mail);
            Device.Dialog("positive");

            Assert.Equal("snackbar \"" + Str(message) + "\"", Snackbar());
        }

        // Fills the form opened for this mail; the birth date goes through the date picker.
        static void FillForm(string password)
        {
            // Deliberately mixed case: the form turns it into "Zoe" and "RAY", as checked after
            // the second fill.
            Device.Type("textinput_first_name", "zOE");
            Device.Type("textinput_last_name", "ray");
            Device.Tap("textinput_birthdate");
            // The date is typed into the picker dialog in ISO form, but the field shows it as the
            // locale's short date.
            Device.Type("dialog", "1990-05-06");
            Device.Dialog("positive");
            Device.Type("textinput_telnum", "+33600000000");
            Device.Type("textinput_password", password);
            Device.Type("textinput_passwordconfirm", password);
        }

        [Fact]
        public void AnUnknownMailCreatesTheAccountLogsInAndOffersTheSubscription()
        {
            // A mail with no account yet: Account(mail) stays null until the form is sent.
            string mail = NewMail();
            OpenLogin();
            // Ben's mail is tried first. It gets the existing-address snackbar and the form does
            // not open.
            Device.Type("emailCreateEditText", BenMail);
            Device.Tap("createAccountButton");
            Assert.Equal("snackbar \"" + Str(Resource.String.registration_verify_email_existing_address) + "\"", Snackbar());

            Device.Type("emailCreateEditText", mail);
            Device.Tap("createAccountButton");
            Assert.IsType<CreateAccountActivity>(Device.Current);
            Assert.Equal(mail, Text("textinput_email"));
            // A birth date in the current year is refused.
            Device.Tap("textinput_birthdate");
            // Today's date is in the current year. After the picker's positive button a further
            // dialog appears and is closed with its neutral button, and the field stays empty.
            Device.Type("dialog", DateTime.Today.ToString("yyyy-MM-dd"));
            Device.Dialog("positive");
            Device.Dialog("neutral");
            Assert.Equal("", Text("textinput_birthdate"));
            // A password without a digit, or a confirmation that differs, is refused on the form.
            FillForm("secret");
            Device.Tap("btn_createaccount");
            Assert.Equal(Str(Resource.String.invalid_password), ((TextInputLayout)Device.Find("textinputlayout_password")).Error);
            // Only the password is retyped; the confirmation still holds "secret", so the mismatch
            // is marked next.
            Device.Type("textinput_password", "Secret-1");
            Device.Tap("btn_createaccount");
            Assert.Equal(Str(Resource.String.passwords_dont_match), ((TextInputLayout)Device.Find("textinputlayout_passwordconfirm")).Error);
            Assert.IsType<CreateAccountActivity>(Device.Current);
            Assert.NotNull(Device.Find("btn_createaccount"));
            // Neither refusal sent anything: no account exists on the server yet.
            Assert.Null(Account(mail));
            // Refills every field, so the confirmation now matches and the date is set again.
            FillForm("Secret-1");
            Assert.Equal(("Zoe", "RAY", new DateTime(1990, 5, 6).ToShortDateString()), (Text("textinput_first_name"), Text("textinput_last_name"), Text("textinput_birthdate")));

            Device.Tap("btn_createaccount");

            // A new account lands on the subscription offer, not on the event.
            Assert.IsType<PremiumSubscriptionActivity>(Device.Current);
            Account account = Account(mail);
            // The server keeps the birth date in ISO form and the language from the device's
            // default locale; the password arrives hashed.
            Assert.Equal(("Zoe", "RAY", "1990-05-06", "+33600000000", Java.Util.Locale.Default.Language, Hashed("Secret-1")),
                         (account.FirstName, account.LastName, account.Birthdate, account.TelNum, account.Language, account.Password));
            Assert.Equal((true, mail, Hashed("Secret-1")), SavedLogin);
            // The local user's id is the id the server gave the account.
            Assert.Equal(account.Id, TestStore.Database.GetUser().IdUser);

            Device.Menu("home");

            Assert.IsType<MainEvtActivity>(Device.Current);
            Assert.NotNull(Device.Find("account_iv"));
        }

        // The server refuses a mail it cannot take ("mail") or one taken since the form opened ("already exists").
        [Theory]
        [InlineData(false, Resource.String.InvalidEmail)]
        [InlineData(true, Resource.String.AlreadyHaveAccount)]
        public async Task TheServersRefusalIsShownOnTheForm(bool takenMeanwhile, int message)
        {
            // Eight hex digits of a new GUID keep the mail unique between runs. Its domain has no
            // dot, and the assertion below expects the server to refuse it as invalid.
            string mail = takenMeanwhile ? NewMail() : "zoe" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example";
            OpenLogin();
            Device.Type("emailCreateEditText", mail);
            Device.Tap("createAccountButton");
            FillForm("Secret-1");
            // The same mail is registered directly after the form opened, so the app's earlier
            // check passed but the final request meets an existing account.
            if (takenMeanwhile)
                await new LoginManager().Register(mail, Hashed("Other-1"), "Ann", "Other", "1980-01-01", "en", "");

            Device.Tap("btn_createaccount");

            Assert.IsType<CreateAccountActivity>(Device.Current);
            Assert.Equal("snackbar \"" + Str(message) + "\"", Snackbar());
            Assert.NotNull(Device.Find("btn_createaccount"));
            // A taken mail still belongs to the direct registration ("Ann"); an invalid mail never
            // got an account.
            Assert.Equal(takenMeanwhile ? "Ann" : null, Account(mail)?.FirstName);
            Assert.False(app.Prefs.GetBoolean("isLogged", false));
        }

        [Fact]
        public async Task TheAccountsDetailsAndPasswordAreEditedThenTheUserLogsOut()
        {
            // Registered gives the account the names Zoe Ray, as the title check shows.
            string mail = await Registered("Secret-1");
            OpenLogin();
            LogIn(mail, "Secret-1");
            Device.Tap("account_iv");
            Assert.Equal("Zoe Ray", Text("title_textview"));

            Device.Tap("editInfosButton");
            // Expected back as "Chloé DUBOIS": the first name is capitalised with its accent kept,
            // and the last name is upper-cased.
            Device.Type("editFirstnameTextField", "chloé");
            Device.Type("editLastnameTextField", "dubois");
            Device.Tap("editBirthdateTextField");
            Device.Type("dialog", "1991-02-03");
            Device.Dialog("positive");
            Device.Type("editTelNumTextField", "+33611111111");
            Device.Tap("editModeAction");
            // The details view comes back after work on the app's own thread, so the test waits
            // for both the view and the new title.
            WaitFor(() => Device.Find("accountDetailsLinearLayout") != null && Text("title_textview") == "Chloé DUBOIS");

            Assert.Equal(("Chloé DUBOIS", new DateTime(1991, 2, 3).ToShortDateString(), "+33611111111"), (Text("title_textview"), Text("infosBirthdateTextView"), Text("telNumTextView")));
            // This record is read again later without calling Account. It must be the server's
            // live object: after the password change the same object shows the new hash.
            Account account = Account(mail);
            Assert.Equal(("Chloé", "DUBOIS", "1991-02-03", "+33611111111"), (account.FirstName, account.LastName, account.Birthdate, account.TelNum));
            Assert.Equal(("Chloé", new DateTime(1991, 2, 3)), (TestStore.Database.GetUser().FirstName, TestStore.Database.GetUser().BirthDate));

            Device.Tap("editPasswordButton");
            // A wrong old password gives a snackbar, and the server's password stays Secret-1.
            Device.Type("oldPasswordTextField", "Wrong-1");
            Device.Type("newPasswordTextField", "Newer-2");
            Device.Type("newPasswordConfirmTextField", "Newer-2");
            Device.Tap("editPasswordModeAction");
            Assert.Equal("snackbar \"" + Str(Resource.String.error_bad_oldpassword) + "\"", Snackbar());
            Assert.Equal(Hashed("Secret-1"), account.Password);
            // Only the old password is retyped; both new fields still hold Newer-2.
            Device.Type("oldPasswordTextField", "Secret-1");
            Device.Tap("editPasswordModeAction");
            WaitFor("accountDetailsLinearLayout");

            Assert.Equal("snackbar \"" + Str(Resource.String.modificationChanged) + "\"", Snackbar());
            // The app saves the new hash locally as well, so a later automatic login keeps
            // working.
            Assert.Equal((Hashed("Newer-2"), Hashed("Newer-2")), (account.Password, app.Prefs.GetString("password", "")));
            Assert.NotNull(Device.Find("accountDetailsLinearLayout"));

            Device.Tap("logOutButton");

            Assert.IsType<MainEvtActivity>(Device.Current);
            Assert.NotNull(Device.Find("signin_iv"));
            // Logging out stores the text "null" for login and password rather than removing them;
            // removed keys would read as "" through SavedLogin.
            Assert.Equal((false, "null", "null"), SavedLogin);
        }

        [Fact]
        public async Task NamesAndBirthDateOfAnotherAccountAreRefusedWithItsMail()
        {
            string mail = await Registered("Secret-1");
            OpenLogin();
            LogIn(mail, "Secret-1");
            Device.Tap("account_iv");
            Device.Tap("editInfosButton");
            // Ben's first name, last name and birth date make the identity match another account.
            Device.Type("editFirstnameTextField", "Ben");
            Device.Type("editLastnameTextField", "Okoro");
            Device.Tap("editBirthdateTextField");
            Device.Type("dialog", "1979-11-02");
            Device.Dialog("positive");

            Device.Tap("editModeAction");

            // The refusal comes as an alert dialog that also shows the other account's mail, and
            // nothing is saved on the server.
            Assert.Contains("dialog AlertDialog \"" + Str(Resource.String.error_same_identity) + "\"", Device.Screen());
            Assert.Contains(BenMail, Device.Screen());
            Assert.Equal("Zoe", Account(mail).FirstName);
        }

        // Settings shows once the menu is reloaded (as the roadbook does) for a logged-in user.
        [Fact]
        public async Task SettingsFromTheMenuMoveTheNotificationsToAnotherLanguageAndSwitchAFavouritesAlerts()
        {
            string mail = await Registered("Secret-1");
            Event live = app.Server.Data.Events.Single(e => e.Id == "alpitrail" && !e.Histo);
            Account account = Account(mail);
            // Favourites and notification lists are set straight in the server's data, holding its
            // lock because the server serves requests on other threads.
            lock (app.Server.Data.Lock)
            {
                account.FavsOf(live).AddRange(new[] { 101, 102 });
                account.NotifiedOf(live).AddRange(new[] { 101, 102 });
            }
            OpenLogin();
            LogIn(mail, "Secret-1");
            // Opening the roadbook reloads the menu, which is what makes Settings appear for a
            // logged-in user.
            Device.Menu("Roadbook");

            Device.Menu("Settings");

            Assert.IsType<SettingsActivity>(Device.Current);
            Assert.Equal("EN", Text("settings_language_TV"));
            // The favourites are listed as switches whose text starts with the runner number, 101
            // first.
            Assert.Contains("  settings_favs_LL LinearLayout\n    - Switch \"101 - ", Device.Screen());
            Device.Tap("settings_language_BTN");
            // The first language in the radio group is French, as the FR label checked below
            // shows.
            Device.Item("rg", 0);
            Device.Tap("selectLanguageBtn");
            // Switches off the first favourite's alerts, so the server keeps only 102 as notified.
            Device.Item("settings_favs_LL", 0);

            Assert.Equal("FR", Text("settings_language_TV"));
            // The topic is droid_alpitrail_<year>_<language>. After the change only the French
            // topic stays subscribed and the English one is dropped.
            string topic = "droid_alpitrail_" + live.Year + "_";
            Assert.Equal(topic + "fr", app.Prefs.GetString("alpitrail_topic_" + live.Year, ""));
            Assert.Equal(new[] { topic + "fr" }, Firebase.Messaging.FirebaseMessaging.Topics.Where(t => t.StartsWith(topic)));
            lock (app.Server.Data.Lock)
                Assert.Equal(new[] { 102 }, account.NotifiedOf(live));
        }

        // Deleting asks first; a refusal leaves the account, a confirmation removes it and logs out; off line the
        // server cannot be reached and the account stays.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task DeletingTheAccountRemovesItAndLogsOut(bool online)
        {
            string mail = await Registered("Secret-1");
            OpenLogin();
            LogIn(mail, "Secret-1");
            Device.Tap("account_iv");
            Device.Tap("deleteButton");
            // The first confirmation is refused, and the account must survive it.
            Device.Dialog("negative");
            Assert.NotNull(Account(mail));
            // Set after the refusal, so only the confirmed delete request is cut off.
            Device.Online = online;

            Device.Tap("deleteButton");
            Device.Dialog("positive");

            // Online, the account is gone and the user is logged out. Off line, both stay and a
            // server-error snackbar is shown.
            Assert.Equal(online, Account(mail) == null);
            Assert.Equal(!online, app.Prefs.GetBoolean("isLogged", false));
            if (online)
                Assert.NotNull(Device.Find("signin_iv"));
            else
                Assert.Equal("snackbar \"" + Str(Resource.String.error_server) + "\"", Snackbar());
        }
    }
}
