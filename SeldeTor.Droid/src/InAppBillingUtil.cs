/*
 * For users who are not premium, restores earlier in-app purchases through the billing plugin. It
 * connects, lists the purchases, and asks the login manager to register each one as a
 * subscription. Each confirmed purchase is consumed, and an unconfirmed one raises an exception.
 * Any exception is logged and makes the result false, and the billing connection is closed in
 * finally on every path. Premium users get false without any billing call.
 */
using Plugin.InAppBilling;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SeldeTor.Droid
{
    public static class InAppBillingUtil
    {
        /// <summary>
        /// Sent with each purchase to SubscriptionBought to name the store platform.
        /// </summary>
        public static string Platform = "android";

        public static async Task<bool> RestorePurchases(User user)
        {
            bool restored = false;
            if (!user.IsPremium())
            {
                try
                {
                    // A failed connection throws at once, so the catch returns false and finally
                    // still disconnects.
                    if (!await CrossInAppBilling.Current.ConnectAsync(Plugin.InAppBilling.Abstractions.ItemType.InAppPurchase))
                    {
                        throw new AppException("Couldn't connect to billing, could be offline ?");
                    }
                    
                    var result = await CrossInAppBilling.Current.GetPurchasesAsync(Plugin.InAppBilling.Abstractions.ItemType.InAppPurchase);
                    result.ToList().ForEach(p => Android.Util.Log.Debug("InAppBillingUtil#RestorePurchases", " Purchase : " + p.Id + ", productId:" + p.ProductId + ", date " + DateUtil.ConvertToDateInFrance(p.TransactionDateUtc) + ", payload: " + p.Payload + "\n"));
                    
                    foreach (var purchase in result)
                    {
                        Android.Util.Log.Debug("InAppBillingUtil#RestorePurchases", "Treating purchaseId:" + purchase.Id + ", productId:" + purchase.ProductId + ", payload:" + purchase.Payload + ", date:" + purchase.TransactionDateUtc);

                        // The purchase time is converted with DateUtil before it is sent, the same
                        // conversion used in the log lines above.
                        if (await DroidServiceProvider.Instance.LoginManager.SubscriptionBought(user, purchase.Id, purchase.PurchaseToken, purchase.ProductId, DateUtil.ConvertToDateInFrance(purchase.TransactionDateUtc), InAppBillingUtil.Platform))
                        {
                            Android.Util.Log.Debug("InAppBillingUtil#RestorePurchases", "Consuming purchase " + purchase.ProductId);
                            await CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);
                            Android.Util.Log.Debug("InAppBillingUtil#RestorePurchases", "Subscription " + purchase.ProductId + " activated ! ");
                        }
                        else
                        {
                            // Throwing ends the loop. Purchases already consumed stay consumed,
                            // but the method returns false.
                            throw new AppException("Cannot validate purchase !");
                        }
                        // Set once per successfully handled purchase, so with zero purchases the
                        // result stays false.
                        restored = true;
                    }
                }
                catch (Exception ex)
                {
                    Android.Util.Log.Error("InAppBillingUtil#RestorePurchases", "Error when consuming subscription: ", ex);
                    restored = false;
                }
                finally
                {
                    // Runs on success, on exception and after a failed connect alike.
                    await CrossInAppBilling.Current.DisconnectAsync();
                }
            }

            return restored;
        }
    }
}
