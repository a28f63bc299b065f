/*
 * Drives the sign-up form for an account whose email arrives in the launching Intent's "email"
 * extra. OnCreate wires the fields. Names are reformatted when they lose focus, and the password
 * and phone fields are checked as the user types. The birthdate field opens a date picker, and its
 * OnDateSet callback fills the birthdate field. Register validates every field on the UI thread,
 * then on a background thread calls LoginManager to register and log in, saves the credentials to
 * shared preferences and, on success, moves on to PremiumSubscriptionActivity. The phone-state
 * permission flow prefills the phone field with the SIM number or, if the permission is denied,
 * with a country calling code.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Linq;
using System.Threading;

using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Telephony;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Firebase.Iid;
using Java.Util;
using Newtonsoft.Json.Linq;

namespace SeldeTor.Droid
{
    [Activity(Label = "CreateAccountActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class CreateAccountActivity : Android.Support.V7.App.AppCompatActivity
    {
        /// <summary>
        /// Set only by OnDateSet and sent by Register as yyyy-MM-dd. It holds the default DateTime
        /// (year 1) until a valid date is picked, or after a rejected one; Register relies on the
        /// empty birthdate text to block that case.
        /// </summary>
        DateTime birthdate;
        LinearLayout mainLinearLayout;
        TextInputLayout firstnameLayout, lastnameLayout, birthdateLayout, telNumLayout, passwordLayout, passwordConfirmLayout;
        TextInputEditText firstNameEditText, lastNameEditText, birthdateEditText, telNumEditText, passwordEditText, passwordConfirmEditText;
        Button createAccountButton;
        ProgressBar progressBar;

        /// <summary>
        /// Only index 0 is read when checking the grant and deciding on a rationale, while the
        /// whole array is passed to RequestPermissions.
        /// </summary>
        readonly string[] Permissions =
        {
            Manifest.Permission.ReadPhoneState
        };

        /// <summary>
        /// Request code matched in OnRequestPermissionsResult, so results for any other request are
        /// ignored.
        /// </summary>
        const int RequestPhoneStateId = 1;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_createaccount);

            // toolbar

            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.Title = GetString(Resource.String.CreateAccountTitle);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // init ui

            mainLinearLayout = FindViewById<LinearLayout>(Resource.Id.linearLayout);
            firstnameLayout = FindViewById<TextInputLayout>(Resource.Id.textinputlayout_first_name);
            lastnameLayout = FindViewById<TextInputLayout>(Resource.Id.textinputlayout_last_name);
            birthdateLayout = FindViewById<TextInputLayout>(Resource.Id.textinputlayout_birthdate);            
            telNumLayout = FindViewById<TextInputLayout>(Resource.Id.textinputlayout_telnum);
            passwordLayout = FindViewById<TextInputLayout>(Resource.Id.textinputlayout_password);
            passwordConfirmLayout = FindViewById<TextInputLayout>(Resource.Id.textinputlayout_passwordconfirm);

            firstNameEditText = FindViewById<TextInputEditText>(Resource.Id.textinput_first_name);
            lastNameEditText = FindViewById<TextInputEditText>(Resource.Id.textinput_last_name);
            birthdateEditText = FindViewById<TextInputEditText>(Resource.Id.textinput_birthdate);             
            telNumEditText = FindViewById<TextInputEditText>(Resource.Id.textinput_telnum);
            passwordEditText = FindViewById<TextInputEditText>(Resource.Id.textinput_password);
            passwordConfirmEditText = FindViewById<TextInputEditText>(Resource.Id.textinput_passwordconfirm);            

            createAccountButton = FindViewById<Button>(Resource.Id.btn_createaccount);
            progressBar = FindViewById<ProgressBar>(Resource.Id.loading_progress_bar);

            // disable and configure the email textview

            var emailView = FindViewById<TextInputEditText>(Resource.Id.textinput_email);
            // Shown read-only; Register reads the same Intent extra again instead of this view's
            // text.
            emailView.Text = Intent.GetStringExtra("email");
            emailView.Enabled = false;
            emailView.SetTextColor(Resources.GetColor(Resource.Color.black));

            // configure the click of the create account button

            createAccountButton.Click += (sender, e) =>
            {
                Register();
            };

            // configurer le focus des edittext

            firstNameEditText.FocusChange += (object sender, View.FocusChangeEventArgs e) => {
                // FocusChange fires on both gain and loss; formatting only on loss keeps the text
                // from being rewritten while the user types.
                if ( ! ((TextInputEditText)sender).HasFocus)
                {
                    FormatFirstName();
                }
            };

            lastNameEditText.FocusChange += (object sender, View.FocusChangeEventArgs e) => {
                if ( ! ((TextInputEditText)sender).HasFocus)
                {
                    FormatLastName();
                }
            };

            // The keyboard action on the last name jumps straight to the birthdate picker and then
            // hides the keyboard.
            lastNameEditText.EditorAction += (sender, e) => {

                // ouvrir le dialog de la date de naissance

                birthdateEditText.PerformClick();
                lastNameEditText.ClearFocus();
                (GetSystemService(Context.InputMethodService) as InputMethodManager).HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);
            };

            // configurer les textedits pour verifier les bonnes valeurs dans les champs

            passwordEditText.TextChanged += (sender, e) =>
            {
                VerifyPassword();
            };

            passwordConfirmEditText.TextChanged += (sender, e) =>
            {
                VerifyPasswordConfirm();
            };

            // Both names are formatted before the dialog opens, so they are normalized even when
            // the user goes straight from a name field to the picker.
            birthdateEditText.Click += (sender, e) =>
            {
                //formater correctement les premier et dernier noms
                birthdateEditText.RequestFocus();
                FormatFirstName();
                FormatLastName();
                OpenDatePicker();
            };

            telNumEditText.TextChanged += (sender, e) => {
                // Accepts North American style numbers: an optional leading 1, an area code whose
                // first digit is 2–9 and second is 0–8, an exchange starting with 2–9, four line
                // digits and an optional extension. \W* lets spaces, dashes, dots or parentheses
                // separate the groups, e.g. "(514) 555-1234" gives 514, 555, 1234. IsMatch
                // searches anywhere in the text, so extra characters around a valid number still
                // pass.
                var regex = new Regex(@"1?\W*([2-9][0-8][0-9])\W*([2-9][0-9]{2})\W*([0-9]{4})(\se?x?t?(\d*))?");

                // Setting Error shows the message and disabling ErrorEnabled clears it; this check
                // does not block Register.
                if ( ! regex.IsMatch(telNumEditText.Text))
                {
                    telNumLayout.Error = Resources.GetString(Resource.String.invalid_phone_number);
                } else
                {
                    telNumLayout.ErrorEnabled = false;
                }
            };
            // Called last in OnCreate so telNumEditText is already bound when it gets prefilled.
            GetPhoneStatePermissionAsync();

        }

        /// <summary>
        /// The Up arrow closes the screen with the same slide animation as the back button.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                OverridePendingTransition(Resource.Animation.leftToright1, Resource.Animation.leftToright);
            }

            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed()
        {
            // OverridePendingTransition right after Finish applies the left-to-right slide;
            // base.OnBackPressed then runs on an activity that is already finishing.
            Finish();
            OverridePendingTransition(Resource.Animation.leftToright1, Resource.Animation.leftToright);
            base.OnBackPressed();
        }

        /// <summary>
        /// Swaps the button for the spinner, then checks every field before deciding, so all errors
        /// show at once. If any check fails it restores the button and returns. Otherwise it
        /// snapshots the form, hashes the password and runs registration and login on a worker
        /// thread.
        /// </summary>
        private void Register() {

            createAccountButton.Visibility = ViewStates.Gone;
            progressBar.Visibility = ViewStates.Visible;

            // hide virtual keyboard
            (GetSystemService(Context.InputMethodService) as InputMethodManager).HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);

            if (firstNameEditText.Text == "")
            {
                firstnameLayout.Error = Resources.GetString(Resource.String.mandatory_field);
            } else
            {
                firstnameLayout.ErrorEnabled = false;
            }

            if (lastNameEditText.Text == "")
            {
                lastnameLayout.Error = Resources.GetString(Resource.String.mandatory_field);
            }
            else
            {
                lastnameLayout.ErrorEnabled = false;
            }

            if (birthdateEditText.Text == "")
            {
                birthdateLayout.Error = Resources.GetString(Resource.String.mandatory_field);
            }
            else
            {
                birthdateLayout.ErrorEnabled = false;
            }

            // At least four characters and at least one digit: "abc1" passes, "abcd" and "123"
            // fail. This is the same rule VerifyPassword applies while typing.
            var weakPassword = !new Regex(@"[0-9]").IsMatch(passwordEditText.Text) || passwordEditText.Text.Length < 4;
            if (weakPassword)
            {
                passwordLayout.Error = Resources.GetString(Resource.String.invalid_password);
            }

            if (passwordEditText.Text != passwordConfirmEditText.Text)
            {
                passwordConfirmLayout.Error = Resources.GetString(Resource.String.passwords_dont_match);
            }

            // The conditions are re-evaluated here so that every error above has already been set
            // before the early return.
            if (firstNameEditText.Text == "" || lastNameEditText.Text == "" || birthdateEditText.Text == "" || weakPassword || passwordEditText.Text != passwordConfirmEditText.Text)
            {
                FindViewById(Resource.Id.btn_createaccount).Visibility = ViewStates.Visible;
                FindViewById(Resource.Id.loading_progress_bar).Visibility = ViewStates.Gone;
                return;
            }

            // Values are captured before the thread starts, so the worker uses a snapshot of the
            // form.
            var firstName = firstNameEditText.Text;
            var lastName = lastNameEditText.Text;
            var telNum = telNumEditText.Text;
            // Only the hex SHA-1 digest is sent to the server and stored in preferences; SHA1
            // returns null if hashing throws.
            var password = SHA1(passwordEditText.Text);

            // An async lambda passed to Thread runs synchronously only up to its first await; the
            // UI changes at the end go through RunOnUiThread.
            var tCreateAccount = new Thread(async() =>
            {
                var loginManager = new LoginManager();
                var email = Intent.GetStringExtra("email");

                // login can be false if email already used or if request fails
                User user = null;
                // Stays null if Register or the JSON parse throws; user stays null if the server
                // refuses or login throws. Together they select the final branch.
                JObject registeredJson = null;

                try
                {

                    // create account :

                    registeredJson = JObject.Parse(await loginManager.Register(email, password, firstName, lastName, birthdate.ToString("yyyy-MM-dd"), Locale.Default.Language, telNum));

                    // The response carries a boolean "ok" and, on failure, an "error" string that
                    // picks the snackbar below.
                    if ((bool)registeredJson["ok"])
                    {
                        // login :

                        user = await loginManager.Login(email, password, FirebaseInstanceId.Instance.Token, "Android", Build.Manufacturer + ' ' + Build.Product);

                        // set preferences isLogged to true
                        var edit = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this).Edit();
                        // Marks the user as logged in and keeps the email and hashed password;
                        // Commit writes synchronously.
                        edit.PutBoolean("isLogged", true);
                        edit.PutString("login", user.Email);
                        edit.PutString("password", password);
                        edit.Commit();

                        // Favorites are synced for the new user's id only after login returned a
                        // user.
                        FavoritesHelper.UpdateFavoritesAtLogin(this, user.IdUser);

                    }
                    else
                    {
                        // "mail" maps to the invalid-email message and "already exists" to the
                        // existing-account message; any other code shows the server error.
                        if ((string)registeredJson["error"] == "mail")
                        {
                            Snackbar.Make(mainLinearLayout, GetString(Resource.String.InvalidEmail), Snackbar.LengthLong).Show();
                        }
                        else if ((string)registeredJson["error"] == "already exists")
                        {
                            Snackbar.Make(mainLinearLayout, GetString(Resource.String.AlreadyHaveAccount), Snackbar.LengthLong).Show();

                        }
                        else
                        {
                            Snackbar.Make(mainLinearLayout, GetString(Resource.String.LoginServerError), Snackbar.LengthLong).Show();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // ici si il n'a pas reussi le login, afficher toast message
                    RunOnUiThread(() => { Toast.MakeText(this, ex.Message, ToastLength.Long).Show(); });
                }

                //continue ici si login success

                if (registeredJson != null && (bool)registeredJson["ok"] && user != null)
                {
                    // Success needs all three: a parsed response, "ok" true and a non-null user.
                    // ClearTask with NewTask makes PremiumSubscriptionActivity the root of a fresh
                    // task, so back does not return to this form; the launch is marked with
                    // FROM_ACCOUNT_CREATION.
                    RunOnUiThread(() =>
                    {
                        var intent = new Intent(this, typeof(PremiumSubscriptionActivity));
                        intent.PutExtra("FROM_ACCOUNT_CREATION", true);
                        intent.AddFlags(ActivityFlags.ClearTask | ActivityFlags.ClearTop | ActivityFlags.NewTask);
                        StartActivity(intent);

                        // FinishAndRemoveTask exists only from API 21 (Lollipop), hence the
                        // version check.
                        if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                            FinishAndRemoveTask();
                    });
                }
                else
                {
                    // Every failure path restores the button so the user can try again.
                    RunOnUiThread(() => { createAccountButton.Visibility = ViewStates.Visible;
                        progressBar.Visibility = ViewStates.Gone; });
                }                
            });
            tCreateAccount.Start();
        }

        // verifier si le mot de passe est assez fort 

        private void VerifyPassword()
        {

            // An empty password returns early, leaving any earlier error message as it was.
            if (passwordEditText.Text.Length == 0)
            {
                return;
            }

            var regex = new Regex(@"[0-9]");

            if (!regex.IsMatch(passwordEditText.Text) || passwordEditText.Text.Length < 4)
            {
                passwordLayout.Error = Resources.GetString(Resource.String.invalid_password);

            }
            else
            {
                passwordLayout.ErrorEnabled = false;

                //onverifie s'il y a une confirmation du mot de passe en cas que le premier mot de passe change

                if (passwordConfirmEditText.Text.Length > 0)
                {
                    VerifyPasswordConfirm();
                }
            }
            
        }

        // verifier si la confirmation du mot de passe correspond au premier 

        private void VerifyPasswordConfirm()
        {
            // Emptiness is checked on the first password, not the confirmation, so typing a
            // confirmation before a password shows no error.
            if (passwordEditText.Text.Length == 0)
            {
                return;
            }

            if (passwordEditText.Text != passwordConfirmEditText.Text) {

                passwordConfirmLayout.Error = Resources.GetString(Resource.String.passwords_dont_match);

            }else
            {
                passwordConfirmLayout.ErrorEnabled = false;
            }
        }

        // formater les noms correctement 

        private void FormatFirstName()
        {
            if (firstNameEditText.Text.Length == 0)
            {
                return;
            }

            // Capitalizes only the first character and lowercases the rest, then trims:
            // "jEAN-PIERRE" becomes "Jean-pierre". The first character is taken before the trim,
            // so " marie" ends up as "marie", still lowercase.
            firstNameEditText.Text = (firstNameEditText.Text[0].ToString().ToUpper() + firstNameEditText.Text.Substring(1).ToLower()).Trim();
        }

        private void FormatLastName()
        {
            if (lastNameEditText.Text.Length == 0)
            {
                return;
            }

            // The whole last name is uppercased: "dupont" becomes "DUPONT".
            lastNameEditText.Text = lastNameEditText.Text.ToUpper();
        }

        void OnDateSet(object sender, DatePickerDialog.DateSetEventArgs e)
        {
            // Only the year is compared: any date in the current year is rejected and any other
            // year is accepted. The OK button resets birthdate and clears the text, so Register
            // then reports a mandatory field.
            if (e.Date.Year == DateTime.Now.Year)
            {
                Android.Support.V7.App.AlertDialog alert = new Android.Support.V7.App.AlertDialog.Builder(this)
                    .SetTitle(GetString(Resource.String.InvalidDateTitle))
                    .SetMessage(GetString(Resource.String.InvalidDateMessage) + ' ' + e.Date.Year.ToString())
                    .SetNeutralButton("OK", (senderAlert, args) => {
                        birthdate = new DateTime();
                        birthdateEditText.Text = "";      
                    })
                    .Create();

                alert.Show();

            } else
            {
                birthdate = e.Date;
                // The field shows the culture's short date format, while the server gets the
                // yyyy-MM-dd form built from birthdate.
                birthdateEditText.Text = e.Date.ToShortDateString();
            }
        }

        /// <summary>
        /// Runs synchronously. If the permission is already held, it prefills the SIM number.
        /// Otherwise it shows an explanatory dialog first when Android asks for a rationale, then
        /// requests the permission; the answer arrives in OnRequestPermissionsResult.
        /// </summary>
        void GetPhoneStatePermissionAsync()
        {
            if (ContextCompat.CheckSelfPermission(this, Permissions[0]) == Permission.Granted) // already granted
            {
                var telephonyManager = (TelephonyManager)GetSystemService(Context.TelephonyService);

                // An empty line number leaves the phone field unchanged.
                if (telephonyManager.Line1Number != "")
                {
                    telNumEditText.Text = telephonyManager.Line1Number;
                }
            }
            else
            {
                if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Permissions[0])) // permission denied by user already
                {
                    var alert = new Android.Support.V7.App.AlertDialog.Builder(this)
                        .SetTitle(Resource.String.permission_phonestate_title  )
                        .SetMessage(Resource.String.permission_phonestate_request)
                        .SetIcon(Resource.Mipmap.ic_app_logo_foreground)
                        .SetPositiveButton("Ok", (senderAlert, args) => {
                            ActivityCompat.RequestPermissions(this, Permissions, RequestPhoneStateId);
                        })
                        .Create();

                    alert.Show();
                }
                else // ask permissions
                {
                    ActivityCompat.RequestPermissions(this, Permissions, RequestPhoneStateId);
                }
            }
        }

        /// <summary>
        /// grantResults[0] is the single permission in Permissions. On grant it copies the trimmed
        /// SIM line number, and any exception is only logged, leaving the field as it was. On
        /// denial it fills "+" followed by the country calling code.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode != RequestPhoneStateId) return;

            if (grantResults[0] == Permission.Granted)
            {
                try
                {
                    var telephonyManager = (TelephonyManager)GetSystemService(Context.TelephonyService);
                    telNumEditText.Text = telephonyManager.Line1Number.Trim();
                } catch (Exception) 
                {
                    Console.WriteLine("No sim card");
                }
            } else
            {
                telNumEditText.Text = '+' + GetCountryCallingCode();
            }
        }

        /// <summary>
        /// Each entry of countriesCodes is split on a comma: part 0 is returned as the calling
        /// code, and part 1 is compared with the SIM's uppercased ISO country. With an entry
        /// "33,FR" and a SIM country "fr", it returns "33". The first match wins; with no match it
        /// returns "", leaving just "+".
        /// </summary>
        private string GetCountryCallingCode()
        {
            var countryIso = "";
            var callingCode = "";
            var telephonyManager = (TelephonyManager)GetSystemService(Context.TelephonyService);

            countryIso = telephonyManager.SimCountryIso.ToUpper();

            foreach (var countryCode in Resources.GetStringArray(Resource.Array.countriesCodes)) {

                var parts = countryCode.Split(',');

                if (parts[1].Trim().Equals(countryIso.Trim())){
                    callingCode = parts[0];
                    break;
                }
            }
            return callingCode;
        }

        #region Util

        /// <summary>
        /// Returns the SHA-1 digest of the ASCII bytes as 40 lowercase hex characters (20 bytes),
        /// or null if any step throws.
        /// </summary>
        string SHA1(string plaintext)
        {
            try
            {
                //Text encoder  
                ASCIIEncoding asciiEnc = new ASCIIEncoding();
                //Convert our string into an array of bytes  
                byte[] byteArr = asciiEnc.GetBytes(plaintext);
                //Instantiation of the SHA1 algorithm  
                System.Security.Cryptography.SHA1CryptoServiceProvider sha1Crypto = new System.Security.Cryptography.SHA1CryptoServiceProvider();
                //Hash the string using SHA1  
                byte[] hashedArray = sha1Crypto.ComputeHash(byteArr);
                //Building our new string  
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < hashedArray.Length; i++)
                {
                    // "x2" writes two lowercase hex digits per byte, so 10 becomes "0a".
                    sb.Append(hashedArray[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch { return null; }
        }

        void OpenDatePicker()
        {
            DateTime date = DateTime.Today;

            // DatePickerDialog takes zero-based months while DateTime.Month runs 1–12, hence the
            // minus one; the dialog opens on today's date.
            DatePickerDialog dp = new DatePickerDialog(this, Resource.Style.DatePickerTheme, OnDateSet, date.Year, date.Month - 1, date.Day);
            dp.Show();
        }

        #endregion
    }
}
