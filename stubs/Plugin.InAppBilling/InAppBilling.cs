// Stand-in for the Plugin.InAppBilling package: there is no store on this host, so the default
// billing connects and never reports a purchase; the app's premium check stays in force.
using System;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public static class CrossInAppBilling
    {
        /// <summary>The billing in use; a test may put its own implementation here.</summary>
        public static IInAppBilling Current { get; set; } = new NoStoreBilling();
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync();

        /// <summary>Buys (or re-checks) the product; null means it was not purchased.</summary>
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload);

        Task DisconnectAsync();
    }

    /// <summary>The default billing: it connects, and every purchase comes back null (not purchased).</summary>
    internal sealed class NoStoreBilling : IInAppBilling
    {
        public Task<bool> ConnectAsync()
        {
            return Task.FromResult(true);
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload)
        {
            return Task.FromResult<InAppBillingPurchase>(null);
        }

        public Task DisconnectAsync()
        {
            return Task.CompletedTask;
        }
    }

    public class InAppBillingPurchase
    {
        public PurchaseState State { get; set; }

        public string ProductId { get; set; }

        public string PurchaseToken { get; set; }
    }

    /// <summary>The app stores these by name (Preferences "PremiumState"), so the names matter.</summary>
    public enum PurchaseState
    {
        Purchased,
        Canceled,
        Purchasing,
        Failed,
        Deferred,
        FreeTrial,
        PaymentPending,
        Pending,
        PendingPurchase,
        Unknown
    }

    public enum ItemType
    {
        InAppPurchase
    }

    public enum PurchaseError
    {
        UserCancelled,
        GeneralError
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error, string message) : base(message)
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }
}
