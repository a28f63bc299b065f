/*
 * Shows the in-app products for the current event, lets the user pick one with radio buttons and
 * buys it through the billing plugin. OnCreate loads the user and the event, wires the purchase
 * button and starts GetProducts. GetProducts fetches product ids from the server, asks the store
 * for their details and fills the list. Purchase connects, buys, then has the server validate the
 * purchase through the login manager, trying validation twice. Success consumes the purchase and
 * shows the end date, while a second failure saves the purchase token in shared preferences. Each
 * billing call here is bracketed by a connect and a disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;

namespace SeldeTor.Droid
{
    [Activity(Label = "PremiumSubscriptionActivity", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class PremiumSubscriptionActivity : AppCompatActivity
    {
        private string libraryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        private Evt evt;
        private User user;
        /// <summary>
        /// True when opened from account creation; leaving the screen then starts MainEvtActivity
        /// before finishing.
        /// </summary>
        private bool fromAccountCreation;

        private RecyclerView productsRecyclerView;
        private ProgressBar productsProgressBar;
        private LinearLayout noProductsLinearLayout;
        private Button purchaseButton;

        /// <summary>
        /// Index into products of the chosen item; it starts at 0, so the first listed product is
        /// bought if the user never taps a radio button.
        /// </summary>
        private int selectedProductPosition;
        /// <summary>
        /// Null until the store returns details; its order is the one handed to the adapter, so a
        /// row position indexes both.
        /// </summary>
        private IEnumerable<InAppBillingProduct> products;


        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.layout_premium_subscription);
            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            FindViewById<CollapsingToolbarLayout>(Resource.Id.collapsingToolbar).Title = GetString(Resource.String.PremiumSubscription_Title);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);


            // A missing extra reads as false.
            fromAccountCreation = Intent.GetBooleanExtra("FROM_ACCOUNT_CREATION", false);
            var sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(this);
            user = DroidServiceProvider.Instance.Database.GetUser();
            // The event is looked up from the values saved under the evt and evtDate preferences;
            // its EvtId decides which products GetProducts requests.
            evt = DroidServiceProvider.Instance.Database.GetEvt(sharedPreferences.GetString("evt", ""), sharedPreferences.GetString("evtDate", ""));

            this.productsRecyclerView = FindViewById<RecyclerView>(Resource.Id.recyclerview_products);
            this.productsProgressBar = FindViewById<ProgressBar>(Resource.Id.progressbar_products);
            this.noProductsLinearLayout = FindViewById<LinearLayout>(Resource.Id.nodata);
            this.purchaseButton = FindViewById<Button>(Resource.Id.buttonPurchase);

            purchaseButton.Click += delegate
            {
                // Buys the product at the selected position, counted in the order built in
                // GetProducts.
                Purchase(products.ElementAt(selectedProductPosition).ProductId);
            };
            // Stays disabled until GetProducts has at least one product, so a click cannot run
            // while products is still null.
            purchaseButton.Enabled = false;

            GetProducts();
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        /// <summary>
        /// Shows the spinner while loading, then in finally chooses the list or the empty view from
        /// products alone, so a failure at any step ends on the empty view.
        /// </summary>
        public async void GetProducts()
        {
            productsProgressBar.Visibility = ViewStates.Visible;
            productsRecyclerView.Visibility = ViewStates.Gone;
            noProductsLinearLayout.Visibility = ViewStates.Gone;

            try
            {
                // Product ids come from the server for this event before the store is contacted.
                var productsId = await Rest.GetProductsId(this.evt.EvtId);

                var connected = await CrossInAppBilling.Current.ConnectAsync(ItemType.InAppPurchase);
                if (connected)
                {
                    products = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.InAppPurchase, productsId.ToArray());
                    // Sorted with the highest LocalizedPrice first and turned into a list, so
                    // ElementAt and the adapter see one fixed order.
                    products = products.OrderByDescending(p => p.LocalizedPrice).ToList();
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
            }
            finally
            {
                // Runs even when the Rest call threw before ConnectAsync was reached.
                await CrossInAppBilling.Current.DisconnectAsync();

                productsProgressBar.Visibility = ViewStates.Gone;
                if (products != null && products.Any())
                {
                    purchaseButton.Enabled = true;
                    productsRecyclerView.HasFixedSize = true;
                    productsRecyclerView.SetLayoutManager(new LinearLayoutManager(this));
                    var productsAdapter = new PremiumProductsAdapter(products.ToList(), this);
                    // The adapter reports taps as row positions to SelectProduct.
                    productsAdapter.RadioClick += SelectProduct;
                    productsRecyclerView.SetAdapter(productsAdapter);
                    productsRecyclerView.Visibility = ViewStates.Visible;
                    noProductsLinearLayout.Visibility = ViewStates.Gone;
                }
                else
                {
                    noProductsLinearLayout.Visibility = ViewStates.Visible;
                    productsRecyclerView.Visibility = ViewStates.Gone;
                }
            }
        }

        /// <summary>
        /// Unchecks the radio button of the previously chosen row and records the new position;
        /// tapping the chosen row again changes nothing. Example: with row 0 chosen, a tap on row 2
        /// unchecks row 0 and stores 2.
        /// </summary>
        private void SelectProduct(object sender, int productPosition)
        {
            if (this.selectedProductPosition == productPosition)
                return;

            RadioButton button = productsRecyclerView.GetChildAt(selectedProductPosition).FindViewById<RadioButton>(Resource.Id.premium_radio_button_id);
            button.Checked = false;
            this.selectedProductPosition = productPosition;
        }

        public async void Purchase(string productId)
        {
            try
            {
                var connected = await CrossInAppBilling.Current.ConnectAsync(ItemType.InAppPurchase);
                if (!connected)
                {
                    throw new AppException(this.GetString(Resource.String.InAppBillingError));
                }

                // The payload sent with the purchase carries the user's id and email.
                var purchase = await CrossInAppBilling.Current.PurchaseAsync(productId, ItemType.InAppPurchase, "user id " + (user.IdUser) + " / " + user.Email);
                if (purchase == null)
                {
                    throw new AppException(this.GetString(Resource.String.InAppBillingPurchaseValidError));
                }

                // Pending and in-progress states are sent for validation as well as completed
                // ones; any other state goes to the error dialog.
                if (purchase.State == PurchaseState.Purchased || purchase.State == PurchaseState.PaymentPending || purchase.State == PurchaseState.Purchasing)
                {
                    bool result = await ValidatePurchase(user, purchase);
                    if (result)
                    {
                        // The purchase is consumed only after the server accepts it, so a rejected
                        // purchase stays unconsumed.
                        await CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);
                        SubscriptionSuccessful();
                    }
                    else
                    {
                        // Validation is tried a second time before the purchase is treated as
                        // still in process.
                        result = await ValidatePurchase(user, purchase);
                        if (result)
                        {
                            await CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);
                            SubscriptionSuccessful();
                        }
                        else
                        {
                            SubscriptionInProcess(purchase);
                        }
                    }
                }
                else
                {
                    throw new AppException(this.GetString(Resource.String.InAppBillingPurchaseValidError));
                }
            }
            catch (Exception e)
            {
                // Each failure, including the AppException messages above, ends in the same
                // generic dialog; the exception itself is only written to the console.
                new Android.Support.V7.App.AlertDialog.Builder(this).SetTitle(Resource.String.InAppBillingTitle).SetMessage(this.GetString(Resource.String.InAppBillingMessage))
                   .SetIcon(Resource.Mipmap.icon).SetNeutralButton(Resource.String.end, delegate { }).Create().Show();
                System.Console.WriteLine(e);
            }
            finally
            {
                // Disconnects whether the purchase succeeded, failed or never connected.
                await CrossInAppBilling.Current.DisconnectAsync();
            }
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            System.Console.WriteLine(requestCode);
            System.Console.WriteLine(resultCode);
            System.Console.WriteLine(data);
            // Passes the result to the billing plugin so it can finish the purchase that
            // PurchaseAsync started.
            InAppBillingImplementation.HandleActivityResult(requestCode, resultCode, data);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The up arrow closes this screen; when it was opened from account creation,
                // MainEvtActivity is started first.
                case Android.Resource.Id.Home:
                    if (fromAccountCreation)
                    {
                        StartActivity(typeof(MainEvtActivity));
                    }
                    Finish();
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        #region Private

        private static async System.Threading.Tasks.Task<bool> ValidatePurchase(User user, InAppBillingPurchase purchase)
        {
            // Sends the purchase id, token, product id, the transaction date run through
            // DateUtil.ConvertToDateInFrance, and the platform to SubscriptionBought. The bool it
            // returns decides whether Purchase consumes the purchase.
            return await DroidServiceProvider.Instance.LoginManager.SubscriptionBought(user, purchase.Id, purchase.PurchaseToken, purchase.ProductId, DateUtil.ConvertToDateInFrance(purchase.TransactionDateUtc), InAppBillingUtil.Platform);
        }

        private void SubscriptionSuccessful()
        {
            // Reloads the user from the database instead of reusing the field; its Premium date is
            // shown as the subscription end date.
            user = DroidServiceProvider.Instance.Database.GetUser();
            Android.Util.Log.Debug("PremiumSubscriptionActivity#Purchase", "User Subscription end date : " + user.Premium.ToShortDateString());
            new Android.Support.V7.App.AlertDialog.Builder(this).SetTitle(GetString(Resource.String.InAppBillingSuccessful)).SetMessage(GetString(Resource.String.InAppBillingSuccessfulDate) + " " + user.Premium.ToShortDateString())
                .SetIcon(Resource.Drawable.success)
                .SetPositiveButton(GetString(Resource.String.end), delegate {  if (fromAccountCreation)
                    {
                        StartActivity(typeof(MainEvtActivity));
                    }
                    Finish(); })
                .Create().Show();
        }

        private void SubscriptionInProcess(InAppBillingPurchase purchase)
        {
            var editor = PreferenceManager.GetDefaultSharedPreferences(this).Edit();
            // Keeps, under the purchase key, the token of a purchase the server rejected twice.
            editor.PutString("purchase", purchase.PurchaseToken);
            // Commit writes the preference synchronously, before the dialog appears.
            editor.Commit();

            new Android.Support.V7.App.AlertDialog.Builder(this).SetTitle(GetString(Resource.String.InAppBillingSubscriptionInProccess)).SetMessage(GetString(Resource.String.InAppBillingSubscriptionInProccessInfo))
                .SetIcon(Resource.Drawable.success)
                .SetPositiveButton(GetString(Resource.String.end), delegate { if (fromAccountCreation)
                    {
                        StartActivity(typeof(MainEvtActivity));
                    }
                    Finish(); })
                .Create().Show();
        }

        #endregion
    }
}
