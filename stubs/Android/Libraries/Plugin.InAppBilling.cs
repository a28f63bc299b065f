// Stand-in for Plugin.InAppBilling (the in-app billing plugin): a store that owns no purchase and lets none go through.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling.Abstractions
{
    public enum ItemType
    {
        InAppPurchase
    }

    public enum PurchaseState
    {
        Purchased,
        Purchasing,
        PaymentPending
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }

        public string Name { get; set; }

        public string LocalizedPrice { get; set; }

        public string CurrencyCode { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }

        public string ProductId { get; set; }

        public string PurchaseToken { get; set; }

        public string Payload { get; set; }

        public DateTime TransactionDateUtc { get; set; }

        public PurchaseState State { get; set; }
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync(ItemType itemType = ItemType.InAppPurchase);

        Task DisconnectAsync();

        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);

        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);

        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload);

        Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken);
    }
}

namespace Plugin.InAppBilling
{
    using Plugin.InAppBilling.Abstractions;

    public static class CrossInAppBilling
    {
        static readonly IInAppBilling current = new InAppBillingImplementation();

        public static IInAppBilling Current { get { return current; } }
    }

    // The store knows each product asked for by its id alone and owns no purchase: a purchase never goes through.
    // Only a test may give a product its name and price or put a purchase among the owned ones, through AddProduct
    // and AddPurchase.
    public class InAppBillingImplementation : IInAppBilling
    {
        static readonly List<InAppBillingProduct> products = new List<InAppBillingProduct>();
        static readonly List<InAppBillingPurchase> owned = new List<InAppBillingPurchase>();

        public static void AddProduct(InAppBillingProduct product)
        {
            lock (products)
                products.Add(product);
        }

        public static void AddPurchase(InAppBillingPurchase purchase)
        {
            lock (owned)
                owned.Add(purchase);
        }

        /// <summary>
        /// Does nothing in this stub, while the plugin hands the purchase flow's activity result
        /// back to its billing service here.
        /// </summary>
        public static void HandleActivityResult(int requestCode, Android.App.Result resultCode, Android.Content.Intent data)
        {
        }

        /// <summary>
        /// Reports a connection at once without reaching any billing service, whereas the plugin's
        /// connection to the store can fail and give false.
        /// </summary>
        public Task<bool> ConnectAsync(ItemType itemType = ItemType.InAppPurchase)
        {
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// An id that no added product matches still gets a product named by that id with an empty
        /// price, whereas the plugin returns only the products the store knows.
        /// </summary>
        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
        {
            lock (products)
                return Task.FromResult<IEnumerable<InAppBillingProduct>>(productIds.Select(id => products.FirstOrDefault(p => p.ProductId == id)
                    ?? new InAppBillingProduct { ProductId = id, Name = id, LocalizedPrice = "" }).ToList());
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            lock (owned)
                return Task.FromResult<IEnumerable<InAppBillingPurchase>>(owned.ToList());
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload)
        {
            return Task.FromResult<InAppBillingPurchase>(null);
        }

        public Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken)
        {
            lock (owned)
            {
                InAppBillingPurchase purchase = owned.FirstOrDefault(p => p.ProductId == productId && p.PurchaseToken == purchaseToken);
                owned.Remove(purchase);
                return Task.FromResult(purchase);
            }
        }
    }
}
