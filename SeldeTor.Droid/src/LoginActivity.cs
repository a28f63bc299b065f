/*
 * Drives the sign-in screen: it signs an existing user in, starts account creation for a new
 * email, and requests a password reset. Each network call runs on a new thread that awaits a
 * LoginManager method. It then returns to the UI thread through RunOnUiThread to swap the progress
 * bar and button back or to navigate. A successful Login stores the user in the user field and in
 * default shared preferences. RestorePurchases then reports owned store purchases for that user
 * while the next screen starts. The SIGN_IN_AND_SUBSCRIBE extra changes the header and sends a
 * non-premium user to the subscription screen after login.
 */
using Android.Views;
using Android.Views.InputMethods;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using System;
using System.Net.Http;
using Android.Content;
using Android.Widget;
using Android.App;
using Android.Content.PM;
using System.Text.RegularExpressions;
using Android.OS;
using Android.Text;
using Firebase.Iid;
using System.IO;
using Android.Preferences;
using System.Linq;
using System.Threading;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using Android.Gms.Tasks;
using Toolbar = Android.Support.V7.Widget.Toolbar;
using AlertDialog = Android.Support.V7.App.AlertDialog;


namespace SeldeTor.Droid
{
    /// <summary>
    /// Portrait-only activity. The toolbar's up arrow and the back button both finish it with the
    /// same reverse slide animation.
    /// </summary>
    [Activity(Label = "LoginActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class LoginActivity : AppCompatActivity
    {
        TextInputLayout emailLayout;
        TextInputEditText emailEditText;

        TextInputLayout passwordLayout;
        TextInputEditText passwordEditText;

        private TextInputLayout emailCreateLayout;
        private TextInputEditText emailCreateEditText;
        private Button createAccountButton;

        Button signInButton;
        ProgressBar progressBarSignIn;
        ProgressBar progressBarRegistration;

        LinearLayout mainLinearLayout;

        /// <summary>
        /// Set by Login on a worker thread and read later by RestorePurchases, which passes it with
        /// each restored purchase. It stays null until a login returns a user.
        /// </summary>
        User user;

        /// <summary>
        /// Read once in OnCreate from the SIGN_IN_AND_SUBSCRIBE extra, defaulting to false. When
        /// true, the header shows the subscribe title and Login routes a non-premium user to
        /// PremiumSubscriptionActivity.
        /// </summary>
        bool signAndSubscribe;
        private readonly string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.LoginLayout);
            Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.indentifyToolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.Title = GetString(Resource.String.login_title);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Mipmap.back_indicator);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            mainLinearLayout = FindViewById<LinearLayout>(Resource.Id.container);

            emailCreateLayout = FindViewById<TextInputLayout>(Resource.Id.emailCreateLayout);
            emailCreateEditText = FindViewById<TextInputEditText>(Resource.Id.emailCreateEditText);

            emailLayout = FindViewById<TextInputLayout>(Resource.Id.emailLayout);
            emailEditText = FindViewById<TextInputEditText>(Resource.Id.emailEditText);

            passwordLayout = FindViewById<TextInputLayout>(Resource.Id.passwordLayout);
            passwordEditText = FindViewById<TextInputEditText>(Resource.Id.passwordEditText);

            createAccountButton = FindViewById<Button>(Resource.Id.createAccountButton);
            progressBarRegistration = FindViewById<ProgressBar>(Resource.Id.progressBarRegistration);
            progressBarSignIn = FindViewById<ProgressBar>(Resource.Id.progressBarSignIn);

            signInButton = FindViewById<Button>(Resource.Id.signInButton);

            signAndSubscribe = Intent.GetBooleanExtra("SIGN_IN_AND_SUBSCRIBE", false);

            if (signAndSubscribe) FindViewById<Header>(Resource.Id.header).Text = Resources.GetString(Resource.String.subscribe_connect_title);

            // The sign-in button and the password field's editor action below do the same two
            // things: hide the soft keyboard using the focused view's window token, then call
            // Login.
            signInButton.Click += delegate
            {
                InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);
                Login();
            };

            // Re-validates on every text change, so the error under the create-account field
            // appears and clears as the user types.
            emailCreateEditText.TextChanged += delegate
            {
                VerifyEmail();
            };

            passwordEditText.EditorAction += (sender, e) =>
            {
                InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);

                Login();
            };


            createAccountButton.Click += delegate
            {
                InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);

                // The address is copied before the thread starts, so the worker never reads the
                // EditText. The button is replaced by the progress bar while the check runs.
                if (VerifyEmail())
                {
                    string email = emailCreateEditText.Text;
                    createAccountButton.Visibility = ViewStates.Gone;
                    progressBarRegistration.Visibility = ViewStates.Visible;

                    // The async lambda runs on a new thread, and after the await its continuation
                    // is not on the UI thread. That is why each view change below goes through
                    // RunOnUiThread.
                    Thread t = new Thread(async () =>
                    {
                        LoginManager _loginMgr = new LoginManager();

                        try
                        {

                            bool emailExists = await _loginMgr.CheckEmail(email);
                            // When CheckEmail returns true, the typed address goes to
                            // CreateAccountActivity as the "email" extra with a slide-in
                            // animation. When it returns false, a snackbar is shown instead. In
                            // both branches the button comes back and the progress bar is hidden.
                            if (emailExists)
                            {
                                RunOnUiThread(() =>
                                {
                                    Intent intent = new Intent(this, typeof(CreateAccountActivity));
                                    intent.PutExtra("email", emailCreateEditText.Text);

                                    createAccountButton.Visibility = ViewStates.Visible;
                                    progressBarRegistration.Visibility = ViewStates.Gone;
                                    StartActivity(intent);
                                    OverridePendingTransition(Resource.Animation.pull_in_from_right, Resource.Animation.push_out_to_left);
                                });
                            }
                            else
                            {
                                RunOnUiThread(() =>
                                {
                                    Snackbar.Make(mainLinearLayout, GetString(Resource.String.registration_verify_email_existing_address), Snackbar.LengthLong).Show();
                                    createAccountButton.Visibility = ViewStates.Visible;
                                    progressBarRegistration.Visibility = ViewStates.Gone;
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);
                        }

                    });
                    t.Start();
                }
                else
                {
                    // An address that fails VerifyEmail only opens an informational dialog whose
                    // OK button just closes it. For a pattern mismatch, VerifyEmail has already
                    // set the field error.
                    new AlertDialog.Builder(this)
                     .SetTitle(GetString(Resource.String.registration_incorrect_email))
                     .SetMessage(GetString(Resource.String.registration_verify_email_existing_address))
                     .SetNeutralButton("OK", delegate (object senderDialog, DialogClickEventArgs eDialog)
                     {
                     })
                     .Create()
                     .Show();
                }
            };

            TextView resetPasswordTextView = FindViewById<TextView>(Resource.Id.resetPasswordTextView);
            resetPasswordTextView.Click += delegate
            {
                // The reset dialog holds an email-type EditText. Its text is read only when OK is
                // pressed.
                EditText input = new EditText(this) { InputType = Android.Text.InputTypes.TextVariationEmailAddress };

                new AlertDialog.Builder(this)
                 .SetTitle(GetString(Resource.String.resetpass_title))
                 .SetView(input)
                 .SetPositiveButton(GetString(Resource.String.ok), delegate (object senderAlert, DialogClickEventArgs args)
                 {
                     // This progress dialog is dismissed on the UI thread in both the result
                     // branch and the exception branch below.
                     ProgressDialog progressDialog = new ProgressDialog(this);
                     progressDialog.SetMessage(GetString(Resource.String.reset_password_progress_message));
                     progressDialog.Show();

                     string emailReset = input.Text;
                     Thread t = new Thread(async () =>
                     {
                         LoginManager _loginMgr = new LoginManager();


                         try
                         {
                             bool isValidEmail = await _loginMgr.ResetPassword(emailReset);

                             RunOnUiThread(() =>
                             {
                                 progressDialog.Dismiss();

                                 // The boolean from ResetPassword picks the message: true shows
                                 // the success text and false the incorrect-email text. A thrown
                                 // exception shows a separate reset error instead.
                                 if (isValidEmail)
                                 {
                                     Snackbar.Make(mainLinearLayout, Resource.String.reset_password_success, Snackbar.LengthLong).Show();
                                 }
                                 else
                                 {
                                     Snackbar.Make(mainLinearLayout, Resource.String.error_incorrect_email, Snackbar.LengthLong).Show();
                                 }

                             });
                         }
                         catch (Exception e)
                         {
                             Console.WriteLine(e);
                             RunOnUiThread(() =>
                             {
                                 progressDialog.Dismiss();
                                 Snackbar.Make(mainLinearLayout, Resource.String.reset_password_error, Snackbar.LengthLong).Show();
                             });
                         }

                     });
                     t.Start();

                 }).SetNegativeButton(GetString(Resource.String.cancel), delegate (object senderAlert, DialogClickEventArgs args)
                 {
                 })
                 .Create()
                 .Show();
            };
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The toolbar up arrow finishes the activity with the reverse slide. The item is
                // still passed to the base implementation, and its result is returned.
                case global::Android.Resource.Id.Home:
                    Finish();
                    OverridePendingTransition(Resource.Animation.push_out_to_left, Resource.Animation.pull_in_from_left);
                    break;
            }

            return base.OnOptionsItemSelected(item);
        }
        /// <summary>
        /// Finish and the reverse animation run before base.OnBackPressed, so leaving by back uses
        /// the same slide as the up arrow.
        /// </summary>
        public override void OnBackPressed()
        {
            Finish();
            OverridePendingTransition(Resource.Animation.push_out_to_left, Resource.Animation.pull_in_from_left);
            base.OnBackPressed();
        }
        /// <summary>
        /// Checks both fields synchronously, then signs in on a worker thread. The progress bar
        /// replaces the sign-in button at once and is swapped back on the failure branches below.
        /// </summary>
        void Login()
        {
            progressBarSignIn.Visibility = ViewStates.Visible;
            signInButton.Visibility = ViewStates.Gone;

            // Each empty field gets the login_incorrect_data error and each filled one has its
            // error turned off, then the method returns before any network call. Example: a filled
            // email with an empty password shows an error only under the password field.
            if (emailEditText.Text == "" || passwordEditText.Text == "")
            {
                if (emailEditText.Text == "")
                {
                    emailLayout.Error = Resources.GetString(Resource.String.login_incorrect_data);
                }
                else
                {
                    emailLayout.ErrorEnabled = false;
                }
                if (passwordEditText.Text == "")
                {
                    passwordLayout.Error = Resources.GetString(Resource.String.login_incorrect_data);
                }
                else
                {
                    passwordLayout.ErrorEnabled = false;
                }

                progressBarSignIn.Visibility = ViewStates.Gone;
                signInButton.Visibility = ViewStates.Visible;

                return;
            }
            else
            {
                // The password is hashed here. Only the hex digest goes to LoginManager.Login and,
                // on success, into preferences.
                string password = SHA1(passwordEditText.Text);
                string email = emailEditText.Text;

                Thread t = new Thread(async () =>
                {
                    LoginManager _loginMgr = new LoginManager();

                    try
                    {
                        Console.WriteLine(email);
                        // Sends the Firebase instance token, the platform string "Android", and a
                        // device label made of Build.Manufacturer and Build.Product joined by a
                        // space.
                        user = await _loginMgr.Login(email, password, FirebaseInstanceId.Instance.Token, "Android", Build.Manufacturer + " " + Build.Product);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        // Only an HttpRequestException shows the connection message and stops the
                        // thread here. Any other exception falls through to the user check below,
                        // which reports a failed verification if user is null.
                        if (e is HttpRequestException)
                        {
                            RunOnUiThread(() =>
                            {
                                progressBarSignIn.Visibility = ViewStates.Gone;
                                signInButton.Visibility = ViewStates.Visible;
                                Snackbar.Make(mainLinearLayout, Resource.String.connection_error_check_connection, Snackbar.LengthLong).Show();
                            });
                            return;
                        }
                    }

                    // On success, the login flag, the email and the hashed password are committed
                    // to default shared preferences. Favorites are then updated on this worker
                    // thread before control returns to the UI thread.
                    if (user != null)
                    {
                        ISharedPreferencesEditor loginEditor = PreferenceManager.GetDefaultSharedPreferences(this).Edit();
                        loginEditor.PutBoolean("isLogged", true);
                        loginEditor.PutString("login", user.Email);
                        loginEditor.PutString("password", password);
                        loginEditor.Commit();

                        //Met à jour la base de données des favoris 
                        FavoritesHelper.UpdateFavoritesAtLogin(this, user.IdUser);

                        RunOnUiThread(() =>
                        {
                            // RestorePurchases is async void and not awaited, so navigation
                            // continues while its billing calls run.
                            RestorePurchases();

                            Intent intent;
                            // The premium check applies only when the screen was opened to
                            // subscribe: such a user without premium goes to
                            // PremiumSubscriptionActivity, and everyone else goes to
                            // MainEvtActivity. Finish then closes this screen.
                            if (signAndSubscribe && !user.IsPremium())
                            {
                                intent = new Intent(this, typeof(PremiumSubscriptionActivity));
                            }
                            else
                            {
                                intent = new Intent(this, typeof(MainEvtActivity));
                            }
                            intent.AddFlags(ActivityFlags.ClearTask | ActivityFlags.ClearTop);
                            this.StartActivity(intent);
                            Finish();
                        });
                    }
                    else
                    {
                        RunOnUiThread(() =>
                        {
                            progressBarSignIn.Visibility = ViewStates.Gone;
                            signInButton.Visibility = ViewStates.Visible;

                            Snackbar.Make(mainLinearLayout, Resource.String.login_verification_failed, Snackbar.LengthLong).Show();
                        });
                    }
                });
                t.Start();
            }
        }

        bool VerifyEmail()
        {
            if (emailCreateEditText.Text.Length == 0)
            {
                return false;
            }

            // Check email
            string emailPattern = @"^[a-zA-Z0-9#_~\-!$&'()*+,;=:.""(),:;<>@\[\]\\]+@[a-zA-Z0-9-]+(\.[a-zA-Z0-9-]+)*$";
            Regex emailRegex = new Regex(emailPattern, RegexOptions.IgnoreCase);
            if (!emailRegex.IsMatch(emailCreateEditText.Text))
            {
                emailCreateLayout.Error = Resources.GetString(Resource.String.registration_incorrect_email);
                emailCreateLayout.ErrorEnabled = true;
                return false;
            }
            else
            {
                emailCreateLayout.Error = "";
                emailCreateLayout.ErrorEnabled = false;
                return true;
            }
        }

        /// <summary>
        /// Hashes the ASCII bytes of the text with SHA-1 and formats the 20-byte digest as 40
        /// lowercase hex characters. BitConverter yields "AB-CD-..."; removing the dashes and
        /// lowering the case gives "abcd...". Any exception makes it return null.
        /// </summary>
        private string SHA1(string plaintext)
        {
            try
            {
                return BitConverter.ToString(
                    System.Security.Cryptography.SHA1.Create().ComputeHash(
                        System.Text.Encoding.ASCII.GetBytes(plaintext)
                    )
                ).Replace("-", "").ToLower();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Connects to the store billing service and reports each owned in-app purchase to the
        /// server for the current user. A purchase is consumed only when the server accepts it. The
        /// finally block disconnects even when ConnectAsync returns false and the method returns
        /// early.
        /// </summary>
        public async void RestorePurchases()
        {
            try
            {
                if (!await CrossInAppBilling.Current.ConnectAsync())
                {
                    return;// restore failed
                }
                else
                {

                    //check purchases
                    var purchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase);
                    Console.WriteLine(purchases);
                    var timeZones = TimeZoneInfo.GetSystemTimeZones();
                    // Transaction times are converted to the first system time zone whose id
                    // contains "Paris" before they are sent. The server therefore receives that
                    // local time rather than UTC.
                    string franceTimeZoneId = timeZones.FirstOrDefault(tz => tz.Id.Contains("Paris")).Id;

                    LoginManager _loginMgr = new LoginManager();
                    foreach (var purchase in purchases)
                    {
                        // consume the purchase
                        DateTime dateBuy = TimeZoneInfo.ConvertTime(purchase.TransactionDateUtc, TimeZoneInfo.FindSystemTimeZoneById(franceTimeZoneId));

                        //envoi des infos pour renouveler l'abonnement sur la base de données
                        bool successSubBought = await _loginMgr.SubscriptionBought(user, purchase.Id, purchase.PurchaseToken, purchase.ProductId, dateBuy, "android");
                        // A purchase is consumed only after SubscriptionBought returns true; a
                        // rejected purchase is left unconsumed.
                        if (successSubBought)
                        {
                            await CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);

                        }
                        // The console line and the toast appear for each purchase, whatever
                        // SubscriptionBought returned.
                        Console.WriteLine("Abonnement " + purchase.ProductId + " activé ! ");
                        Toast.MakeText(this, "Abonnement " + purchase.ProductId + " activé ! ", ToastLength.Short).Show();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }
        }
    }

}
