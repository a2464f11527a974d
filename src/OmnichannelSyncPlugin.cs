/*
 * Turns events from a host application into stock updates posted over HTTP to a local service, and
 * gives the host a menu entry, an icon and a dashboard view. The host finds the class through MEF,
 * builds it, and passes events to Func as a dynamic object; GetParamValue reads fields from it
 * whether it is a dictionary or an object with properties. Func maps each "Action" either to an
 * absolute stock level or to a signed quantity change per item. Every update goes through
 * NotifyServiceAgentStockDeltaAsync, which chains the posts on one shared static task so they run
 * one at a time in call order. The constructor also starts a static five-second timer that syncs
 * pending offline orders; Dispose stops it only on the latest instance.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using InventoryPlusPlugIn;
using OmnichannelSync.Views;

namespace OmnichannelSync
{
    /// <summary>
    /// MEF exports this class under the IVisualPlugin contract, so a composition container that
    /// imports that contract can find and build it without a direct reference.
    /// </summary>
    [Export(typeof(IVisualPlugin))]
    public class OmnichannelSyncPlugin : INotifyPropertyChanged, IVisualPlugin, IDisposable
    {
        /// <summary>
        /// NLog names this logger after the enclosing class.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };
        /// <summary>
        /// Base address for the stock notify endpoint; Proc opens a page on the same host and port,
        /// outside the api path.
        /// </summary>
        private const string ServiceAgentApiBase = "http://localhost:9122/api/v1/omnichannel";

        /// <summary>
        /// Static, so one timer is shared by all instances; the constructor disposes any earlier
        /// timer before it stores a new one.
        /// </summary>
        private static System.Threading.Timer _orderSyncTimer;

        /// <summary>
        /// The last stock post queued; each new post starts when it has finished.
        /// </summary>
        private static System.Threading.Tasks.Task _lastNotify = System.Threading.Tasks.Task.CompletedTask;
        /// <summary>
        /// Guards the read-and-replace of _lastNotify; without it two threads could both chain onto
        /// the same previous task, and their posts could then run at the same time and in either
        /// order.
        /// </summary>
        private static readonly object _notifyLock = new object();

        /// <summary>
        /// Each constructor call overwrites this, so it refers to the most recently built instance;
        /// Dispose compares against it.
        /// </summary>
        public static OmnichannelSyncPlugin Instance { get; private set; }

        private string _name = "Marketplace Hub";
        /// <summary>
        /// The setter raises PropertyChanged only when the value really changes; string != compares
        /// contents, so setting an equal string raises nothing.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        private string _connection;
        /// <summary>
        /// Same change check as Name: an equal string raises no event.
        /// </summary>
        public string Connection
        {
            get => _connection;
            set
            {
                if (_connection != value)
                {
                    _connection = value;
                    OnPropertyChanged("Connection");
                }
            }
        }

        private byte[] _imageBytes;
        /// <summary>
        /// Loaded on first read and cached. If the resource is missing or fails to load, null is
        /// returned and _imageBytes stays null, so the next read tries again.
        /// </summary>
        public byte[] image
        {
            get
            {
                if (_imageBytes == null)
                {
                    _imageBytes = LoadEmbeddedResourceBytes("OmnichannelSync.Images.Marketplace32x32.png");
                }
                return _imageBytes;
            }
        }

        /// <summary>
        /// Copies a resource embedded in this assembly into a byte array. GetManifestResourceStream
        /// returns null for an unknown name, which gives null here; any exception while reading
        /// also gives null instead of being thrown.
        /// </summary>
        private static byte[] LoadEmbeddedResourceBytes(string resourceName)
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    using (var memoryStream = new MemoryStream())
                    {
                        stream.CopyTo(memoryStream);
                        return memoryStream.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// A new list is built on every read, so callers may change it without affecting later
        /// reads.
        /// </summary>
        public List<PluginType> Extention => new List<PluginType> { PluginType.DESKTOP_TOOLS };

        public dynamic param { get; set; }

        public int Permission => 3;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<PluginEventArgs> RaisePluginEvent;

        /// <summary>
        /// Each construction makes this the current Instance and replaces the shared order sync
        /// timer, so only the newest instance's timer keeps running.
        /// </summary>
        public OmnichannelSyncPlugin()
        {
            Instance = this;
            _logger.Info("OmnichannelSyncPlugin initialized as lightweight UI client connected to ServiceAgent (port 9122).");
            
            // Initialize standalone taskbar popup notifier
            OmnichannelSync.Views.TaskbarNotifier.EnsureInitialized();

            // Periodically sync pending offline orders. A timer left by an earlier instance is
            // stopped, so only one runs.
            _orderSyncTimer?.Dispose();
            // The callback is async, so the timer does not wait for the awaited sync to end before
            // it schedules the next tick. The catch keeps a failed sync from escaping the async
            // callback, where it could end the process. The first tick comes five seconds after
            // construction, then one every five seconds.
            _orderSyncTimer = new System.Threading.Timer(async (_) =>
            {
                try
                {
                    // A static method, so it runs whether or not a dashboard view is open.
                    await OmnichannelSync.Views.ucOmnichannelDashboard.SyncPendingOfflineOrdersStaticAsync();
                }
                catch { }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Opens the hub page in the default browser. UseShellExecute must be true for the shell to
        /// open a URL with its registered handler; a failure is logged and not thrown to the host.
        /// </summary>
        public void Proc()
        {
            try
            {
                // Launch Marketplace Hub in the default browser tab
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "http://localhost:9122/omnichannel",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not open the Marketplace Hub page in the browser");
            }
        }

        /// <summary>
        /// Looks a field up by name on a dictionary or an ordinary object. For a dictionary it
        /// tries the exact key first, then compares each key's ToString with the name ignoring
        /// case; for example, key "action" is found when "Action" is asked for. If neither matches,
        /// or the object is not a dictionary, it reads a public property of that exact name by
        /// reflection. A missing field and a field holding null both give null, which lets callers
        /// chain fallback names with ??.
        /// </summary>
        private static object GetParamValue(object obj, string propertyName)
        {
            if (obj == null) return null;
            var dict = obj as System.Collections.IDictionary;
            if (dict != null)
            {
                if (dict.Contains(propertyName)) return dict[propertyName];
                foreach (var key in dict.Keys)
                {
                    if (string.Equals(key?.ToString(), propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return dict[key];
                    }
                }
            }
            try
            {
                // GetProperty can throw, for example when more than one property matches; the
                // catch turns that into null.
                var prop = obj.GetType().GetProperty(propertyName);
                if (prop != null)
                {
                    return prop.GetValue(obj, null);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Sorts each host event by its Action name, compared ignoring case, and queues one stock
        /// post per item that qualifies. Any exception, such as Convert.ToInt64 failing on a
        /// non-numeric id, stops the rest of the event and is only logged; posts already queued for
        /// earlier items still go out.
        /// </summary>
        public void Func(dynamic paramIn)
        {
            try
            {
                if (paramIn != null)
                {
                    // A missing Action becomes the empty string, which matches no branch, so the
                    // event is ignored.
                    string action = GetParamValue(paramIn, "Action")?.ToString() ?? "";
                    if (action.Equals("ItemAdded", StringComparison.OrdinalIgnoreCase) || 
                        action.Equals("ItemUpdated", StringComparison.OrdinalIgnoreCase) || 
                        action.Equals("ItemDeleted", StringComparison.OrdinalIgnoreCase) ||
                        action.Equals("ProductAdded", StringComparison.OrdinalIgnoreCase) ||
                        action.Equals("ProductUpdated", StringComparison.OrdinalIgnoreCase))
                    {
                        // Read complete details
                        dynamic items = GetParamValue(paramIn, "BillDetails") ?? GetParamValue(paramIn, "Items");
                        // If neither list field exists, items is null, the pattern fails and
                        // nothing is sent.
                        if (items is System.Collections.IEnumerable list)
                        {
                            foreach (var item in list)
                            {
                                // The first of the alternative key names that holds a value wins;
                                // a missing id becomes 0 and the item is skipped, and a missing
                                // location becomes 1.
                                long iid = Convert.ToInt64(GetParamValue(item, "item_id") ?? GetParamValue(item, "Item_Id") ?? GetParamValue(item, "ItemId") ?? 0);
                                decimal qty = Convert.ToDecimal(GetParamValue(item, "qty") ?? GetParamValue(item, "Qty") ?? GetParamValue(item, "Quantity") ?? 0);
                                long locId = Convert.ToInt64(GetParamValue(item, "Loc_Id") ?? GetParamValue(item, "LocationId") ?? 1);

                                // Unlike the transaction branches below, this one does not require
                                // qty > 0: an item with no quantity is posted as an absolute stock
                                // of 0.
                                if (iid > 0)
                                {
                                    // Optional metadata falls back to empty strings, category to
                                    // "General" and prices to 0.
                                    string itemName = GetParamValue(item, "ItemName")?.ToString() ?? GetParamValue(item, "name")?.ToString() ?? "";
                                    string barcode = GetParamValue(item, "Barcode")?.ToString() ?? GetParamValue(item, "barcode")?.ToString() ?? "";
                                    string sku = GetParamValue(item, "Sku")?.ToString() ?? GetParamValue(item, "code")?.ToString() ?? "";
                                    string category = GetParamValue(item, "Category")?.ToString() ?? "General";
                                    decimal mrp = Convert.ToDecimal(GetParamValue(item, "Mrp") ?? 0);
                                    decimal rate = Convert.ToDecimal(GetParamValue(item, "SellingRate") ?? GetParamValue(item, "rate") ?? 0);
                                    string hsn = GetParamValue(item, "HsnCode")?.ToString() ?? "";

                                    // A deleted item is sent as an absolute stock of 0 (isDelta
                                    // false) with only its name as metadata.
                                    if (action.Equals("ItemDeleted", StringComparison.OrdinalIgnoreCase))
                                    {
                                        NotifyServiceAgentStockDeltaAsync(iid, 0m, 0m, false, locId, "Product Deleted in InventoryPlus", itemName);
                                    }
                                    else
                                    {
                                        // Added or changed items send the item quantity as an
                                        // absolute stock level, with isDelta false and the full
                                        // metadata.
                                        NotifyServiceAgentStockDeltaAsync(iid, qty, 0m, false, locId, $"{action} in InventoryPlus", itemName, barcode, sku, category, mrp, rate, hsn);
                                    }
                                }
                            }
                        }
                    }
                    else if (action.Equals("StockChanged", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("StockAdjustment", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("PhysicalStockVerification", StringComparison.OrdinalIgnoreCase))
                    {
                        // Stock events carry one item directly on paramIn, not in a list.
                        long itemId = Convert.ToInt64(GetParamValue(paramIn, "ItemId") ?? GetParamValue(paramIn, "item_id") ?? 0);
                        decimal deltaQty = Convert.ToDecimal(GetParamValue(paramIn, "DeltaQty") ?? 0);
                        // -1 marks "no physical count given". A value of 0 or more is sent as an
                        // absolute level; otherwise DeltaQty is sent as a change. For example,
                        // PhysicalStock 0 sets stock to 0, while no PhysicalStock with DeltaQty -3
                        // sends a change of -3.
                        decimal physStock = Convert.ToDecimal(GetParamValue(paramIn, "PhysicalStock") ?? -1);
                        long locId = Convert.ToInt64(GetParamValue(paramIn, "LocationId") ?? 1);

                        if (itemId > 0)
                        {
                            if (physStock >= 0)
                                NotifyServiceAgentStockDeltaAsync(itemId, physStock, 0m, false, locId, "Stock Adjustment");
                            else
                                NotifyServiceAgentStockDeltaAsync(itemId, -1m, deltaQty, true, locId, "Stock Change");
                        }
                    }
                    else if (action.Equals("SalesCommitted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("Sale", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("SalesBill", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("POSBill", StringComparison.OrdinalIgnoreCase))
                    {
                        // Sales and every branch below send changes (isDelta true) with -1 as the
                        // physical stock and skip lines whose quantity is not above 0. Stock
                        // leaving the shop goes as -qty and stock coming back as +qty; for
                        // example, a sale line of qty 2 sends deltaQty -2.
                        dynamic items = GetParamValue(paramIn, "BillDetails") ?? GetParamValue(paramIn, "Items");
                        if (items is System.Collections.IEnumerable list)
                        {
                            foreach (var item in list)
                            {
                                long iid = Convert.ToInt64(GetParamValue(item, "item_id") ?? GetParamValue(item, "Item_Id") ?? GetParamValue(item, "ItemId") ?? 0);
                                decimal qty = Convert.ToDecimal(GetParamValue(item, "qty") ?? GetParamValue(item, "Qty") ?? GetParamValue(item, "Quantity") ?? 0);
                                long locId = Convert.ToInt64(GetParamValue(item, "Loc_Id") ?? GetParamValue(item, "LocationId") ?? 1);
                                if (iid > 0 && qty > 0)
                                {
                                    NotifyServiceAgentStockDeltaAsync(iid, -1m, -qty, true, locId, "Retail POS Sale");
                                }
                            }
                        }
                    }
                    else if (action.Equals("SalesReturn", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("SalesReturnCommitted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("CreditNote", StringComparison.OrdinalIgnoreCase))
                    {
                        // A return puts stock back, so the quantity goes as a positive change.
                        dynamic items = GetParamValue(paramIn, "BillDetails") ?? GetParamValue(paramIn, "Items");
                        if (items is System.Collections.IEnumerable list)
                        {
                            foreach (var item in list)
                            {
                                long iid = Convert.ToInt64(GetParamValue(item, "item_id") ?? GetParamValue(item, "Item_Id") ?? GetParamValue(item, "ItemId") ?? 0);
                                decimal qty = Convert.ToDecimal(GetParamValue(item, "qty") ?? GetParamValue(item, "Qty") ?? GetParamValue(item, "Quantity") ?? 0);
                                long locId = Convert.ToInt64(GetParamValue(item, "Loc_Id") ?? GetParamValue(item, "LocationId") ?? 1);
                                if (iid > 0 && qty > 0)
                                {
                                    NotifyServiceAgentStockDeltaAsync(iid, -1m, qty, true, locId, "Sales Return (Stock Restored)");
                                }
                            }
                        }
                    }
                    else if (action.Equals("MaterialOut", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("MaterialOutCommitted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("StockMovementOut", StringComparison.OrdinalIgnoreCase))
                    {
                        // These branches check Items before BillDetails and also accept
                        // StockDetails, while the sales branches check BillDetails first.
                        dynamic items = GetParamValue(paramIn, "Items") ?? GetParamValue(paramIn, "BillDetails") ?? GetParamValue(paramIn, "StockDetails");
                        if (items is System.Collections.IEnumerable list)
                        {
                            foreach (var item in list)
                            {
                                long iid = Convert.ToInt64(GetParamValue(item, "item_id") ?? GetParamValue(item, "Item_Id") ?? GetParamValue(item, "ItemId") ?? 0);
                                decimal qty = Convert.ToDecimal(GetParamValue(item, "qty") ?? GetParamValue(item, "Qty") ?? GetParamValue(item, "Quantity") ?? 0);
                                long locId = Convert.ToInt64(GetParamValue(item, "Loc_Id") ?? GetParamValue(item, "LocationId") ?? 1);
                                if (iid > 0 && qty > 0)
                                {
                                    NotifyServiceAgentStockDeltaAsync(iid, -1m, -qty, true, locId, "Material Out (Stock Movement OUT)");
                                }
                            }
                        }
                    }
                    else if (action.Equals("MaterialOutDeleted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("MaterialOutCancelled", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("StockMovementOutDeleted", StringComparison.OrdinalIgnoreCase))
                    {
                        // Deleting or cancelling a material out reverses it, so the quantity is
                        // added back.
                        dynamic items = GetParamValue(paramIn, "Items") ?? GetParamValue(paramIn, "BillDetails") ?? GetParamValue(paramIn, "StockDetails");
                        if (items is System.Collections.IEnumerable list)
                        {
                            foreach (var item in list)
                            {
                                long iid = Convert.ToInt64(GetParamValue(item, "item_id") ?? GetParamValue(item, "Item_Id") ?? GetParamValue(item, "ItemId") ?? 0);
                                decimal qty = Convert.ToDecimal(GetParamValue(item, "qty") ?? GetParamValue(item, "Qty") ?? GetParamValue(item, "Quantity") ?? 0);
                                long locId = Convert.ToInt64(GetParamValue(item, "Loc_Id") ?? GetParamValue(item, "LocationId") ?? 1);
                                if (iid > 0 && qty > 0)
                                {
                                    NotifyServiceAgentStockDeltaAsync(iid, -1m, qty, true, locId, "Material Out Deleted (Stock Restored)");
                                }
                            }
                        }
                    }
                    else if (action.Equals("PurchaseCommitted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("Purchase", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("MaterialIn", StringComparison.OrdinalIgnoreCase))
                    {
                        // Purchases and material in add stock, so the quantity goes as a positive
                        // change.
                        dynamic items = GetParamValue(paramIn, "Items") ?? GetParamValue(paramIn, "BillDetails");
                        if (items is System.Collections.IEnumerable list)
                        {
                            foreach (var item in list)
                            {
                                long iid = Convert.ToInt64(GetParamValue(item, "item_id") ?? GetParamValue(item, "Item_Id") ?? GetParamValue(item, "ItemId") ?? 0);
                                decimal qty = Convert.ToDecimal(GetParamValue(item, "qty") ?? GetParamValue(item, "Qty") ?? GetParamValue(item, "Quantity") ?? 0);
                                long locId = Convert.ToInt64(GetParamValue(item, "Loc_Id") ?? GetParamValue(item, "LocationId") ?? 1);
                                if (iid > 0 && qty > 0)
                                {
                                    NotifyServiceAgentStockDeltaAsync(iid, -1m, qty, true, locId, "Purchase Stock Inward");
                                }
                            }
                        }
                    }
                    else if (action.Equals("PurchaseReturn", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("PurchaseReturnCommitted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("DebitNote", StringComparison.OrdinalIgnoreCase))
                    {
                        // A purchase return sends stock back to the supplier, so the quantity is
                        // subtracted.
                        dynamic items = GetParamValue(paramIn, "Items") ?? GetParamValue(paramIn, "BillDetails");
                        if (items is System.Collections.IEnumerable list)
                        {
                            foreach (var item in list)
                            {
                                long iid = Convert.ToInt64(GetParamValue(item, "item_id") ?? GetParamValue(item, "Item_Id") ?? GetParamValue(item, "ItemId") ?? 0);
                                decimal qty = Convert.ToDecimal(GetParamValue(item, "qty") ?? GetParamValue(item, "Qty") ?? GetParamValue(item, "Quantity") ?? 0);
                                long locId = Convert.ToInt64(GetParamValue(item, "Loc_Id") ?? GetParamValue(item, "LocationId") ?? 1);
                                if (iid > 0 && qty > 0)
                                {
                                    NotifyServiceAgentStockDeltaAsync(iid, -1m, -qty, true, locId, "Purchase Return (Stock Deducted)");
                                }
                            }
                        }
                    }
                    else if (action.Equals("PurchaseDeleted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("MaterialInDeleted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("StockMovementInDeleted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("MaterialInCancelled", StringComparison.OrdinalIgnoreCase))
                    {
                        // Deleting a purchase or material in reverses the earlier increase, so the
                        // quantity is subtracted.
                        dynamic items = GetParamValue(paramIn, "Items") ?? GetParamValue(paramIn, "BillDetails") ?? GetParamValue(paramIn, "StockDetails");
                        if (items is System.Collections.IEnumerable list)
                        {
                            foreach (var item in list)
                            {
                                long iid = Convert.ToInt64(GetParamValue(item, "item_id") ?? GetParamValue(item, "Item_Id") ?? GetParamValue(item, "ItemId") ?? 0);
                                decimal qty = Convert.ToDecimal(GetParamValue(item, "qty") ?? GetParamValue(item, "Qty") ?? GetParamValue(item, "Quantity") ?? 0);
                                long locId = Convert.ToInt64(GetParamValue(item, "Loc_Id") ?? GetParamValue(item, "LocationId") ?? 1);
                                if (iid > 0 && qty > 0)
                                {
                                    NotifyServiceAgentStockDeltaAsync(iid, -1m, -qty, true, locId, "Purchase / Material In Deleted (Stock Deducted)");
                                }
                            }
                        }
                    }
                    else if (action.Equals("PurchaseReturnDeleted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("PurchaseReturnCancelled", StringComparison.OrdinalIgnoreCase))
                    {
                        // Deleting a purchase return reverses its deduction, so the quantity is
                        // added back.
                        dynamic items = GetParamValue(paramIn, "Items") ?? GetParamValue(paramIn, "BillDetails") ?? GetParamValue(paramIn, "StockDetails");
                        if (items is System.Collections.IEnumerable list)
                        {
                            foreach (var item in list)
                            {
                                long iid = Convert.ToInt64(GetParamValue(item, "item_id") ?? GetParamValue(item, "Item_Id") ?? GetParamValue(item, "ItemId") ?? 0);
                                decimal qty = Convert.ToDecimal(GetParamValue(item, "qty") ?? GetParamValue(item, "Qty") ?? GetParamValue(item, "Quantity") ?? 0);
                                long locId = Convert.ToInt64(GetParamValue(item, "Loc_Id") ?? GetParamValue(item, "LocationId") ?? 1);
                                if (iid > 0 && qty > 0)
                                {
                                    NotifyServiceAgentStockDeltaAsync(iid, -1m, qty, true, locId, "Purchase Return Deleted (Stock Restored)");
                                }
                            }
                        }
                    }
                    else if (action.Equals("SalesDeleted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("SalesBillDeleted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("BillDeleted", StringComparison.OrdinalIgnoreCase) ||
                             action.Equals("POSBillDeleted", StringComparison.OrdinalIgnoreCase))
                    {
                        // Deleting a sales bill reverses the sale, so the quantity is added back.
                        dynamic items = GetParamValue(paramIn, "Items") ?? GetParamValue(paramIn, "BillDetails") ?? GetParamValue(paramIn, "StockDetails");
                        if (items is System.Collections.IEnumerable list)
                        {
                            foreach (var item in list)
                            {
                                long iid = Convert.ToInt64(GetParamValue(item, "item_id") ?? GetParamValue(item, "Item_Id") ?? GetParamValue(item, "ItemId") ?? 0);
                                decimal qty = Convert.ToDecimal(GetParamValue(item, "qty") ?? GetParamValue(item, "Qty") ?? GetParamValue(item, "Quantity") ?? 0);
                                long locId = Convert.ToInt64(GetParamValue(item, "Loc_Id") ?? GetParamValue(item, "LocationId") ?? 1);
                                if (iid > 0 && qty > 0)
                                {
                                    NotifyServiceAgentStockDeltaAsync(iid, -1m, qty, true, locId, "Sales Bill Deleted (Stock Restored)");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in OmnichannelSyncPlugin.Func");
            }
        }
        
        // Push stock updates directly to standalone ServiceAgent over HTTP with full item metadata
        public static void TriggerStockRefresh(long itemId, decimal deltaQty = 0m, decimal physicalStock = -1m, bool isDelta = true, string reason = "Stock Event", long locId = 1)
        {
            NotifyServiceAgentStockDeltaAsync(itemId, physicalStock, deltaQty, isDelta, locId, reason);
        }

        /// <summary>
        /// ContinueWith with an async lambda yields a Task of Task, and Unwrap makes _lastNotify
        /// finish only when the inner post has finished, not at its first await; without it the
        /// order would be lost. The continuation runs whatever the previous task's outcome, and
        /// TaskScheduler.Default keeps it on the thread pool, not on the caller's scheduler such as
        /// the UI thread.
        /// </summary>
        private static void NotifyServiceAgentStockDeltaAsync(long itemId, decimal physicalStock = -1m, decimal deltaQty = 0m, bool isDelta = true, long locId = 1, string reason = "POS Transaction", string itemName = "", string barcode = "", string sku = "", string category = "General", decimal mrp = 0m, decimal sellingRate = 0m, string hsnCode = "")
        {
            // This is fire-and-forget: the caller returns before the POST finishes. The posts are
            // chained, so they reach the service one at a time in the order of the calls, and a
            // failure is only logged.
            lock (_notifyLock) _lastNotify = _lastNotify.ContinueWith(async _ =>
            {
                try
                {
                    // stock is clamped at 0, so the -1 "not given" value goes out as 0 and the
                    // receiver must use isDelta to tell a change from a level. For example, a sale
                    // of 2 sends stock 0, deltaQty -2, isDelta true. companyId is always 1.
                    var payload = new
                    {
                        itemId = itemId,
                        itemName = itemName,
                        barcode = barcode,
                        sku = sku,
                        category = category,
                        stock = physicalStock >= 0 ? physicalStock : 0,
                        mrp = mrp,
                        sellingRate = sellingRate,
                        hsnCode = hsnCode,
                        deltaQty = deltaQty,
                        isDelta = isDelta,
                        locId = locId,
                        companyId = 1,
                        reason = reason
                    };
                    // Newtonsoft uses the anonymous type's property names as they are written here
                    // for the JSON keys.
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                    await OmnichannelApiClient.PostJsonAsync($"{ServiceAgentApiBase}/stock/notify-delta", json);
                    // Logged only when the post completes without throwing.
                    _logger.Info($"OmnichannelSync: Pushed stock delta for Item #{itemId} (Delta: {deltaQty}, Reason: {reason}) to ServiceAgent.");
                }
                catch (Exception ex)
                {
                    // The exception is caught here, so this task completes normally and the next
                    // chained post still runs.
                    _logger.Warn($"ServiceAgent stock notify failed (offline or inactive): {ex.Message}");
                }
            }, System.Threading.Tasks.TaskScheduler.Default).Unwrap();
        }

        /// <summary>
        /// Each call builds a new dashboard control; nothing is cached or shared between views.
        /// </summary>
        public object GetView()
        {
            return new ucOmnichannelDashboard();
        }

        /// <summary>
        /// paramIn is not used; this overload returns the same kind of new dashboard as the other.
        /// </summary>
        public object GetView(dynamic paramIn)
        {
            return new ucOmnichannelDashboard();
        }

        /// <summary>
        /// Dispose does not clear the field or Instance, and it does not wait for queued stock
        /// posts, which still run afterwards.
        /// </summary>
        public void Dispose()
        {
            // The timer belongs to the most recently constructed instance.
            if (Instance == this) _orderSyncTimer?.Dispose();
        }

        /// <summary>
        /// Name and Connection pass their own names as literals, and these must match the property
        /// names for bindings to refresh.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
