/*
 * Shows the signed-in user's account page and lets them edit their profile, change their password,
 * log out or delete the account. OnCreate loads the user and the current event from the local
 * database, fills the read-only views and the edit fields, and wires every handler. Three panels
 * (details, info edit, password edit) are swapped by visibility, and isEditing follows whether an
 * edit panel is open so that back navigation can ask for confirmation. Each submission checks
 * required fields locally, then calls LoginManager on a background thread and returns to the UI
 * with RunOnUiThread to read the JSON reply by its "ok" and "error" keys. The user object, the
 * chosen birthdate and the shared preferences are the state these handlers share.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Support.Design.Widget;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Newtonsoft.Json.Linq;
using Object = Java.Lang.Object;
using System.Security.Cryptography;
using System.Text;

namespace SeldeTor.Droid
{
    /// <summary>
    /// The intent filter lets other code start this screen with an implicit intent carrying this
    /// action string. The DEFAULT category is needed for such intents to resolve to it.
    /// </summary>
    [IntentFilter(new[] { "net.seldetor.seldetor.AccountManagementActivity" },
        Categories = new[] {"android.intent.category.DEFAULT"})]
    [Activity(Name = "net.seldetor.seldetor.AccountManagementActivity", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class AccountManagementActivity : Android.Support.V7.App.AppCompatActivity
    {
        // Container for the read-only account details; the click handlers keep exactly one of the
        // three panels visible.
        private LinearLayout accountDetailsLinearLayout;
        private LinearLayout editModeLinearLayout;
        private LinearLayout editPasswordModeLinearLayout;
        // Loaded once in OnCreate; a successful info edit changes its fields and writes it back to
        // the database.
        private User user;
        // The birthdate picked in the dialog, kept apart from the edit field's text: this value,
        // not the text, is sent to the server and saved. A rejected date resets it to the default
        // DateTime.
        private DateTime birthdate;
        // Current event, used only when logging out to pick which favourites key to copy.
        private Evt evt;

        private TextInputLayout firstnameLayout;
        private TextInputLayout lastnameLayout;
        private TextInputLayout birthdateLayout;
        private TextInputLayout telNumLayout;
        
        private TextInputLayout oldPasswordLayout;
        private TextInputLayout newPasswordLayout;
        private TextInputLayout newPasswordConfirmLayout;

        private TextInputEditText firstNameEditText;
        private TextInputEditText lastNameEditText;
        private TextInputEditText birthdateEditText;
        private TextInputEditText telNumEditText;

        private TextInputEditText emailEditText;

        private TextInputEditText oldPasswordEditText;
        private TextInputEditText newPasswordEditText;
        private TextInputEditText newPasswordConfirmEditText;

        // Default shared preferences; they hold the login flags, the saved password sent with
        // account calls, the current event keys and the favourites lists.
        private ISharedPreferences prefs;

        // True while either edit panel is open. It is cleared on cancel or after a successful
        // save, but not when a submission fails, so a failed edit still triggers the quit
        // confirmation.
        private bool isEditing = false;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_account_management);

            //setting the toolbar object
            Android.Support.V7.Widget.Toolbar toolbar =
                FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.appbar);
            // Home-as-up shows the toolbar arrow, which OnOptionsItemSelected routes to
            // OnBackPressed so the editing guard applies to it too.
            SetSupportActionBar(toolbar);
            SupportActionBar.Title = GetString(Resource.String.AccountPageTitle);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            prefs = PreferenceManager.GetDefaultSharedPreferences(this);


            var documentsFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            user = DroidServiceProvider.Instance.Database.GetUser();
            // The current event is looked up by the event key and date that were saved in
            // preferences.
            evt = DroidServiceProvider.Instance.Database.GetEvt(prefs.GetString("evt", ""), prefs.GetString("evtDate", ""));

            accountDetailsLinearLayout = FindViewById<LinearLayout>(Resource.Id.accountDetailsLinearLayout);
            editModeLinearLayout = FindViewById<LinearLayout>(Resource.Id.editModeLinearLayout);
            editPasswordModeLinearLayout = FindViewById<LinearLayout>(Resource.Id.editPasswordModeLinearLayout);
            
            FindViewById<Header>(Resource.Id.header).Text = user.FirstName + " " + user.LastName;

            FindViewById<TextView>(Resource.Id.infosBirthdateTextView).Text = user.BirthDate.ToShortDateString();
            // Seed the picked date from the stored user so the picker opens on it and an unchanged
            // form resends the same date.
            birthdate = user.BirthDate;

            FindViewById<TextView>(Resource.Id.emailAddressTextView).Text = user.Email;
            // An empty phone number is shown as a dash placeholder instead of a blank line.
            FindViewById<TextView>(Resource.Id.telNumTextView).Text = user.TelNum == "" ? " - ":user.TelNum;

            // Only one of the two status panels is shown; the premium one adds the expiry date
            // held in user.Premium.
            if (user.IsPremium())
            {
                FindViewById<LinearLayout>(Resource.Id.statePremiumlinearLayout).Visibility = ViewStates.Visible;
                FindViewById<LinearLayout>(Resource.Id.statePremiumFreelinearLayout).Visibility = ViewStates.Gone;
                FindViewById<TextView>(Resource.Id.statePremiumTextView).Text = GetString(Resource.String.premiumAccountLabel) +" " + user.Premium.ToShortDateString();
            }
            else
            {
                FindViewById<LinearLayout>(Resource.Id.statePremiumlinearLayout).Visibility = ViewStates.Gone;
                FindViewById<LinearLayout>(Resource.Id.statePremiumFreelinearLayout).Visibility = ViewStates.Visible;
            }
            
            FindViewById<Android.Support.V7.Widget.AppCompatButton>(Resource.Id.subcribeToPremiumButton).Click += delegate
            {
                StartActivity(typeof(PremiumSubscriptionActivity));
            };
            
            FindViewById<Android.Support.V7.Widget.AppCompatButton>(Resource.Id.logOutButton).Click += delegate
            {
                // Log out copies this user's favourites for the current event into the key used
                // when nobody is signed in. For user 12 and event 5, the value of "favs_12_5" is
                // written to "favs_5". It then clears the login flag and the stored credentials.
                var editor = prefs.Edit();
                editor.PutString("favs_" + evt.EvtId, prefs.GetString("favs_" + user.IdUser + "_" + evt.EvtId, ""));
                editor.PutBoolean("isLogged", false);
                editor.PutString("login", "null");
                editor.PutString("password", "null");
                // Commit writes synchronously, so the cleared login state is stored before the
                // main activity starts and reads it.
                editor.Commit();
                Intent intent = new Intent(this, typeof(MainEvtActivity));
                // ClearTop with NewTask brings up the main activity with the screens above it
                // removed, and Finish closes this one, so back does not return to the account
                // page.
                intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
                StartActivity(intent);
                Finish();
            };

            // Opening an edit panel sets isEditing so that back navigation asks before discarding
            // changes.
            FindViewById<Android.Support.V7.Widget.AppCompatButton>(Resource.Id.editInfosButton).Click += delegate
             {
                 isEditing = true;
                 accountDetailsLinearLayout.Visibility = ViewStates.Gone;
                 editModeLinearLayout.Visibility = ViewStates.Visible;
                 editPasswordModeLinearLayout.Visibility = ViewStates.Gone;
                 SupportActionBar.Subtitle = Resources.GetString(Resource.String.editInfosSubtitle);
             };
             
             FindViewById<Android.Support.V7.Widget.AppCompatButton>(Resource.Id.editPasswordButton).Click += delegate
            {
                isEditing = true;
                accountDetailsLinearLayout.Visibility = ViewStates.Gone;
                editModeLinearLayout.Visibility = ViewStates.Gone;
                editPasswordModeLinearLayout.Visibility = ViewStates.Visible;
                SupportActionBar.Subtitle = Resources.GetString(Resource.String.editPasswordSubtitle);
            };
             
             // Deletion needs confirmation: the positive button runs DeleteAccount and the
             // negative button only closes the dialog.
             FindViewById<Android.Support.V7.Widget.AppCompatButton>(Resource.Id.deleteButton).Click += delegate
             {
                 new Android.Support.V7.App.AlertDialog.Builder(this).SetTitle(GetString(Resource.String.deleteAccountTitle))
                     .SetMessage(GetString(Resource.String.deleteAccountMessageQuestion)).SetIcon(Resource.Drawable.icon_delete).SetPositiveButton(GetString(Resource.String.deleteAccountPositiveAnswer), DeleteAccount)
                     .SetNegativeButton(GetString(Resource.String.deleteAccountNegativeAnswer), (senderAlert, args) => { })
                     .Create().Show();
             };

            //init editMode fields
            firstnameLayout = FindViewById<TextInputLayout>(Resource.Id.editFirstnameTextInputLayout);
            lastnameLayout = FindViewById<TextInputLayout>(Resource.Id.editLastnameTextInputLayout);
            birthdateLayout = FindViewById<TextInputLayout>(Resource.Id.editBirthdateTextInputLayout);
            telNumLayout = FindViewById<TextInputLayout>(Resource.Id.editTelNumTextInputLayout);

            emailEditText = FindViewById<TextInputEditText>(Resource.Id.editEmailTextField);
            firstNameEditText = FindViewById<TextInputEditText>(Resource.Id.editFirstnameTextField);
            lastNameEditText = FindViewById<TextInputEditText>(Resource.Id.editLastnameTextField);
            birthdateEditText = FindViewById<TextInputEditText>(Resource.Id.editBirthdateTextField);
            telNumEditText = FindViewById<TextInputEditText>(Resource.Id.editTelNumTextField);


            // The edit fields start with the stored values, so a submission without changes
            // resends them.
            firstNameEditText.Text = user.FirstName;
            emailEditText.Text = user.Email;
            lastNameEditText.Text = user.LastName;
            birthdateEditText.Text = user.BirthDate.ToShortDateString();
            telNumEditText.Text = user.TelNum;


            // Names are normalized when their field loses focus, which keeps the displayed text in
            // the saved format.
            firstNameEditText.FocusChange += delegate (object sender, View.FocusChangeEventArgs e)
            {
                if (!((TextInputEditText)sender).HasFocus)
                {
                    FormatFirstName();
                }
            };
            lastNameEditText.FocusChange += delegate (object sender, View.FocusChangeEventArgs e)
            {
                if (!((TextInputEditText)sender).HasFocus)
                {
                    FormatLastName();
                }
            };

            // The keyboard action on the last name moves straight to the birthdate by simulating a
            // click, which opens the date picker, then hides the soft keyboard.
            lastNameEditText.EditorAction += delegate (object sender, TextView.EditorActionEventArgs e)
             {
                 birthdateEditText.PerformClick();
                 lastNameEditText.ClearFocus();
                 InputMethodManager imm = (InputMethodManager)GetSystemService(
                     Context.InputMethodService);
                 imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);
             };

             // The names are formatted here as well, because opening the dialog may not take focus
             // from the name fields.
             birthdateEditText.Click += delegate (object sender, EventArgs e)
             {
                 FormatFirstName();
                 FormatLastName();
                 DateTime day = DateTime.Today;
                 // Android date pickers count months from 0 while DateTime counts from 1, hence
                 // the minus one. For a birthdate of 15 March 1990 the picker is set to (1990, 2,
                 // 15).
                 DatePickerDialog datePicker = new DatePickerDialog(this, Resource.Style.AlertDialogCustom, OnDateSet, day.Year, day.Month - 1, day.Day);
                 datePicker.DatePicker.UpdateDate(birthdate.Year, birthdate.Month - 1, birthdate.Day);
                 datePicker.Show();
             };
             // The phone number is rechecked on every change. The pattern accepts an optional 1,
             // then a three-digit area code starting with 2 to 9, a three-digit exchange starting
             // with 2 to 9 and four digits, with any non-word separators between them and an
             // optional extension. IsMatch is not anchored, so the text passes if any part of it
             // matches. For example, "555-234-5678" passes. The result only shows or clears the
             // error; submission does not check it.
             telNumEditText.TextChanged += delegate (object sender, TextChangedEventArgs e)
             {
                 if (!Regex.IsMatch(telNumEditText.Text,
                     @"1?\W*([2-9][0-8][0-9])\W*([2-9][0-9]{2})\W*([0-9]{4})(\se?x?t?(\d*))?"))
                 {
                     telNumLayout.Error = Resources.GetString(Resource.String.error_bad_telnum);
                     return;
                 }
                 else
                 {
                     telNumLayout.ErrorEnabled = false;
                 }
             };

            // Cancel only swaps panels back and clears the subtitle. The typed text stays in the
            // fields, so reopening the edit panel shows it.
            FindViewById(Resource.Id.editModeCancel).Click += delegate
            {
                InputMethodManager imm = (InputMethodManager)GetSystemService(
                    Context.InputMethodService);
                imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);
                isEditing = false;
                editModeLinearLayout.Visibility = ViewStates.Gone;
                editPasswordModeLinearLayout.Visibility = ViewStates.Gone;
                accountDetailsLinearLayout.Visibility = ViewStates.Visible;
                SupportActionBar.Subtitle = "";
            };

            // Hiding both buttons and showing the progress bar stops a second submission while the
            // request runs. Every path that ends, including the validation failure below, shows
            // the buttons again.
            FindViewById(Resource.Id.editModeAction).Click += delegate
            {
                FormatFirstName();
                FormatLastName();
                InputMethodManager imm = (InputMethodManager)GetSystemService(
                    Context.InputMethodService);
                imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);
                FindViewById<ProgressBar>(Resource.Id.editInfosProgressBar).Visibility = ViewStates.Visible;
                FindViewById(Resource.Id.editModeCancel).Visibility = ViewStates.Gone;
                FindViewById(Resource.Id.editModeAction).Visibility = ViewStates.Gone;


                bool hasError = false;
                if (firstNameEditText.Text == "")
                {
                    firstnameLayout.ErrorEnabled = true;
                    firstnameLayout.Error = Resources.GetString(Resource.String.FieldRequiredMessage);
                    hasError = true;
                }
                if (lastNameEditText.Text == "")
                {
                    lastnameLayout.ErrorEnabled = true;
                    lastnameLayout.Error = Resources.GetString(Resource.String.FieldRequiredMessage);
                    hasError = true;
                }
                // The birthdate check reads the field text, which OnDateSet blanks when it rejects
                // a date, so a rejected date blocks submission.
                if (birthdateEditText.Text == "")
                {
                    birthdateLayout.ErrorEnabled = true;
                    birthdateLayout.Error = Resources.GetString(Resource.String.FieldRequiredMessage);
                    hasError = true;
                }

                if (hasError)
                {
                    FindViewById<ProgressBar>(Resource.Id.editInfosProgressBar).Visibility = ViewStates.Gone;
                    FindViewById(Resource.Id.editModeCancel).Visibility = ViewStates.Visible;
                    FindViewById(Resource.Id.editModeAction).Visibility = ViewStates.Visible;
                    return;
                }

                // The values are read here on the UI thread because views must not be touched from
                // the worker thread. The same values are reused when the displayed details are
                // updated.
                var firstName = firstNameEditText.Text;
                var lastName = lastNameEditText.Text;
                var telNum = telNumEditText.Text;
                // The async lambda starts on a new thread. After the await it continues on
                // whatever thread completes the call, so every view update is posted with
                // RunOnUiThread. Failures of the request are written to the console.
                new Thread(async () =>
                {
                    try
                    {
                        // The server call sends the password saved in preferences with the new
                        // details. The birthdate goes as yyyy-MM-dd, so 15 March 1990 is sent as
                        // "1990-03-15".
                        string response = await new LoginManager().EditAccountInfos(user.IdUser, prefs.GetString("password", "null"), firstName, lastName, birthdate.ToString("yyyy-MM-dd"), telNum);

                        // The buttons are restored before the reply is read, so the form is usable
                        // again whatever the server answered.
                        RunOnUiThread(() =>
                        {
                            FindViewById<ProgressBar>(Resource.Id.editInfosProgressBar).Visibility = ViewStates.Gone;
                            FindViewById(Resource.Id.editModeCancel).Visibility = ViewStates.Visible;
                            FindViewById(Resource.Id.editModeAction).Visibility = ViewStates.Visible;

                            JObject responseJson = JObject.Parse(response);
                            if ((bool)responseJson["ok"])
                            {
                                // The database write runs off the UI thread. Only after it is done
                                // are the read-only views refreshed and the details panel shown
                                // again.
                                new Thread(() =>
                                {
                                    user.FirstName = firstName;
                                    user.LastName = lastName;
                                    user.BirthDate = birthdate;
                                    user.TelNum = telNum;
                                    DroidServiceProvider.Instance.Database.UpdateUser(user);

                                    RunOnUiThread(() =>
                                    {
                                        FindViewById<Header>(Resource.Id.header).Text = firstName + " " + lastName;
                                        FindViewById<TextView>(Resource.Id.infosBirthdateTextView).Text = birthdate.ToShortDateString();
                                        FindViewById<TextView>(Resource.Id.telNumTextView).Text = telNum;

                                        editModeLinearLayout.Visibility = ViewStates.Gone;
                                        editPasswordModeLinearLayout.Visibility = ViewStates.Gone;
                                        accountDetailsLinearLayout.Visibility = ViewStates.Visible;
                                        SupportActionBar.Subtitle = "";

                                        Snackbar.Make(FindViewById(Resource.Id.account_coordinator_layout),
                                                Resource.String.modificationChanged, Snackbar.LengthShort).Show();
                                        isEditing = false;
                                    });
                                }).Start();
                            }
                            else if ((string) responseJson["error"] == "same identity")
                            {
                                var alert = new Android.Support.V7.App.AlertDialog.Builder(this)
                                    .SetTitle(GetString(Resource.String.error_same_identity))
                                    .SetIcon(Resource.Drawable.icon_delete)
                                    .SetNeutralButton("OK", (senderAlert, args) => { });
                                if ((string)responseJson["mail"] != null)
                                {
                                    alert.SetMessage(GetString(Resource.String.error_same_identity_alert_message) + " \n\n" + GetString(Resource.String.error_same_identity_already_used_email) + " " + (string)responseJson["mail"]);
                                }
                                else
                                {
                                    alert.SetMessage(
                                        GetString(Resource.String.error_same_identity_alert_message));
                                }

                                alert.Create().Show();
                            }
                            else
                            {
                                // Any other server error shows an indefinite snackbar, which stays
                                // until it is dismissed.
                                Snackbar.Make(FindViewById(Resource.Id.account_coordinator_layout),
                                        Resource.String.error_server, Snackbar.LengthIndefinite).Show();
                            }
                        });
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception);
                    }
                }).Start();
            };
            
             // password
            oldPasswordLayout = FindViewById<TextInputLayout>(Resource.Id.OldPasswordTextInputLayout);
            newPasswordLayout = FindViewById<TextInputLayout>(Resource.Id.newPasswordTextInputLayout);
            newPasswordConfirmLayout = FindViewById<TextInputLayout>(Resource.Id.newPasswordConfirmTextInputLayout);

            oldPasswordEditText = FindViewById<TextInputEditText>(Resource.Id.oldPasswordTextField);
            newPasswordEditText = FindViewById<TextInputEditText>(Resource.Id.newPasswordTextField);
            newPasswordConfirmEditText = FindViewById<TextInputEditText>(Resource.Id.newPasswordConfirmTextField);
   
            // Cancelling the password change only swaps panels; the entered passwords stay in
            // their fields.
            FindViewById(Resource.Id.editPasswordModeCancel).Click += delegate
            {
                InputMethodManager imm = (InputMethodManager)GetSystemService(
                    Context.InputMethodService);
                imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);
                isEditing = false;
                editModeLinearLayout.Visibility = ViewStates.Gone;
                editPasswordModeLinearLayout.Visibility = ViewStates.Gone;
                accountDetailsLinearLayout.Visibility = ViewStates.Visible;
                SupportActionBar.Subtitle = "";
            };
            
            // This follows the same pattern as the info submission: hide the actions, check the
            // required fields, then send the request on a worker thread and handle the reply on
            // the UI thread.
            FindViewById(Resource.Id.editPasswordModeAction).Click += delegate
            {
                InputMethodManager imm = (InputMethodManager)GetSystemService(
                    Context.InputMethodService);
                imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);
                FindViewById<ProgressBar>(Resource.Id.editPasswordProgressBar).Visibility = ViewStates.Visible;
                FindViewById(Resource.Id.editPasswordModeAction).Visibility = ViewStates.Gone;
                FindViewById(Resource.Id.editPasswordModeCancel).Visibility = ViewStates.Gone;


                bool hasError = false;
                
                if (oldPasswordEditText.Text == "")
                {
                    oldPasswordLayout.ErrorEnabled = true;
                    oldPasswordLayout.Error = Resources.GetString(Resource.String.FieldRequiredMessage);
                    hasError = true;
                }
                if (newPasswordEditText.Text == "")
                {
                    newPasswordLayout.ErrorEnabled = true;
                    newPasswordLayout.Error = Resources.GetString(Resource.String.FieldRequiredMessage);
                    hasError = true;
                }
                if (newPasswordConfirmEditText.Text == "")
                {
                    newPasswordConfirmLayout.ErrorEnabled = true;
                    newPasswordConfirmLayout.Error = Resources.GetString(Resource.String.FieldRequiredMessage);
                    hasError = true;
                }

                if (hasError)
                {
                    FindViewById<ProgressBar>(Resource.Id.editPasswordProgressBar).Visibility = ViewStates.Gone;
                    FindViewById(Resource.Id.editPasswordModeAction).Visibility = ViewStates.Visible;
                    FindViewById(Resource.Id.editPasswordModeCancel).Visibility = ViewStates.Visible;
                    return;
                }

                // Both passwords are sent as SHA-1 hex digests, never as typed. The confirmation
                // is not sent; the action button is disabled by VerifyPasswordConfirm while it
                // differs.
                var oldPassword = SHA1(oldPasswordEditText.Text);
                var newPassword = SHA1(newPasswordEditText.Text);
                new Thread(async () =>
                {
                    try
                    {
                        // The inner catch lets the UI update below still run when the request
                        // throws, with response left empty.
                        string response = "";
                        try
                        {
                            response = await new LoginManager().EditPassword(user.IdUser, oldPassword, newPassword);
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine(exception);
                        }

                        RunOnUiThread(() =>
                        {
                            FindViewById<ProgressBar>(Resource.Id.editPasswordProgressBar).Visibility = ViewStates.Gone;
                            FindViewById(Resource.Id.editPasswordModeAction).Visibility = ViewStates.Visible;
                            FindViewById(Resource.Id.editPasswordModeCancel).Visibility = ViewStates.Visible;

                            JObject responseJson = JObject.Parse(response);
                            if ((bool)responseJson["ok"])
                            {
                                new Thread(() =>
                                {
                                    // The new digest replaces the saved "password", so later
                                    // profile edits and the delete call send the new value.
                                    var edit = PreferenceManager.GetDefaultSharedPreferences(this).Edit();
                                    edit.PutString("password", newPassword);
                                    edit.Commit();

                                    RunOnUiThread(() =>
                                        {
                                            editModeLinearLayout.Visibility = ViewStates.Gone;
                                            editPasswordModeLinearLayout.Visibility = ViewStates.Gone;
                                            accountDetailsLinearLayout.Visibility = ViewStates.Visible;
                                            SupportActionBar.Subtitle = "";

                                            Snackbar.Make(FindViewById(Resource.Id.account_coordinator_layout),
                                                    Resource.String.modificationChanged, Snackbar.LengthShort).Show();
                                            isEditing = false;
                                        });
                                }).Start();

                            }
                            else if ((string) responseJson["error"] == "password")
                            {
                                Snackbar.Make(FindViewById(Resource.Id.account_coordinator_layout),
                                        Resource.String.error_bad_oldpassword, Snackbar.LengthLong).Show();
                                oldPasswordEditText.Text = "";
                            }
                            else
                            {
                                Snackbar.Make(FindViewById(Resource.Id.account_coordinator_layout),
                                        Resource.String.error_server, Snackbar.LengthIndefinite).Show();
                            }
                        });
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception);
                    }
                }).Start();
            };
            
            // Both password fields are validated live; the two checks also enable or disable the
            // submit button.
            newPasswordEditText.TextChanged += delegate(object sender, TextChangedEventArgs args)
            {
                VerifyPassword();
            };
            
            newPasswordConfirmEditText.TextChanged += delegate(object sender, TextChangedEventArgs args)
            {
                VerifyPasswordConfirm();
            };
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Home is the toolbar's up arrow, handled like the system back button.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed()
        {
            // While editing, back asks first. Confirming calls the base handler, which closes the
            // whole activity rather than returning to the details panel.
            if (isEditing)
            {
                new Android.Support.V7.App.AlertDialog.Builder(this).SetTitle(GetString(Resource.String.quit_editing_alert_title))
                    .SetMessage(GetString(Resource.String.quit_editing_active_editing_message)).SetIcon(Resource.Drawable.ic_warning_red).SetPositiveButton(GetString(Resource.String.quit_editing_quit), (senderAlert, args) => { base.OnBackPressed();})
                    .SetNegativeButton(GetString(Resource.String.quit_editing_stay), (senderAlert, args) => { })
                    .Create().Show();
            }
            else
            {
                base.OnBackPressed();
            }
        }

        // The first character is uppercased, the rest lowercased, and the result trimmed. For
        // example, "jEAN" becomes "Jean". Empty text is left alone because indexing the first
        // character would throw.
        private void FormatFirstName()
        {
            if (firstNameEditText.Text.Length == 0)
                return;
            firstNameEditText.Text = (firstNameEditText.Text[0].ToString().ToUpper() +
                            firstNameEditText.Text.Substring(1).ToLower()).Trim();
        }

        // The whole last name is uppercased, for example "dupont" becomes "DUPONT". Empty text is
        // skipped.
        private void FormatLastName()
        {
            if (lastNameEditText.Text.Length == 0)
                return;
            lastNameEditText.Text =
                lastNameEditText.Text.ToUpper();
        }

        // Only the year is compared with today's, so any date in the current year is refused.
        void OnDateSet(object sender, DatePickerDialog.DateSetEventArgs e)
        {
            if (e.Date.Year == DateTime.Now.Year)
            {
                new Android.Support.V7.App.AlertDialog.Builder(this).SetTitle(GetString(Resource.String.errorDateTitle))
                    .SetMessage(GetString(Resource.String.errorDateMessage) + " " + e.Date.Year)
                    .SetNeutralButton("OK", (senderAlert, args) =>
                    {
                        // After a refusal, the field is cleared and birthdate is reset, which
                        // makes the submit handler's required-field check fail until a valid date
                        // is picked.
                        birthdate = new DateTime();
                        birthdateEditText.Text = "";
                    })
                    .Create().Show();
            }
            else
            {
                // An accepted date updates both the value that will be sent and the displayed
                // short date.
                birthdate = e.Date;
                birthdateEditText.Text = e.Date.ToShortDateString();
            }
        }
        
                
       // A new password must contain at least one digit anywhere: "abc1" passes, "abcd" fails and
       // disables the submit button. Empty text is ignored, leaving the button as it was.
       private void VerifyPassword()
        {
            if (newPasswordEditText.Text.Length == 0)
                return;

            if (!Regex.IsMatch(newPasswordEditText.Text, "[0-9]"))
            {
                newPasswordLayout.Error = Resources.GetString(Resource.String.error_weak_password_no_number);
                FindViewById(Resource.Id.editPasswordModeAction).Enabled = false;
            }
            else
            {
                newPasswordLayout.ErrorEnabled = false;
                FindViewById(Resource.Id.editPasswordModeAction).Enabled = true;
                // When the digit rule passes, the confirmation is rechecked if it has text, so the
                // button is not re-enabled while the two fields still differ.
                if (newPasswordConfirmEditText.Text.Length > 0)
                {
                    VerifyPasswordConfirm();
                }
            }
        }

        // The confirmation must equal the new password exactly, with case included. Nothing is
        // checked while the new password is empty.
        private void VerifyPasswordConfirm()
        {
            if (newPasswordEditText.Text.Length == 0)
                return;

            if (newPasswordEditText.Text != newPasswordConfirmEditText.Text)
            {
                newPasswordConfirmLayout.Error = Resources.GetString(Resource.String.error_same_password);
                FindViewById(Resource.Id.editPasswordModeAction).Enabled = false;
            }
            else
            {
                FindViewById(Resource.Id.editPasswordModeAction).Enabled = true;
                newPasswordConfirmLayout.ErrorEnabled = false;
            }
        }
        
        // The text is hashed as ASCII bytes. Each of the 20 digest bytes becomes two lowercase hex
        // digits, for example 0x0A becomes "0a", giving a 40-character string. If any step throws,
        // null is returned.
        private string SHA1(string plaintext)
        {
            try
            {
                SHA1 sha = System.Security.Cryptography.SHA1.Create();
                byte[] data = Encoding.ASCII.GetBytes(plaintext);
                byte[] hash = sha.ComputeHash(data);
                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }

                return sb.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        // This is the callback for the delete dialog's positive button. A progress dialog stays up
        // while the server call runs on a worker thread with the saved password, and the call
        // reports success as a bool.
        private async void DeleteAccount(object senderAlert, DialogClickEventArgs args)
        {
            var progressDialog = new ProgressDialog(this);
            progressDialog.SetMessage(GetString(Resource.String.waitingText));
            progressDialog.Show();
            new Thread(async () =>
            {
                var deleted = await new LoginManager().DeleteAccount(user.IdUser, prefs.GetString("password", "null"));
                RunOnUiThread(() =>
                {
                    progressDialog.Hide();
                    // On success the login flag is cleared and the main activity restarted with
                    // the back stack cleared, as in log out. On failure the user stays on this
                    // page and sees a server error message.
                    if (deleted)
                    {
                        Android.Widget.Toast.MakeText(this, Resource.String.public_profile_report_ok, Android.Widget.ToastLength.Long).Show();
                        var editor = prefs.Edit();
                        editor.PutBoolean("isLogged", false);
                        editor.Commit();
                        Intent intent = new Intent(this, typeof(MainEvtActivity));
                        intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
                        StartActivity(intent);
                        Finish();
                    }
                    else
                    {
                        Snackbar.Make(FindViewById(Resource.Id.account_coordinator_layout),
                                Resource.String.error_server, Snackbar.LengthLong).Show();
                    }
                });
            }).Start();

        }
    }
}
