/*
 * Covers buying premium and the home editor it unlocks. LoggedIn registers an account, starts once
 * to remember the live event, and saves a login so that later starts sign in directly. Bought adds
 * a paid purchase to the billing plugin's store, and Owned checks whether it is still there after
 * the app has handled it. Row and Tiles parse the text dump from Device.Screen, whose lines are
 * indented and whose list rows are marked "[n]".
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Host;
using Android.Widget;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using SeldeTor.Droid;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // The premium subscription and the home editor it opens, through the app's own screens on the Android stand-in,
    // against the web services' stand-in. Only a test's own call to the billing stand-in sets a purchase.
    [Collection("Server")]
    public class PremiumTests : AppTest
    {
        public PremiumTests(ServerFixture fixture) : base(fixture)
        {
        }

        // A new account, logged in on a phone that remembers the live event: the next start logs it in again.
        async Task<string> LoggedIn()
        {
            // The first start, with no login, remembers the chosen event; the app is stopped
            // before the login is saved so the next start reads it.
            string mail = await Registered("Secret-1");
            app.Start();
            Device.Item("rvEvts", 0);
            Device.Stop();
            SaveLogin(mail, "Secret-1");
            return mail;
        }

        static InAppBillingPurchase Bought(string productId)
        {
            // Id and token are new GUID hex strings on each call, so purchases never share a
            // token; the state is Purchased.
            InAppBillingPurchase purchase = new InAppBillingPurchase
            {
                Id = "GPA." + Guid.NewGuid().ToString("N"), ProductId = productId, PurchaseToken = Guid.NewGuid().ToString("N"),
                TransactionDateUtc = DateTime.UtcNow, State = PurchaseState.Purchased
            };
            InAppBillingImplementation.AddPurchase(purchase);
            return purchase;
        }

        static async Task<bool> Owned(InAppBillingPurchase purchase)
        {
            // True while the store still lists this purchase among in-app purchases, that is,
            // while it has not been consumed.
            return (await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase)).Contains(purchase);
        }

        static string Row(string list, int position, string id)
        {
            // Skips to the list's line, then to its "[position]" marker, and returns the first
            // later line that starts with the view id, trimmed; for example, an unchecked radio
            // gives "premium_radio_button_id RadioButton [ ]".
            return Device.Screen().Split('\n').SkipWhile(l => !l.TrimStart().StartsWith(list + " "))
                         .SkipWhile(l => l.Trim() != "[" + position + "]").Skip(1).First(l => l.TrimStart().StartsWith(id + " ")).Trim();
        }

        [Fact]
        public async Task TheEventsProductsAreListedOneSelectedAndBuyingFailsUnpaid()
        {
            // The store knows this product's name and price; the second row is a product with no
            // store details, so only its id is shown.
            InAppBillingImplementation.AddProduct(new InAppBillingProduct { ProductId = "premium_year", Name = "One year (LiveInfo by SeldeTor)", LocalizedPrice = "19,99 €", CurrencyCode = "EUR" });
            string mail = await LoggedIn();
            app.Start();
            Device.Tap("account_iv");

            Device.Tap("subcribeToPremiumButton");

            Assert.IsType<PremiumSubscriptionActivity>(Device.Current);
            // The name is shown cut before its parenthesised part, keeping the trailing space; the
            // first row starts selected.
            Assert.Equal(("premium_product_name TextView \"One year \"", "premium_product_price TextView \"19,99 €\"", "premium_radio_button_id RadioButton [x]"),
                         (Row("recyclerview_products", 0, "premium_product_name"), Row("recyclerview_products", 0, "premium_product_price"), Row("recyclerview_products", 0, "premium_radio_button_id")));
            Assert.Equal(("premium_product_name TextView \"premium_alpitrail\"", "premium_radio_button_id RadioButton [ ]"),
                         (Row("recyclerview_products", 1, "premium_product_name"), Row("recyclerview_products", 1, "premium_radio_button_id")));

            // Selection is single: checking row 1 unchecks row 0.
            Device.Item("recyclerview_products", 1, "premium_radio_button_id");
            Assert.Equal(("premium_radio_button_id RadioButton [ ]", "premium_radio_button_id RadioButton [x]"),
                         (Row("recyclerview_products", 0, "premium_radio_button_id"), Row("recyclerview_products", 1, "premium_radio_button_id")));
            Device.Tap("buttonPurchase");

            // No payment is made, so buying ends in the billing error dialog.
            Assert.Contains("dialog AlertDialog \"" + Device.Current.GetString(Resource.String.InAppBillingTitle) + "\"\n  message \""
                            + Device.Current.GetString(Resource.String.InAppBillingMessage) + "\"", Device.Screen());
            Device.Dialog("neutral");
            Assert.False(TestStore.Database.GetUser().IsPremium());
            Assert.Null(Account(mail).Premium);
            // Nothing changes locally, on the server or in the store.
            Assert.Empty(await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase));
        }

        // A purchase the store owns is sent to the server, which gives its days of premium, then consumed: at login
        // and when the app starts with a saved login.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task AnOwnedPurchaseIsSentConsumedAndMakesTheUserPremium(bool atStart)
        {
            string mail = await LoggedIn();
            InAppBillingPurchase purchase = Bought("premium_year");
            if (atStart)
                app.Start();
            else
            {
                // With the flag cleared, the start does not sign in, so the login goes through the
                // sign-in form.
                app.Prefs.Edit().PutBoolean("isLogged", false).Commit();
                app.Start();
                Device.Tap("signin_iv");
                Device.Type("emailEditText", mail);
                Device.Type("passwordEditText", "Secret-1");
                Device.Tap("signInButton");
            }

            DateTime bought = DateUtil.ConvertToDateInFrance(purchase.TransactionDateUtc);
            // The end date is the purchase time in French time with the fraction of a second
            // dropped, plus 365 days; bought at 10:00:05.7 on day D, premium ends at 10:00:05 on
            // day D+365.
            DateTime end = bought.AddTicks(-(bought.Ticks % TimeSpan.TicksPerSecond)).AddDays(365);
            Assert.Equal(end, TestStore.Database.GetUser().Premium);
            Assert.Equal(end, Account(mail).Premium);
            // The server records the purchase token once.
            Assert.Equal(purchase.PurchaseToken, Account(mail).Purchases.Single()["purchaseToken"]);
            // Once accepted, the purchase has been consumed, so the store no longer lists it.
            Assert.False(await Owned(purchase));
        }

        // A purchase the server does not accept is kept in the store unconsumed and gives no premium.
        [Fact]
        public async Task APurchaseTheServerRefusesStaysOwnedAndGivesNoPremium()
        {
            string mail = await LoggedIn();
            // A product id the server does not accept.
            InAppBillingPurchase purchase = Bought("unknown_product");
            try
            {
                app.Start();

                Assert.IsType<MainEvtActivity>(Device.Current);
                Assert.False(TestStore.Database.GetUser().IsPremium());
                Assert.Null(Account(mail).Premium);
                Assert.True(await Owned(purchase));
            }
            finally
            {
                // Consumed here so the purchase does not stay in the store for later tests.
                await CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);
            }
        }

        static string[] Tiles(string list)
        {
            // Takes the lines after the list's line up to the disabled list or the menu, keeps the
            // textDescription lines and strips their prefix and quotes: `textDescription TextView
            // "Trail 42 km race tile"` becomes Trail 42 km race tile.
            return Device.Screen().Split('\n').SkipWhile(l => !l.TrimStart().StartsWith(list + " ")).Skip(1)
                         .TakeWhile(l => !l.TrimStart().StartsWith("disabledTilesRecyclerView ") && !l.StartsWith("menu "))
                         .Where(l => l.TrimStart().StartsWith("textDescription ")).Select(l => l.Trim().Substring("textDescription TextView ".Length).Trim('"')).ToArray();
        }

        [Fact]
        public async Task ANowPremiumUserReordersAddsAndRemovesHomeTilesSavedAndShownOnTheHome()
        {
            string mail = await LoggedIn();
            app.Start();
            // A user who is not premium has no edit button.
            Assert.Null(Device.Find("edit_iv"));
            Device.Stop();
            // Bought while the app is stopped, so the next start restores it and shows the button.
            Bought("premium_year");
            app.Start();

            Device.Tap("edit_iv");

            Assert.IsType<EditHomeActivity>(Device.Current);
            Assert.Equal(new[] { "All my favourites", "Ultra 110 km race tile", "Trail 42 km race tile" }, Tiles("enabledTilesRecyclerView"));
            // Dragging row 2 to row 0 gives [Trail, All my favourites, Ultra].
            Device.Drag("enabledTilesRecyclerView", 2, 0);
            // Removing row 1 drops "All my favourites", leaving [Trail, Ultra].
            Device.Item("enabledTilesRecyclerView", 1, "action_button");
            // Adding the first disabled tile appends it: [Trail, Ultra, Ultra ranking].
            Device.Item("disabledTilesRecyclerView", 0, "action_button");
            Assert.Equal(new[] { "Trail 42 km race tile", "Ultra 110 km race tile", "Ultra 110 km ranking - Scratch" }, Tiles("enabledTilesRecyclerView"));
            Device.Menu("action_save");
            Assert.Contains("snackbar \"" + Device.Current.GetString(Resource.String.edit_home_snackbar_success) + "\"", Device.Screen());
            Device.Back();

            Assert.IsType<MainEvtActivity>(Device.Current);
            string home = Device.Screen();
            // The saved order shows on the home, and the favourites tile removed above is gone.
            Assert.True(home.IndexOf("\"Trail 42 km\"") < home.IndexOf("\"Ultra 110 km\""));
            Assert.DoesNotContain("favsOverviewInfos_TextView", home);
        }

        // Leaving with unsaved changes asks first; an empty home is refused and nothing is saved.
        [Fact]
        public async Task UnsavedChangesAskBeforeLeavingAndAnEmptyHomeIsNotSaved()
        {
            string mail = await LoggedIn();
            Bought("premium_year");
            app.Start();
            Device.Tap("edit_iv");
            // Three removals empty the home's three tiles.
            for (int i = 0; i < 3; i++)
                Device.Item("enabledTilesRecyclerView", 0, "action_button");

            Device.Back();
            Assert.Contains("dialog AlertDialog \"" + Device.Current.GetString(Resource.String.edit_home_quit_popup_title) + "\"", Device.Screen());
            // The negative answer stays in the editor, so saving can be tried next.
            Device.Dialog("negative");
            Device.Menu("action_save");

            Assert.IsType<EditHomeActivity>(Device.Current);
            Assert.Empty(Tiles("enabledTilesRecyclerView"));
            Assert.Contains("snackbar \"" + Device.Current.GetString(Resource.String.edit_home_snackbar_error) + "\"", Device.Screen());
            Event live = app.Server.Data.Events.Single(e => e.Id == "alpitrail" && !e.Histo);
            // The layout is stored under a key built from the account id, the event id and its
            // live year; empty means nothing was saved.
            Assert.Equal("", app.Prefs.GetString(Account(mail).Id + "_alpitrail_" + live.Year + "_homeScreenLayout", ""));
        }
    }
}
