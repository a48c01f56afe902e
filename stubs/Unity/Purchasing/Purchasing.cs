// Stand-in for UnityEngine.Purchasing (Unity IAP v5: UnityIAPServices, StoreController, orders, products).
// A platform store that takes no payment: it connects, fetches every product asked for, answers every
// purchase as cancelled by the user and every restore with nothing. A product has no price unless a test's
// call to StoreStandIn.SetPrice(productId, price) gives it one. Only a test's call to
// StoreStandIn.SucceedNextPurchase(productId) lets the next purchase of that product go through, with a
// fresh receipt; such an order stays with the store until confirmed and is re-delivered by FetchPurchases.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Purchasing
{
    public enum ConnectionState { Disconnected, Connecting, Connected }
    /// <summary>
    /// Only Consumable exists in this stub, while Unity IAP also defines NonConsumable and
    /// Subscription.
    /// </summary>
    public enum ProductType { Consumable }
    public enum PurchaseFailureReason
    {
        /// <summary>
        /// Unity IAP also has SignatureInvalid and DuplicateTransaction, which this stub neither
        /// defines nor reports.
        /// </summary>
        PurchasingUnavailable, ExistingPurchasePending, ProductUnavailable,
        UserCancelled, PaymentDeclined, Unknown
    }

    public partial class ProductDefinition
    {
        public ProductDefinition(string id, ProductType type) { this.id = id; this.type = type; }
        public string id { get; }
        public ProductType type { get; }
    }

    // The price the store asks now: what a test set for the product, else none.
    public partial class ProductMetadata
    {
        internal string productId;
        public string localizedPriceString => StoreStandIn.PriceOf(productId);
    }

    public partial class Product
    {
        public ProductDefinition definition { get; internal set; }
        public ProductMetadata metadata { get; internal set; }
    }

    public partial class CartItem
    {
        public CartItem(Product product) { Product = product; }
        public Product Product { get; }
    }

    public partial interface ICart { IReadOnlyList<CartItem> Items(); }
    public partial class Cart : ICart
    {
        readonly List<CartItem> _items;
        public Cart(params CartItem[] items) { _items = new List<CartItem>(items); }
        public IReadOnlyList<CartItem> Items() => _items;
    }

    public partial interface IOrderInfo
    {
        string Receipt { get; }
        string TransactionID { get; }
    }
    public partial class OrderInfo : IOrderInfo
    {
        public OrderInfo(string receipt, string transactionId) { Receipt = receipt; TransactionID = transactionId; }
        public string Receipt { get; }
        public string TransactionID { get; }
    }

    public abstract partial class Order
    {
        protected Order(ICart cart, IOrderInfo info) { CartOrdered = cart; Info = info; }
        public ICart CartOrdered { get; }
        public IOrderInfo Info { get; }
    }
    public partial class PendingOrder : Order { public PendingOrder(ICart cart, IOrderInfo info) : base(cart, info) { } }
    public partial class ConfirmedOrder : Order { public ConfirmedOrder(ICart cart, IOrderInfo info) : base(cart, info) { } }
    public partial class DeferredOrder { }
    public partial class FailedOrder : Order
    {
        public FailedOrder(ICart cart, PurchaseFailureReason reason, string details) : base(cart, new OrderInfo(null, null))
        {
            FailureReason = reason; Details = details;
        }
        public PurchaseFailureReason FailureReason { get; }
        public string Details { get; }
    }

    public partial class Orders { }

    public partial class StoreConnectionFailureDescription
    {
        /// <summary>
        /// Message is never set in this stub, so it is always null, while Unity IAP fills it with a
        /// description of the disconnection.
        /// </summary>
        public string Message { get; }
    }
    public partial class ProductFetchFailed
    {
        public ProductFetchFailed(string reason) { FailureReason = reason; }
        public string FailureReason { get; }
    }
    public partial class PurchasesFetchFailureDescription
    {
        public PurchasesFetchFailureDescription(string message) { Message = message; }
        public string Message { get; }
    }

    public partial interface IStoreService
    {
        ConnectionState GetConnectionState();
        Task Connect();
    }

    public partial interface IPurchaseService
    {
        void RestoreTransactions(Action<bool, string> callback);
    }

    /// <summary>Test hooks of the store stand-in. No purchase succeeds unless a test arms one here.</summary>
    public static partial class StoreStandIn
    {
        static readonly Dictionary<string, int> s_armed = new Dictionary<string, int>();
        static readonly Dictionary<string, string> s_prices = new Dictionary<string, string>();
        internal static readonly List<PendingOrder> Unconfirmed = new List<PendingOrder>();
        internal static ConnectionState State = ConnectionState.Disconnected;
        static int s_serial;

        static StoreStandIn() { EngineLoop.ResetHooks += Reset; }

        /// <summary>The next purchase of <paramref name="productId"/> is paid, once.</summary>
        public static void SucceedNextPurchase(string productId)
        {
            if (string.IsNullOrEmpty(productId)) throw new ArgumentException("A product id is required.", nameof(productId));
            s_armed[productId] = s_armed.TryGetValue(productId, out int n) ? n + 1 : 1;
        }

        /// <summary>The store asks <paramref name="localizedPriceString"/> (e.g. "$4.99") for <paramref name="productId"/>.</summary>
        public static void SetPrice(string productId, string localizedPriceString)
        {
            s_prices[productId] = localizedPriceString;
        }

        internal static string PriceOf(string productId) => productId != null && s_prices.TryGetValue(productId, out string p) ? p : null;

        /// <summary>Forgets prices, armed purchases and the store's unconfirmed orders. The connection stays, as the game's
        /// static store client (connected once per process) expects.</summary>
        public static void Reset()
        {
            s_armed.Clear();
            s_prices.Clear();
            Unconfirmed.Clear();
        }

        internal static bool TakeArmed(string productId)
        {
            if (productId == null || !s_armed.TryGetValue(productId, out int n)) return false;
            if (n <= 1) s_armed.Remove(productId); else s_armed[productId] = n - 1;
            return true;
        }

        internal static Product Fetch(ProductDefinition def) =>
            new Product { definition = def, metadata = new ProductMetadata { productId = def.id } };

        // A receipt in Unity IAP's unified form: {"Store", "TransactionID", "Payload"}.
        internal static OrderInfo NewReceipt(string productId)
        {
            string tx = "standin-" + Guid.NewGuid().ToString("N") + "-" + (++s_serial);
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                "{\"productId\":\"" + productId + "\",\"orderId\":\"" + tx + "\",\"purchaseTime\":" +
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "}"));
            string receipt = "{\"Store\":\"StandInStore\",\"TransactionID\":\"" + tx + "\",\"Payload\":\"" + payload + "\"}";
            return new OrderInfo(receipt, tx);
        }

        internal static Task ConnectAsync()
        {
            if (State == ConnectionState.Connected) return Task.CompletedTask;
            State = ConnectionState.Connecting;
            var tcs = new TaskCompletionSource<bool>();
            EngineLoop.Post(() => { State = ConnectionState.Connected; tcs.TrySetResult(true); });
            return tcs.Task;
        }
    }

    sealed partial class StandInStoreService : IStoreService, IPurchaseService
    {
        public ConnectionState GetConnectionState() => StoreStandIn.State;
        public Task Connect() => StoreStandIn.ConnectAsync();

        // Consumables are never restored and nothing else was ever paid for: the restore finishes with nothing.
        public void RestoreTransactions(Action<bool, string> callback)
        {
            if (StoreStandIn.State != ConnectionState.Connected)
            {
                EngineLoop.Post(() => callback?.Invoke(false, "Store not connected"));
                return;
            }
            EngineLoop.Post(() => callback?.Invoke(true, null));
        }
    }

    public partial class StoreController
    {
        readonly Dictionary<string, Product> _products = new Dictionary<string, Product>();

        public event Action<PendingOrder> OnPurchasePending;
        public event Action<Order> OnPurchaseConfirmed;
        public event Action<FailedOrder> OnPurchaseFailed;
        public event Action<DeferredOrder> OnPurchaseDeferred;
        public event Action<StoreConnectionFailureDescription> OnStoreDisconnected;
        public event Action<List<Product>> OnProductsFetched;
        public event Action<ProductFetchFailed> OnProductsFetchFailed;
        public event Action<Orders> OnPurchasesFetched;
        public event Action<PurchasesFetchFailureDescription> OnPurchasesFetchFailed;

        internal StoreController() { }

        public ConnectionState GetConnectionState() => StoreStandIn.State;
        public Task Connect() => StoreStandIn.ConnectAsync();

        public Product GetProductById(string id) => id != null && _products.TryGetValue(id, out var p) ? p : null;

        // The store knows its catalogue: products are fetched at once once connected.
        public void FetchProducts(List<ProductDefinition> products)
        {
            var defs = products?.ToList() ?? new List<ProductDefinition>();
            if (StoreStandIn.State != ConnectionState.Connected)
            {
                EngineLoop.Post(() => OnProductsFetchFailed?.Invoke(new ProductFetchFailed("PurchasingUnavailable")));
                return;
            }
            var fetched = new List<Product>();
            foreach (var def in defs.Where(d => d != null && !string.IsNullOrEmpty(d.id)))
            {
                var p = StoreStandIn.Fetch(def);
                _products[def.id] = p;
                fetched.Add(p);
            }
            OnProductsFetched?.Invoke(fetched);
        }

        // Reports what the store holds: paid orders not yet confirmed come back as pending.
        public void FetchPurchases()
        {
            EngineLoop.Post(() =>
            {
                if (StoreStandIn.State != ConnectionState.Connected)
                {
                    OnPurchasesFetchFailed?.Invoke(new PurchasesFetchFailureDescription("Store not connected"));
                    return;
                }
                var pending = StoreStandIn.Unconfirmed.ToList();
                // The Orders passed here carry nothing, while Unity IAP's Orders lists the
                // pending, confirmed and deferred orders. Unconfirmed orders reach the game only
                // through the OnPurchasePending calls that follow.
                OnPurchasesFetched?.Invoke(new Orders());
                foreach (var order in pending) OnPurchasePending?.Invoke(order);
            });
        }

        public void PurchaseProduct(Product product)
        {
            EngineLoop.Post(() =>
            {
                var cart = new Cart(new CartItem(product));
                if (StoreStandIn.State != ConnectionState.Connected)
                {
                    OnPurchaseFailed?.Invoke(new FailedOrder(cart, PurchaseFailureReason.PurchasingUnavailable, "The store is not connected."));
                    return;
                }
                string id = product?.definition?.id;
                if (id == null || !_products.ContainsKey(id))
                {
                    OnPurchaseFailed?.Invoke(new FailedOrder(cart, PurchaseFailureReason.ProductUnavailable, "The product was not fetched from the store."));
                    return;
                }
                // A consumable paid but not yet confirmed cannot be bought again until it is.
                if (StoreStandIn.Unconfirmed.Any(o => o.CartOrdered.Items().Any(i => i.Product?.definition?.id == id)))
                {
                    OnPurchaseFailed?.Invoke(new FailedOrder(cart, PurchaseFailureReason.ExistingPurchasePending, "An earlier purchase of this product is not confirmed yet."));
                    return;
                }
                if (!StoreStandIn.TakeArmed(id))
                {
                    OnPurchaseFailed?.Invoke(new FailedOrder(cart, PurchaseFailureReason.UserCancelled, "No payment was made."));
                    return;
                }
                var order = new PendingOrder(cart, StoreStandIn.NewReceipt(id));
                StoreStandIn.Unconfirmed.Add(order);
                OnPurchasePending?.Invoke(order);
            });
        }

        public void ConfirmPurchase(PendingOrder order)
        {
            EngineLoop.Post(() =>
            {
                if (order != null && StoreStandIn.Unconfirmed.Remove(order))
                    OnPurchaseConfirmed?.Invoke(new ConfirmedOrder(order.CartOrdered, order.Info));
                else
                    OnPurchaseConfirmed?.Invoke(new FailedOrder(order?.CartOrdered, PurchaseFailureReason.Unknown, "The order is not pending with the store."));
            });
        }
    }

    public static partial class UnityIAPServices
    {
        static StandInStoreService s_service;
        static StandInStoreService Service => s_service ??= new StandInStoreService();

        public static StoreController StoreController() => new StoreController();
        public static IStoreService DefaultStore() => Service;
        public static IPurchaseService DefaultPurchase() => Service;
    }
}
