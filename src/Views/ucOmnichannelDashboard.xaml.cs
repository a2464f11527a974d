/*
 * Hosts a local marketplace dashboard page in WebView2 and connects it to the host inventory
 * application through reflection and a local HTTP sync service. On load it probes the service and
 * sets up the browser once. It then navigates with theme and country query values and, in the
 * background, turns pending marketplace orders into native outward stock documents. Messages
 * posted by the page drive tab highlighting, document creation for one order, a forced stock
 * re-push and taskbar notifications. Catalog and location sync read items, stock and prices
 * through chained reflection lookups that fall back to direct SQL, then push them to the service.
 * Two static flags for sound and notifications are shared by every instance and by the static
 * order-sync path, and work started on pool threads returns to the dispatcher before touching
 * WebView2.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OmnichannelSync.Views
{
    /// <summary>
    /// Interaction logic for ucOmnichannelDashboard.xaml
    /// </summary>
    public partial class ucOmnichannelDashboard : UserControl
    {
        public ucOmnichannelDashboard()
        {
            this.InitializeComponent();
            // Setup is deferred to the Loaded event. WPF can raise Loaded again when the control
            // re-enters the visual tree, so the CoreWebView2 null check in InitializeWebViewAsync
            // is what keeps the browser handlers from being attached twice. The pending-order
            // sync, in contrast, runs again on every Loaded.
            Loaded += UcOmnichannelDashboard_Loaded;
        }

        /// <summary>
        /// The browser setup is awaited first, so the page and its handlers exist before any order
        /// sync finishes and asks the page to refresh. The sync is then started on a thread-pool
        /// task and not awaited, so a slow or missing service does not hold the UI. Its exceptions
        /// are caught and logged inside the static sync method.
        /// </summary>
        private async void UcOmnichannelDashboard_Loaded(object sender, RoutedEventArgs e)
        {
            await InitializeWebViewAsync();
            _ = Task.Run(async () =>
            {
                await SyncPendingOfflineOrdersAsync();
            });
        }

        /// <summary>
        /// Shared client used only by the health probe. Its 30-second timeout is an upper bound,
        /// because the probe cancels its own request after 3 seconds. Every other service call in
        /// this file goes through OmnichannelApiClient.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Plain dashboard address without query values. Only the open-in-browser button uses it;
        /// the embedded view navigates to GetDashboardUrl, which appends theme and country.
        /// </summary>
        private const string DashboardUrl = "http://localhost:9122/omnichannel/index.html";
        /// <summary>
        /// Static, so a toggle in one dashboard instance also applies to every other instance and
        /// to the static pending-order sync. IsSoundEnabled gates the chime after each synced
        /// order, and IsNotifyEnabled gates the taskbar balloons raised in this class. Both start
        /// on.
        /// </summary>
        public static bool IsSoundEnabled { get; set; } = true;
        public static bool IsNotifyEnabled { get; set; } = true;

        /// <summary>
        /// Treats the local sync service as healthy when its token endpoint answers with a 2xx
        /// status within 3 seconds. A timeout cancels through the token source and, like a refused
        /// connection or any other exception, yields false. The response body is never read; only
        /// the status matters.
        /// </summary>
        private async Task<bool> CheckServiceAgentHealthAsync()
        {
            try
            {
                // The token source bounds this one request to 3 seconds, well under the client's
                // 30-second timeout, so the offline panel appears quickly when the service is
                // down.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3)))
                {
                    var res = await _httpClient.GetAsync("http://localhost:9122/api/v1/omnichannel/auth/generate-token", cts.Token);
                    return res.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Brings up the embedded dashboard: it themes the offline panel, sets the status badge
        /// from the health probe, creates the WebView2 environment and handlers on the first call
        /// only, then navigates. The badge set here is provisional, because NavigationCompleted
        /// later overwrites it from the real page load. Any exception, including failure to create
        /// the WebView2 runtime, ends up as text in txtStatus instead of reaching the async void
        /// callers.
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            try
            {
                // Applied before the health result is known, so the offline panel already has the
                // right colours if it is made visible just below.
                ApplyThemeToOfflinePanel();
                bool isHealthy = await CheckServiceAgentHealthAsync();
                // An unhealthy probe does not stop setup. The browser is still created and
                // navigated, and a later successful page load hides the panel again through
                // NavigationCompleted.
                if (!isHealthy)
                {
                    pnlOfflineError.Visibility = Visibility.Visible;
                    txtStatus.Text = "● Sync Service Offline";
                    borderStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7F1D1D"));
                    txtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
                }
                else
                {
                    pnlOfflineError.Visibility = Visibility.Collapsed;
                    txtStatus.Text = "● Marketplace Connected";
                    borderStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#064E3B"));
                    txtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
                }

                // The browser core is created only while CoreWebView2 is null. Repeat calls from
                // the reload and retry buttons skip straight to navigation, so the handlers below
                // are attached once per control.
                if (webView.CoreWebView2 == null)
                {
                    // Per-user profile folder for the dashboard's cookies and storage. It is kept
                    // apart from other WebView2 hosts and persists between runs.
                    string userDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "InventoryPlus",
                        "Omnichannel_WebView2");

                    if (!Directory.Exists(userDataFolder))
                    {
                        Directory.CreateDirectory(userDataFolder);
                    }

                    // A null browser folder makes WebView2 use the installed runtime, and null
                    // options leave defaults. The explicit environment exists only to point
                    // WebView2 at the custom user data folder above.
                    var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                        null,
                        userDataFolder,
                        null
                    );

                    // Must complete before CoreWebView2 is touched. After this await it is
                    // non-null, which the script injection and every handler below rely on.
                    await webView.EnsureCoreWebView2Async(env);

                    // Registered before the first navigation, so it runs in every document ahead
                    // of the page's own scripts. It replaces the browser Notification API with a
                    // shim that posts a SHOW_NOTIFICATION object to the host, reports permission
                    // as granted and resolves permission requests with 'granted'. Page
                    // notifications therefore become taskbar balloons through the message handler
                    // below. A missing title becomes the hub name, and the body comes from
                    // options.body, or from options itself when it is a string.
                    await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                        (function() {
                            window.Notification = function(title, options) {
                                try {
                                    if (window.chrome && window.chrome.webview) {
                                        window.chrome.webview.postMessage({
                                            type: 'SHOW_NOTIFICATION',
                                            title: title || 'Marketplace Hub',
                                            message: (options && options.body) ? options.body : (typeof options === 'string' ? options : '')
                                        });
                                    }
                                } catch(e) {}
                            };
                            window.Notification.permission = 'granted';
                            window.Notification.requestPermission = function(cb) {
                                if (cb) cb('granted');
                                return Promise.resolve('granted');
                            };
                        })();
                    ");

                    // Backs up the script shim: if a page still asks for notification permission
                    // through the real browser path, it is granted without a prompt. Other
                    // permission kinds are not marked handled and fall through to WebView2's
                    // default behaviour.
                    webView.CoreWebView2.PermissionRequested += (s, args) =>
                    {
                        if (args.PermissionKind == Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Notifications)
                        {
                            args.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow;
                            // Handled must be set with State, or WebView2 would still show its own
                            // permission UI.
                            args.Handled = true;
                        }
                    };

                    // Fires on the UI thread after each navigation, reloads included, and has the
                    // final say on the status badge. Success shows the connected state; failure
                    // re-themes and shows the offline panel. Re-theming here picks up a theme
                    // switch made since setup.
                    webView.CoreWebView2.NavigationCompleted += (s, args) =>
                    {
                        if (args.IsSuccess)
                        {
                            pnlOfflineError.Visibility = Visibility.Collapsed;
                            txtStatus.Text = "● Marketplace Connected";
                            borderStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#064E3B"));
                            txtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
                        }
                        else
                        {
                            ApplyThemeToOfflinePanel();
                            pnlOfflineError.Visibility = Visibility.Visible;
                            txtStatus.Text = "● Sync Service Offline";
                            borderStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7F1D1D"));
                            txtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
                        }
                    };

                    // Routes messages posted by the page. It reads the payload, parses it as a
                    // JSON object and branches on its type field, ignoring unknown types. The
                    // payload is logged before parsing, and the outer empty catch swallows parse
                    // errors and unexpected shapes, so a malformed message has no further effect.
                    // Long-running work is pushed onto thread-pool tasks, and their results come
                    // back through the dispatcher.
                    webView.CoreWebView2.WebMessageReceived += (s, args) =>
                    {
                        try
                        {
                            // Defensive / Native string retrieval
                            string json = "";
                            try
                            {
                                // When the page posts a plain string, this returns it directly.
                                // When it posts an object, as the notification shim does, WebView2
                                // throws here and the JSON form below is used instead.
                                json = args.TryGetWebMessageAsString();
                            }
                            catch (Exception ex)
                            {
                                LogDebug("args.TryGetWebMessageAsString failed: " + ex.Message);
                            }

                            if (string.IsNullOrEmpty(json))
                            {
                                try
                                {
                                    // For a posted object this is the object's JSON text, which
                                    // JObject.Parse accepts.
                                    json = args.WebMessageAsJson;
                                }
                                catch (Exception ex)
                                {
                                    LogDebug("args.WebMessageAsJson failed: " + ex.Message);
                                }
                            }

                            LogDebug("WebMessageReceived payload: " + json);
                            // Both reads failed or returned empty text, so there is nothing to act
                            // on.
                            if (string.IsNullOrEmpty(json)) return;

                            // Throws for JSON arrays or bare values; the outer catch drops such
                            // messages.
                            var msg = JObject.Parse(json);
                            string type = msg["type"]?.ToString();
                            string tab = msg["tab"]?.ToString();

                            // Highlights the catalog sync button while the page's mappings tab is
                            // active and restores the flat style for any other tab, including a
                            // missing tab value.
                            if (type == "tabChanged")
                            {
                                // Invoke keeps the brush and border updates on the UI thread
                                // whichever thread raised the message.
                                this.Dispatcher.Invoke(() =>
                                {
                                    if (tab == "mappings")
                                    {
                                        btnSyncCatalog.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
                                        btnSyncCatalog.BorderThickness = new Thickness(1);
                                        btnSyncCatalog.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#60A5FA"));
                                    }
                                    else
                                    {
                                        btnSyncCatalog.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                                        btnSyncCatalog.BorderThickness = new Thickness(0);
                                    }
                                });
                            }
                            else if (type == "CREATE_MATERIAL_OUT" || type == "createMaterialOut")
                            {
                                // Both spellings of the type are accepted. Missing fields get
                                // defaults: an empty id and number, the current local time as the
                                // date, and generic channel and carrier names.
                                string orderId = msg["orderId"]?.ToString() ?? "";
                                string orderNumber = msg["orderNumber"]?.ToString() ?? "";
                                string orderDate = msg["orderDate"]?.ToString() ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                string channel = msg["channel"]?.ToString() ?? "Marketplace";
                                string carrier = msg["carrier"]?.ToString() ?? "Direct Dispatch";
                                string trackingNo = msg["trackingNo"]?.ToString() ?? "";
                                // Null when the message has no items or they are not a JSON array.
                                // The creation method then saves a header with no lines, and the
                                // notification below reports 1 item.
                                var items = msg["items"] as JArray;

                                LogDebug($"CREATE_MATERIAL_OUT received for Order #{orderNumber} (Id: {orderId}, Channel: {channel})");

                                // Fire-and-forget, so the message handler returns at once. The
                                // creation itself hops back to the UI thread inside
                                // CreateNativeMaterialOutStaticAsync, so this task mostly waits on
                                // it. The link call, the notification and the page refresh run in
                                // that order, and only after the document exists.
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        string generatedMaterialOutId = await CreateNativeMaterialOutAsync(orderId, orderNumber, orderDate, channel, carrier, trackingNo, items);
                                        LogDebug($"CreateNativeMaterialOutAsync finished. Generated Ref: {generatedMaterialOutId}");

                                        // Notify ServiceAgent of the linked Material Out ID in background
                                        var linkPayload = new
                                        {
                                            materialOutId = generatedMaterialOutId,
                                            dispatchPartner = carrier,
                                            trackingNumber = trackingNo
                                        };
                                        var linkJson = Newtonsoft.Json.JsonConvert.SerializeObject(linkPayload);
                                        // Tells the service which native document belongs to the
                                        // marketplace order, along with carrier and tracking
                                        // number. The status is only logged, so a failed link does
                                        // not trigger the error alert below.
                                        var linkResponse = await OmnichannelApiClient.PostJsonAsync($"http://localhost:9122/api/v1/omnichannel/orders/{orderId}/link-material-out", linkJson);
                                        LogDebug($"link-material-out status: {linkResponse.StatusCode}");

                                        if (IsNotifyEnabled)
                                        {
                                            // The plural suffix is added only above 1; for
                                            // example, 3 gives "3 items" and 1 gives "1 item".
                                            int itemCount = items?.Count ?? 1;
                                            TaskbarNotifier.ShowNotification("Marketplace Hub - Order Dispatched",
                                                $"Order #{orderNumber} ({channel}) processed. Material Out #{generatedMaterialOutId} generated ({itemCount} item{(itemCount>1?"s":"")}).",
                                                System.Windows.Forms.ToolTipIcon.Info, 4000);
                                        }

                                        // WebView2 may be used only on its UI thread, so the
                                        // refresh script is marshalled there. The script prefers
                                        // the page's order-list refresher, on window or global,
                                        // and reloads the whole page when neither exists. The
                                        // status refresher is called only if the page defines it.
                                        await this.Dispatcher.InvokeAsync(async () =>
                                        {
                                            if (webView?.CoreWebView2 != null)
                                            {
                                                await webView.CoreWebView2.ExecuteScriptAsync(@"
                                                    if (typeof window.fetchOrders === 'function') {
                                                        window.fetchOrders();
                                                    } else if (typeof fetchOrders === 'function') {
                                                        fetchOrders();
                                                    } else {
                                                        window.location.reload();
                                                    }
                                                    if (typeof window.fetchStatus === 'function') {
                                                        window.fetchStatus();
                                                    }
                                                ");
                                            }
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        LogDebug($"Error processing CREATE_MATERIAL_OUT: {ex}");
                                        // Serializing the message produces a quoted JSON string,
                                        // so quotes and line breaks in the exception text form a
                                        // valid JavaScript string literal inside alert(...).
                                        string alertText = Newtonsoft.Json.JsonConvert.SerializeObject("Could not create Material Out in InventoryPlus: " + ex.Message);
                                        await this.Dispatcher.InvokeAsync(async () =>
                                        {
                                            if (webView?.CoreWebView2 != null)
                                            {
                                                await webView.CoreWebView2.ExecuteScriptAsync(
                                                    $"alert({alertText});");
                                            }
                                        });
                                    }
                                });
                            }
                            else if (type == "FORCE_STOCK_RESYNC")
                            {
                                // A missing or non-array itemIds gives an empty list, which
                                // GetLiveStockForItems treats as all items. Zero and negative ids
                                // are dropped, so [5, 0, -3, 12] becomes [5, 12]. A non-numeric
                                // entry makes Convert.ToInt64 throw, and the outer catch then
                                // drops the whole message.
                                var itemIdsToken = msg["itemIds"] as JArray;
                                List<long> itemIds = itemIdsToken?.Select(t => Convert.ToInt64(t)).Where(id => id > 0).ToList() ?? new List<long>();

                                // Runs the resync off the UI thread. The page's start and
                                // completion callbacks are optional and are called only if the
                                // page defines them.
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        // Notify status started in UI
                                        await this.Dispatcher.InvokeAsync(async () =>
                                        {
                                            // The started callback lets the page show progress
                                            // before the possibly slow stock gathering begins.
                                            if (webView?.CoreWebView2 != null)
                                                await webView.CoreWebView2.ExecuteScriptAsync("if (window.onStockResyncStarted) window.onStockResyncStarted();");
                                        });

                                        // Fetch latest stock
                                        var liveData = await Task.Run(() => GetLiveStockForItems(itemIds));

                                        int successCount = 0;
                                        int failCount = 0;

                                        // One POST per item, sent one after another. A 2xx status
                                        // counts as success; any other status or an exception
                                        // counts as failure, so one bad item does not stop the
                                        // rest. For example, 10 items with 2 rejected give
                                        // syncedCount 8, failedCount 2 and totalLocal 10.
                                        foreach (var live in liveData)
                                        {
                                            try
                                            {
                                                // This sends an absolute stock level, not a change:
                                                // isDelta is false and deltaQty is 0. Branch and
                                                // location are fixed at 1.
                                                var deltaPayload = new
                                                {
                                                    itemId = live.Item1,
                                                    stock = live.Item2,
                                                    isDelta = false,
                                                    deltaQty = 0m,
                                                    branchId = 1L,
                                                    locationId = 1L,
                                                    source = "Force Re-Sync from InventoryPlus"
                                                };

                                                var deltaJson = Newtonsoft.Json.JsonConvert.SerializeObject(deltaPayload);
                                                var response = await OmnichannelApiClient.PostJsonAsync("http://localhost:9122/api/v1/omnichannel/stock/notify-delta", deltaJson);
                                                if (response.IsSuccessStatusCode) successCount++;
                                                else failCount++;
                                            }
                                            catch { failCount++; }
                                        }

                                        // The result is embedded inside a single-quoted JavaScript
                                        // string passed to JSON.parse, which is why single quotes
                                        // are escaped. success stays true even when some or all
                                        // posts failed; the page receives the counts to judge that
                                        // itself.
                                        var resultJson = Newtonsoft.Json.JsonConvert.SerializeObject(new
                                        {
                                            success = true,
                                            syncedCount = successCount,
                                            failedCount = failCount,
                                            totalLocal = liveData.Count,
                                            message = $"Re-synced {successCount} product(s) with latest stock from InventoryPlus to all connected marketplaces."
                                        }).Replace("'", "\\'");

                                        await this.Dispatcher.InvokeAsync(async () =>
                                        {
                                            if (webView?.CoreWebView2 != null)
                                                await webView.CoreWebView2.ExecuteScriptAsync($"if (window.onStockResyncComplete) window.onStockResyncComplete(JSON.parse('{resultJson}'));");
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        var errJson = Newtonsoft.Json.JsonConvert.SerializeObject(new
                                        {
                                            success = false,
                                            message = ex.Message
                                        });
                                        // The error object is serialized twice, first to JSON text
                                        // and then to a JSON string literal. JSON.parse therefore
                                        // receives a properly quoted string, with any quotes in
                                        // the exception message escaped.
                                        string errLiteral = Newtonsoft.Json.JsonConvert.SerializeObject(errJson);

                                        await this.Dispatcher.InvokeAsync(async () =>
                                        {
                                            if (webView?.CoreWebView2 != null)
                                                await webView.CoreWebView2.ExecuteScriptAsync($"if (window.onStockResyncComplete) window.onStockResyncComplete(JSON.parse({errLiteral}));");
                                        });
                                    }
                                });
                            }
                            else if (type == "SHOW_NOTIFICATION" || type == "showNotification" || type == "NOTIFICATION" || type == "notification")
                            {
                                // Four spellings of the type are accepted. The title falls back to
                                // the hub name, and the text falls back from message to body.
                                string title = msg["title"]?.ToString() ?? "Marketplace Hub";
                                string message = msg["message"]?.ToString() ?? msg["body"]?.ToString() ?? "";
                                // Blank text, or notifications switched off, shows nothing.
                                if (IsNotifyEnabled && !string.IsNullOrWhiteSpace(message))
                                {
                                    TaskbarNotifier.ShowNotification(title, message, System.Windows.Forms.ToolTipIcon.Info, 4000);
                                }
                            }
                        }
                        catch { }
                    };
                }

                // Navigates on every call, including when the browser already existed, so the
                // reload and retry paths pick up the current theme and country.
                webView.CoreWebView2.Navigate(GetDashboardUrl());
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"WebView2 Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Reports whether the host application appears to use a dark theme, searching all loaded
        /// assemblies by reflection. In each assembly it first reads MyTheme from a global settings
        /// singleton, then the static application theme name of a UI theme helper type. MyTheme
        /// counts as dark when it contains Dark, Black, Night or Touch; the helper name counts only
        /// for Dark, Black or Night. All matches ignore case, so a name like "BlueNight" is dark.
        /// Errors in one assembly are skipped, and false is returned when nothing matches.
        /// </summary>
        private bool IsDarkTheme()
        {
            try
            {
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        // Either of two full type names; in each assembly the first one found is
                        // used.
                        Type globalType = asm.GetType("Business.Data.Common.GlobalProperty") ?? asm.GetType("InventoryPlus.Clients.GlobalProperty");
                        if (globalType != null)
                        {
                            var instanceProp = globalType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            var instance = instanceProp?.GetValue(null);
                            if (instance != null)
                            {
                                string myTheme = instance.GetType().GetProperty("MyTheme")?.GetValue(instance)?.ToString() ?? "";
                                if (!string.IsNullOrEmpty(myTheme))
                                {
                                    if (myTheme.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        myTheme.IndexOf("Black", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        myTheme.IndexOf("Night", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        myTheme.IndexOf("Touch", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }

                        // Checked in the same assembly pass even when the settings singleton was
                        // absent or not dark, so either source can make the answer true.
                        var themeHelperType = asm.GetType("DevExpress.Xpf.Core.ApplicationThemeHelper");
                        if (themeHelperType != null)
                        {
                            var currentName = themeHelperType.GetProperty("ApplicationThemeName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null)?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(currentName))
                            {
                                if (currentName.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    currentName.IndexOf("Black", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    currentName.IndexOf("Night", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Colours every part of the offline panel for the current theme. Both branches set the
        /// same set of properties, so switching theme leaves no element with stale colours. Any
        /// failure, such as a missing named element, is swallowed and leaves the earlier colours in
        /// place.
        /// </summary>
        private void ApplyThemeToOfflinePanel()
        {
            try
            {
                bool isDark = IsDarkTheme();
                if (isDark)
                {
                    pnlOfflineError.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A"));
                    cardOfflineError.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                    cardOfflineError.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));

                    txtOfflineTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
                    txtOfflineSubtitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
                    txtOfflineBody.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CBD5E1"));

                    boxOfflineSteps.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A"));
                    boxOfflineSteps.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));
                    txtOfflineStepsHeader.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCA5A5"));
                    txtOfflineStep1.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0"));
                    txtOfflineStep2.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0"));

                    btnRetryOffline.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#475569"));
                    btnRetryOffline.Foreground = new SolidColorBrush(Colors.White);
                }
                else
                {
                    pnlOfflineError.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F1F5F9"));
                    cardOfflineError.Background = new SolidColorBrush(Colors.White);
                    cardOfflineError.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCA5A5"));

                    txtOfflineTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                    txtOfflineSubtitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
                    txtOfflineBody.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));

                    boxOfflineSteps.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF2F2"));
                    boxOfflineSteps.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FECACA"));
                    txtOfflineStepsHeader.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B91C1C"));
                    txtOfflineStep1.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#475569"));
                    txtOfflineStep2.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#475569"));

                    btnRetryOffline.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0"));
                    btnRetryOffline.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                }
            }
            catch { }
        }

        /// <summary>
        /// Resolves a country code for the dashboard URL. It reads the company's country text from
        /// the host's global settings by reflection and maps common names and codes for a few
        /// countries. An unrecognised value is returned trimmed and upper-cased as it is. With no
        /// company country in any assembly it uses the current Windows region, and it returns "IN"
        /// only when that throws or gives a blank code.
        /// </summary>
        private string GetCompanyCountry()
        {
            try
            {
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        Type globalType = asm.GetType("Business.Data.Common.GlobalProperty") ?? asm.GetType("InventoryPlus.Clients.GlobalProperty");
                        if (globalType != null)
                        {
                            var instanceProp = globalType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            var instance = instanceProp?.GetValue(null);
                            if (instance != null)
                            {
                                var companyProp = instance.GetType().GetProperty("Company") ?? instance.GetType().GetProperty("CurrentCompany");
                                var company = companyProp?.GetValue(instance);
                                if (company != null)
                                {
                                    string country = company.GetType().GetProperty("country")?.GetValue(company)?.ToString();
                                    if (!string.IsNullOrWhiteSpace(country))
                                    {
                                        // Upper-casing makes matching case-insensitive, and
                                        // because Contains is used, the order of tests matters.
                                        // For example, " United Arab Emirates " becomes "UNITED
                                        // ARAB EMIRATES", fails the earlier tests and maps to
                                        // "AE". A value such as "Germany" comes back as "GERMANY",
                                        // not as a two-letter code.
                                        string c = country.Trim().ToUpperInvariant();
                                        if (c.Contains("INDIA") || c == "IN") return "IN";
                                        if (c.Contains("UNITED STATES") || c.Contains("USA") || c == "US") return "US";
                                        if (c.Contains("UNITED KINGDOM") || c == "UK" || c == "GB") return "GB";
                                        if (c.Contains("EMIRATES") || c.Contains("UAE") || c == "AE" || c == "DUBAI") return "AE";
                                        if (c.Contains("SAUDI") || c == "SA") return "SA";
                                        if (c.Contains("CANADA") || c == "CA") return "CA";
                                        if (c.Contains("AUSTRALIA") || c == "AU") return "AU";
                                        return c;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }

                // Reached only when no assembly yielded a company country. CurrentRegion follows
                // the user's regional settings.
                var region = System.Globalization.RegionInfo.CurrentRegion;
                if (region != null && !string.IsNullOrWhiteSpace(region.TwoLetterISORegionName))
                {
                    return region.TwoLetterISORegionName.ToUpperInvariant();
                }
            }
            catch { }
            return "IN";
        }

        /// <summary>
        /// Builds the embedded dashboard address with theme=dark or theme=light and the country
        /// code. For example, a dark theme with company country "India" gives the query
        /// theme=dark&amp;country=IN. Both lookups are redone on each call, so a later call
        /// reflects theme or company changes.
        /// </summary>
        private string GetDashboardUrl()
        {
            bool isDark = IsDarkTheme();
            string country = GetCompanyCountry();
            return $"http://localhost:9122/omnichannel/index.html?theme={(isDark ? "dark" : "light")}&country={country}";
        }

        /// <summary>
        /// Pushes the host's whole item catalog and its locations to the sync service. Items are
        /// read on a pool thread and sent in batches; locations follow as a best-effort step, and
        /// finally the page is told to refetch its lists. The button stays disabled during the run,
        /// and the finally block restores it and its label whatever the outcome.
        /// </summary>
        private async void BtnSyncCatalog_Click(object sender, RoutedEventArgs e)
        {
            // Guards against the handler running before the named button exists.
            if (btnSyncCatalog == null) return;
            btnSyncCatalog.IsEnabled = false;
            txtSyncCatalog.Text = "Reading InventoryPlus Catalog...";
            txtStatus.Text = "Fetching products from database...";

            try
            {
                // Reading the catalog can wait on tasks and run SQL, so it is kept off the UI
                // thread.
                var items = await Task.Run(() => FetchAllItemsFromInventoryPlus());

                // An empty catalog is reported as information and nothing is sent, so the service
                // keeps its existing data. The finally block still re-enables the button after
                // this return.
                if (items == null || items.Count == 0)
                {
                    txtStatus.Text = "Connected to ServiceAgent";
                    txtSyncCatalog.Text = "Sync Products from InventoryPlus";
                    MessageBox.Show("No active products were found in InventoryPlus database.\n\nPlease ensure your in-store product master catalog is saved in InventoryPlus.",
                                    "Catalog Sync", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                txtSyncCatalog.Text = $"Pushing {items.Count} items to Hub...";
                txtStatus.Text = $"Ingesting {items.Count} products into ServiceAgent...";

                // Batches of 250. Only the first batch carries clearExisting true, so the service
                // clears its catalog once and the later batches add to it. For example, 600 items
                // are sent at offsets 0, 250 and 500 as batches of 250, 250 and 100.
                int batchSize = 250;
                bool isFirst = true;
                for (int i = 0; i < items.Count; i += batchSize)
                {
                    var batch = items.Skip(i).Take(batchSize).ToList();
                    var payload = new
                    {
                        products = batch,
                        clearExisting = isFirst
                    };
                    isFirst = false;
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                    var response = await OmnichannelApiClient.PostJsonAsync("http://localhost:9122/api/v1/omnichannel/inventoryplus/push-catalog", json);
                    // A failed batch throws, which skips the later batches and the location sync
                    // and shows the error dialog. Batches already sent stay on the service.
                    response.EnsureSuccessStatusCode();
                }

                // Fetch and sync locations to ServiceAgent
                try
                {
                    // Location sync is best-effort. Its failures are swallowed, its POST status is
                    // not checked, and neither changes the success message below.
                    var locations = await Task.Run(() => FetchAllLocationsFromInventoryPlus());
                    if (locations != null && locations.Count > 0)
                    {
                        var locJson = Newtonsoft.Json.JsonConvert.SerializeObject(locations);
                        await OmnichannelApiClient.PostJsonAsync("http://localhost:9122/api/v1/omnichannel/locations/sync", locJson);
                    }
                }
                catch { }

                txtStatus.Text = $"✅ {items.Count} Products & Godowns Synced!";

                // Asks the page to reload its product, mapping, status and location views, each
                // only if the page defines that function.
                if (webView?.CoreWebView2 != null)
                {
                    await webView.CoreWebView2.ExecuteScriptAsync(@"
                        if (window.fetchMasterProducts) window.fetchMasterProducts();
                        if (window.fetchMappings) window.fetchMappings();
                        if (window.fetchStatus) window.fetchStatus();
                        if (window.fetchLocations) window.fetchLocations();
                    ");
                }

                MessageBox.Show($"Successfully synced all {items.Count} products and godown locations from InventoryPlus to the Marketplace Hub!\n\nAll items and godown locations have been updated and are active in the Real-Time Stock Engine.",
                                "Catalog & Godowns Synchronized", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Sync Error: {ex.Message}";
                MessageBox.Show($"Error syncing products from InventoryPlus:\n{ex.Message}",
                                "Sync Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSyncCatalog.IsEnabled = true;
                txtSyncCatalog.Text = "Sync Products from InventoryPlus";
            }
        }

        /// <summary>
        /// Builds the catalog as anonymous objects with the fields the push endpoint receives. It
        /// tries three sources in order, each only when the earlier ones produced nothing: the
        /// host's inventory service through reflection, an item query on the data-access manager,
        /// and a direct SQL query. Each source walks the loaded assemblies and stops at the first
        /// one that yields products. Every failure is swallowed, so the result is at worst an empty
        /// list.
        /// </summary>
        private List<object> FetchAllItemsFromInventoryPlus()
        {
            var products = new List<object>();

            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type serviceFactoryType = null;
                    try
                    {
                        // Known full names are tried first, and a scan of all types by simple name
                        // is the last resort. GetTypes can throw for assemblies whose types fail
                        // to load, which is why this lookup has its own catch and leaves the type
                        // null.
                        serviceFactoryType = asm.GetType("InventoryPlus.Service.ServiceFactory") ?? 
                                             asm.GetType("InventoryPlus.Clients.Services.ServiceFactory") ??
                                             asm.GetType("InventoryPlus.ServiceFactory") ?? 
                                             asm.GetTypes().FirstOrDefault(t => t.Name == "ServiceFactory");
                    }
                    catch { }

                    if (serviceFactoryType != null)
                    {
                        var invProp = serviceFactoryType.GetProperty("Inventory", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        var invService = invProp?.GetValue(null);

                        if (invService != null)
                        {
                            var methods = invService.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            // Prefers the one-parameter overload, which is called with true; the
                            // parameterless overload is the fallback.
                            var getAllItemsMethod = methods.FirstOrDefault(m => m.Name == "GetAllItems" && m.GetParameters().Length == 1);
                            if (getAllItemsMethod == null)
                            {
                                getAllItemsMethod = methods.FirstOrDefault(m => m.Name == "GetAllItems" && m.GetParameters().Length == 0);
                            }

                            System.Collections.IEnumerable items = null;
                            if (getAllItemsMethod != null)
                            {
                                object[] invokeParams = getAllItemsMethod.GetParameters().Length == 1 ? new object[] { true } : null;
                                items = getAllItemsMethod.Invoke(invService, invokeParams) as System.Collections.IEnumerable;
                            }

                            if (items == null)
                            {
                                // Used only when the synchronous method was missing or did not
                                // return an enumerable. The wait is capped at 10 seconds, after
                                // which Result is read through reflection.
                                var asyncMethod = methods.FirstOrDefault(m => m.Name == "GetAllItemsAsync");
                                if (asyncMethod != null)
                                {
                                    object[] invokeParams = asyncMethod.GetParameters().Length == 1 ? new object[] { true } : null;
                                    var task = asyncMethod.Invoke(invService, invokeParams) as System.Threading.Tasks.Task;
                                    if (task != null)
                                    {
                                        task.Wait(10000);
                                        var resultProp = task.GetType().GetProperty("Result");
                                        items = resultProp?.GetValue(task) as System.Collections.IEnumerable;
                                    }
                                }
                            }

                            if (items != null)
                            {
                                // Resolved once before the item loop: the data-access singleton,
                                // its three-argument stock method, and the branch id from global
                                // settings. Resolving them here spares a full assembly scan per
                                // item.
                                object dalObj = null;
                                System.Reflection.MethodInfo stockByQtyMethod = null;
                                long globalBranchId = 1;

                                try
                                {
                                    foreach (var dalAsm in AppDomain.CurrentDomain.GetAssemblies())
                                    {
                                        var dalMgrType = dalAsm.GetType("InventoryPlus.DALManager") ?? 
                                                         dalAsm.GetType("InventoryPlus.Clients.Services.DALManager") ?? 
                                                         dalAsm.GetType("InventoryPlus.Services.DALManager") ?? 
                                                         dalAsm.GetTypes().FirstOrDefault(t => t.Name == "DALManager");
                                        if (dalMgrType != null)
                                        {
                                            var instanceProp = dalMgrType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                                            dalObj = instanceProp?.GetValue(null);
                                            if (dalObj != null)
                                            {
                                                stockByQtyMethod = dalMgrType.GetMethods().FirstOrDefault(m => m.Name == "GetStockByQty" && m.GetParameters().Length == 3);
                                                break;
                                            }
                                        }
                                    }

                                    foreach (var gpAsm in AppDomain.CurrentDomain.GetAssemblies())
                                    {
                                        var globalType = gpAsm.GetType("Business.Data.Common.GlobalProperty") ?? 
                                                         gpAsm.GetType("InventoryPlus.Clients.GlobalProperty") ?? 
                                                         gpAsm.GetType("InventoryPlus.Library.GlobalProperty") ??
                                                         gpAsm.GetType("InventoryPlus.GlobalProperty");
                                        if (globalType != null)
                                        {
                                            var instProp = globalType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                                            var gpInstance = instProp?.GetValue(null);
                                            if (gpInstance != null)
                                            {
                                                // A missing BranchId stays 1, and a zero or negative
                                                // one is replaced by 1, so for example 0 becomes 1.
                                                globalBranchId = Convert.ToInt64(globalType.GetProperty("BranchId")?.GetValue(gpInstance, null) ?? 1);
                                                if (globalBranchId <= 0) globalBranchId = 1;
                                                break;
                                            }
                                        }
                                    }
                                }
                                catch { }

                                foreach (var item in items)
                                {
                                    if (item == null) continue;

                                    // Items without a positive Id are skipped. Properties are read
                                    // by name, ignoring case, through GetPropValue.
                                    long itemId = Convert.ToInt64(GetPropValue(item, "Id") ?? 0);
                                    if (itemId <= 0) continue;

                                    string name = GetPropValue(item, "name")?.ToString() ?? "";
                                    string barcode = GetPropValue(item, "barcode")?.ToString() ?? "";
                                    string sku = GetPropValue(item, "code")?.ToString() ?? "";
                                    // The category prefers a category name, then a group name,
                                    // then "General".
                                    string category = GetPropValue(item, "CategoryName")?.ToString() ?? GetPropValue(item, "gpname")?.ToString() ?? "General";
                                    string hsn = GetPropValue(item, "hsn_Code")?.ToString() ?? "";

                                    decimal stock = 0;
                                    bool stockFound = false;

                                    // Stock lookup chain, where the first hit wins: the stock
                                    // method with "ALL", then with an empty third argument, then a
                                    // per-item SQL sum, then a stock-like property on the item,
                                    // then 0. A call that returns null or throws counts as not
                                    // found and moves on to the next step.
                                    if (dalObj != null && stockByQtyMethod != null)
                                    {
                                        try
                                        {
                                            var resObj = stockByQtyMethod.Invoke(dalObj, new object[] { globalBranchId, item, "ALL" });
                                            if (resObj != null)
                                            {
                                                stock = Convert.ToDecimal(resObj);
                                                stockFound = true;
                                            }
                                        }
                                        catch { }

                                        if (!stockFound)
                                        {
                                            try
                                            {
                                                var resObj2 = stockByQtyMethod.Invoke(dalObj, new object[] { globalBranchId, item, "" });
                                                if (resObj2 != null)
                                                {
                                                    stock = Convert.ToDecimal(resObj2);
                                                    stockFound = true;
                                                }
                                            }
                                            catch { }
                                        }
                                    }

                                    if (!stockFound)
                                    {
                                        try
                                        {
                                            foreach (var dbAsm in AppDomain.CurrentDomain.GetAssemblies())
                                            {
                                                var dbHelperType = dbAsm.GetType("InvPlusDBProvider.DBHelperInvPlus") ?? 
                                                                   dbAsm.GetType("InventoryPlus.Clients.Library.DBHelper") ?? 
                                                                   dbAsm.GetType("DBProvider.SQLite.DBHelperInvPlus");
                                                if (dbHelperType != null)
                                                {
                                                    var dbInstanceProp = dbHelperType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                                                    var dbInstance = dbInstanceProp?.GetValue(null);
                                                    var getDataTableMethod = dbHelperType.GetMethod("GetDataTable", new[] { typeof(string) });
                                                    if (dbInstance != null && getDataTableMethod != null)
                                                    {
                                                        // Computes stock from movements: purchase types O
                                                        // and P, minus purchase type R, minus sales type S,
                                                        // plus sales type C, plus register type I, minus
                                                        // register type O. For example, purchases 10, R 2, S
                                                        // 5, C 1, I 3 and O 0 give 10 - 2 - 5 + 1 + 3 - 0 =
                                                        // 7.
                                                        string q = $@"
                                                            SELECT (
                                                                ifnull((SELECT sum(ifnull(qty,0)) FROM purchase_Invoice WHERE item_id={itemId} AND type IN ('O','P')), 0)
                                                                - ifnull((SELECT sum(ifnull(qty,0)) FROM purchase_Invoice WHERE item_id={itemId} AND type='R'), 0)
                                                                - ifnull((SELECT sum(ifnull(qty,0)) FROM sales_Invoice WHERE item_id={itemId} AND type='S'), 0)
                                                                + ifnull((SELECT sum(ifnull(qty,0)) FROM sales_Invoice WHERE item_id={itemId} AND type='C'), 0)
                                                                + ifnull((SELECT sum(ifnull(qty,0)) FROM Stock_register WHERE item_id={itemId} AND type='I'), 0)
                                                                - ifnull((SELECT sum(ifnull(qty,0)) FROM Stock_register WHERE item_id={itemId} AND type='O'), 0)
                                                            ) as CalculatedStock";
                                                        var dt = getDataTableMethod.Invoke(dbInstance, new object[] { q }) as System.Data.DataTable;
                                                        if (dt != null && dt.Rows.Count > 0 && dt.Rows[0][0] != DBNull.Value)
                                                        {
                                                            stock = Convert.ToDecimal(dt.Rows[0][0]);
                                                            stockFound = true;
                                                        }
                                                        // Stops after the first assembly with a usable
                                                        // helper, whether or not the query returned a value.
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        catch { }
                                    }

                                    if (!stockFound)
                                    {
                                        // Last resort: whichever of stock, stock_qty or qty exists
                                        // on the item object, else 0.
                                        stock = Convert.ToDecimal(GetPropValue(item, "stock") ?? 
                                                                 GetPropValue(item, "stock_qty") ?? 
                                                                 GetPropValue(item, "qty") ?? 0);
                                    }

                                    decimal sellingRate = 0;
                                    decimal mrp = 0;

                                    // Takes prices from the first rate entry whose rate or mrp is
                                    // positive; entries where both are zero are read and then
                                    // overwritten by the next one. The entry's mrp falls back to
                                    // its rate, and an empty item barcode is filled from a rate
                                    // entry. For example, entries (0, 0) then (120, 150) give
                                    // selling rate 120 and mrp 150.
                                    var itemRates = GetPropValue(item, "itemRates") as System.Collections.IEnumerable;
                                    if (itemRates != null)
                                    {
                                        foreach (var r in itemRates)
                                        {
                                            if (r == null) continue;
                                            sellingRate = Convert.ToDecimal(GetPropValue(r, "rate") ?? GetPropValue(r, "selling_rate") ?? 0);
                                            mrp = Convert.ToDecimal(GetPropValue(r, "mrp") ?? sellingRate);
                                            if (string.IsNullOrWhiteSpace(barcode))
                                            {
                                                barcode = GetPropValue(r, "barcode")?.ToString() ?? "";
                                            }
                                            if (sellingRate > 0 || mrp > 0) break;
                                        }
                                    }

                                    // If the rate entries gave nothing usable, the item's own
                                    // fields are used, with mrp again defaulting to the selling
                                    // rate.
                                    if (sellingRate == 0)
                                    {
                                        sellingRate = Convert.ToDecimal(GetPropValue(item, "selling_rate") ?? GetPropValue(item, "rate") ?? 0);
                                    }
                                    if (mrp == 0)
                                    {
                                        mrp = Convert.ToDecimal(GetPropValue(item, "mrp") ?? sellingRate);
                                    }

                                    // The SKU falls back to the barcode and then to "ITEM-{id}",
                                    // so item 42 with no code or barcode gets "ITEM-42".
                                    // CreateNativeMaterialOutStaticAsync matches that same form
                                    // when resolving order lines back to items.
                                    products.Add(new
                                    {
                                        localItemId = itemId,
                                        itemName = name,
                                        barcode = barcode,
                                        sku = !string.IsNullOrWhiteSpace(sku) ? sku : (!string.IsNullOrWhiteSpace(barcode) ? barcode : $"ITEM-{itemId}"),
                                        category = category,
                                        stockQty = stock,
                                        mrp = mrp,
                                        sellingRate = sellingRate,
                                        hsnCode = hsn,
                                        isActive = true
                                    });
                                }
                            }

                            // Stops scanning at the first assembly that produced products.
                            if (products.Count > 0) break;
                        }
                    }
                }
            }
            catch { }

            // --- FALLBACK 1: Direct DALManager item query ---
            if (products.Count == 0)
            {
                // Second source, used only when the service route found nothing. Stock comes from
                // a single stock call with branch 1 and an empty third argument. The category is
                // fixed, and mrp falls back to the selling rate when it is not positive.
                try
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var dalMgrType = asm.GetType("InventoryPlus.Clients.Services.DALManager") ?? asm.GetType("InventoryPlus.Services.DALManager");
                        if (dalMgrType != null)
                        {
                            var dalInst = dalMgrType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                            if (dalInst != null)
                            {
                                // Looked up by this exact name with one string parameter. The SQL
                                // text is passed in, and the returned task is waited on for up to
                                // 10 seconds.
                                var getItemsMethod = dalMgrType.GetMethod("GetItemsAsyc", new[] { typeof(string) });
                                var stockByQtyMethod = dalMgrType.GetMethod("GetStockByQty", new[] { typeof(long), typeof(object), typeof(string) }) ?? dalMgrType.GetMethods().FirstOrDefault(m => m.Name == "GetStockByQty");

                                if (getItemsMethod != null)
                                {
                                    var task = getItemsMethod.Invoke(dalInst, new object[] { "select * from Items where ifnull(is_deleted,0)=0" }) as System.Threading.Tasks.Task;
                                    if (task != null)
                                    {
                                        task.Wait(10000);
                                        var resultProp = task.GetType().GetProperty("Result");
                                        var itemsColl = resultProp?.GetValue(task) as System.Collections.IEnumerable;
                                        if (itemsColl != null)
                                        {
                                            foreach (var item in itemsColl)
                                            {
                                                if (item == null) continue;

                                                long id = Convert.ToInt64(GetPropValue(item, "Id") ?? 0);
                                                if (id <= 0) continue;

                                                string name = GetPropValue(item, "name")?.ToString() ?? "";
                                                string barcode = GetPropValue(item, "barcode")?.ToString() ?? "";
                                                string sku = GetPropValue(item, "code")?.ToString() ?? "";
                                                string hsn = GetPropValue(item, "hsn_Code")?.ToString() ?? "";

                                                decimal stock = 0;
                                                if (stockByQtyMethod != null)
                                                {
                                                    try
                                                    {
                                                        var resObj = stockByQtyMethod.Invoke(dalInst, new object[] { 1L, item, "" });
                                                        if (resObj != null) stock = Convert.ToDecimal(resObj);
                                                    }
                                                    catch { }
                                                }

                                                decimal sellingRate = 0, mrp = 0;
                                                var itemRates = GetPropValue(item, "itemRates") as System.Collections.IEnumerable;
                                                if (itemRates != null)
                                                {
                                                    foreach (var r in itemRates)
                                                    {
                                                        if (r == null) continue;
                                                        sellingRate = Convert.ToDecimal(GetPropValue(r, "rate") ?? GetPropValue(r, "selling_rate") ?? 0);
                                                        mrp = Convert.ToDecimal(GetPropValue(r, "mrp") ?? sellingRate);
                                                        if (string.IsNullOrWhiteSpace(barcode)) barcode = GetPropValue(r, "barcode")?.ToString() ?? "";
                                                        if (sellingRate > 0 || mrp > 0) break;
                                                    }
                                                }

                                                products.Add(new
                                                {
                                                    localItemId = id,
                                                    itemName = name,
                                                    barcode = barcode,
                                                    sku = !string.IsNullOrWhiteSpace(sku) ? sku : (!string.IsNullOrWhiteSpace(barcode) ? barcode : $"ITEM-{id}"),
                                                    category = "In-Store Master Item",
                                                    stockQty = stock,
                                                    mrp = mrp > 0 ? mrp : sellingRate,
                                                    sellingRate = sellingRate,
                                                    hsnCode = hsn,
                                                    isActive = true
                                                });
                                            }
                                        }
                                    }
                                }
                                if (products.Count > 0) break;
                            }
                        }
                    }
                }
                catch { }
            }

            // --- FALLBACK 2: Direct SQL ---
            if (products.Count == 0)
            {
                // Third source: one SQL query over items with group, category and rate joins.
                // GROUP BY i.Id gives one row per item even when several rate rows join, and the
                // computed stock uses the same movement formula as above.
                try
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var dbHelperType = asm.GetType("InvPlusDBProvider.DBHelperInvPlus") ?? 
                                           asm.GetType("InventoryPlus.Clients.Library.DBHelper") ?? 
                                           asm.GetType("DBProvider.SQLite.DBHelperInvPlus") ?? 
                                           asm.GetType("DBProvider.SQLServer.DBHelperInvPlus");
                        if (dbHelperType != null)
                        {
                            var dbInstanceProp = dbHelperType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            var dbInstance = dbInstanceProp?.GetValue(null);
                            var getDataTableMethod = dbHelperType.GetMethod("GetDataTable", new[] { typeof(string) });
                            if (dbInstance != null && getDataTableMethod != null)
                            {
                                string sql = @"
                                    SELECT i.Id as LocalItemId, i.name as ItemName, ifnull(i.barcode, '') as Barcode, ifnull(i.code, '') as Sku, 
                                           ifnull(cat.Category_name, ifnull(ig.group_name, 'General')) as Category,
                                           ifnull(r.mrp, 0) as Mrp, ifnull(r.rate, 0) as SellingRate, ifnull(i.hsn_Code, '') as HsnCode,
                                           (
                                               ifnull((SELECT sum(ifnull(qty,0)) FROM purchase_Invoice WHERE item_id=i.Id AND type IN ('O','P')), 0)
                                               - ifnull((SELECT sum(ifnull(qty,0)) FROM purchase_Invoice WHERE item_id=i.Id AND type='R'), 0)
                                               - ifnull((SELECT sum(ifnull(qty,0)) FROM sales_Invoice WHERE item_id=i.Id AND type='S'), 0)
                                               + ifnull((SELECT sum(ifnull(qty,0)) FROM sales_Invoice WHERE item_id=i.Id AND type='C'), 0)
                                               + ifnull((SELECT sum(ifnull(qty,0)) FROM Stock_register WHERE item_id=i.Id AND type='I'), 0)
                                               - ifnull((SELECT sum(ifnull(qty,0)) FROM Stock_register WHERE item_id=i.Id AND type='O'), 0)
                                           ) as CalculatedStock
                                    FROM Items i
                                    LEFT JOIN Item_groups ig ON i.group_id = ig.id
                                    LEFT JOIN Item_Category cat ON i.category_Id = cat.Id
                                    LEFT JOIN Item_rates r ON i.Id = r.item_Id
                                    WHERE ifnull(i.is_deleted, 0) = 0
                                    GROUP BY i.Id";
                                var dt = getDataTableMethod.Invoke(dbInstance, new object[] { sql }) as System.Data.DataTable;
                                if (dt != null && dt.Rows.Count > 0)
                                {
                                    foreach (System.Data.DataRow row in dt.Rows)
                                    {
                                        long localId = Convert.ToInt64(row["LocalItemId"]);
                                        // DBNull becomes 0, and negative stock is clamped, so a
                                        // computed -4 is sent as 0.
                                        decimal stockVal = Convert.ToDecimal(row["CalculatedStock"] == DBNull.Value ? 0 : row["CalculatedStock"]);
                                        if (stockVal < 0) stockVal = 0;

                                        products.Add(new
                                        {
                                            localItemId = localId,
                                            itemName = row["ItemName"]?.ToString() ?? "",
                                            barcode = row["Barcode"]?.ToString() ?? "",
                                            sku = row["Sku"]?.ToString() ?? "",
                                            category = row["Category"]?.ToString() ?? "General",
                                            stockQty = stockVal,
                                            mrp = Convert.ToDecimal(row["Mrp"] == DBNull.Value ? 0 : row["Mrp"]),
                                            sellingRate = Convert.ToDecimal(row["SellingRate"] == DBNull.Value ? 0 : row["SellingRate"]),
                                            hsnCode = row["HsnCode"]?.ToString() ?? "",
                                            isActive = true
                                        });
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            return products;
        }

        /// <summary>
        /// Reads godowns and locations for the location sync using the same three-source pattern as
        /// the catalog: service factory, data-access manager, then SQL, each only if the previous
        /// ones gave nothing. Every location is sent with isDefault and isActive set to true.
        /// Failures are swallowed, and an empty list is a valid result.
        /// </summary>
        private List<object> FetchAllLocationsFromInventoryPlus()
        {
            var locations = new List<object>();
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type serviceFactoryType = null;
                    try
                    {
                        serviceFactoryType = asm.GetType("InventoryPlus.Service.ServiceFactory") ?? 
                                             asm.GetType("InventoryPlus.Clients.Services.ServiceFactory") ?? 
                                             asm.GetType("InventoryPlus.ServiceFactory") ?? 
                                             asm.GetTypes().FirstOrDefault(t => t.Name == "ServiceFactory");
                    }
                    catch { }

                    if (serviceFactoryType != null)
                    {
                        // Service properties tried in this order; the first one that yields
                        // locations ends the search.
                        var svcNames = new[] { "Location", "Godown", "Branch", "Warehouse", "Store" };
                        foreach (var svcName in svcNames)
                        {
                            var svcProp = serviceFactoryType.GetProperty(svcName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            var svcInst = svcProp?.GetValue(null);
                            if (svcInst != null)
                            {
                                var svcType = svcInst.GetType();
                                var methods = svcType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                // Prefers the known method names without parameters, then any
                                // parameterless method whose name starts with GetAll, taking the
                                // first match in reflection order. A task result is waited on for
                                // up to 5 seconds.
                                var getAllMethod = methods.FirstOrDefault(m => (m.Name == "GetAll" || m.Name == "GetAllLocations" || m.Name == "GetAllGodowns" || m.Name == "GetAllBranches") && m.GetParameters().Length == 0)
                                                   ?? methods.FirstOrDefault(m => m.Name.StartsWith("GetAll") && m.GetParameters().Length == 0);

                                System.Collections.IEnumerable itemsColl = null;
                                if (getAllMethod != null)
                                {
                                    var res = getAllMethod.Invoke(svcInst, null);
                                    if (res is System.Threading.Tasks.Task task)
                                    {
                                        task.Wait(5000);
                                        itemsColl = task.GetType().GetProperty("Result")?.GetValue(task) as System.Collections.IEnumerable;
                                    }
                                    else
                                    {
                                        itemsColl = res as System.Collections.IEnumerable;
                                    }
                                }

                                if (itemsColl != null)
                                {
                                    foreach (var item in itemsColl)
                                    {
                                        if (item == null) continue;
                                        // Either casing of the id is accepted. A missing or
                                        // non-positive id skips the entry, as does a deleted flag.
                                        // Names fall back to "Location {id}", for example
                                        // "Location 3".
                                        long id = Convert.ToInt64(GetPropValue(item, "Id") ?? GetPropValue(item, "id") ?? 0);
                                        if (id <= 0) continue;

                                        bool isDel = Convert.ToBoolean(GetPropValue(item, "is_deleted") ?? GetPropValue(item, "IsDeleted") ?? false);
                                        if (isDel) continue;

                                        locations.Add(new
                                        {
                                            locationId = id,
                                            locationName = GetPropValue(item, "name")?.ToString() ?? GetPropValue(item, "Name")?.ToString() ?? "Location " + id,
                                            address = GetPropValue(item, "address")?.ToString() ?? GetPropValue(item, "Address")?.ToString() ?? "",
                                            isDefault = true,
                                            isActive = true
                                        });
                                    }
                                    if (locations.Count > 0) break;
                                }
                            }
                        }
                        if (locations.Count > 0) break;
                    }
                }
            }
            catch { }

            // --- FALLBACK 1: Direct DALManager `GetLocations` call ---
            if (locations.Count == 0)
            {
                try
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var dalMgrType = asm.GetType("InventoryPlus.Clients.Services.DALManager") ?? asm.GetType("InventoryPlus.Services.DALManager");
                        if (dalMgrType != null)
                        {
                            var dalInst = dalMgrType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                            if (dalInst != null)
                            {
                                // Method names tried in order. An overload taking one string gets
                                // a SQL text selecting non-deleted locations; otherwise the
                                // parameterless overload is called. A task result is waited on for
                                // up to 5 seconds.
                                var getMethods = new[] { "GetLocations", "GetGodowns", "GetBranches", "GetLocationsAsync", "GetGodownsAsync" };
                                foreach (var m in getMethods)
                                {
                                    var method = dalMgrType.GetMethod(m, new[] { typeof(string) }) ?? dalMgrType.GetMethod(m, Type.EmptyTypes);
                                    if (method != null)
                                    {
                                        var param = method.GetParameters().Length == 1 ? new object[] { "SELECT * FROM Locations WHERE ifnull(is_deleted,0)=0" } : null;
                                        var res = method.Invoke(dalInst, param);
                                        System.Collections.IEnumerable itemsColl = null;
                                        if (res is System.Threading.Tasks.Task task)
                                        {
                                            task.Wait(5000);
                                            itemsColl = task.GetType().GetProperty("Result")?.GetValue(task) as System.Collections.IEnumerable;
                                        }
                                        else
                                        {
                                            itemsColl = res as System.Collections.IEnumerable;
                                        }

                                        if (itemsColl != null)
                                        {
                                            foreach (var item in itemsColl)
                                            {
                                                if (item == null) continue;
                                                long id = Convert.ToInt64(GetPropValue(item, "Id") ?? GetPropValue(item, "id") ?? 0);
                                                if (id <= 0) continue;

                                                locations.Add(new
                                                {
                                                    locationId = id,
                                                    locationName = GetPropValue(item, "name")?.ToString() ?? GetPropValue(item, "Name")?.ToString() ?? "Location " + id,
                                                    address = GetPropValue(item, "address")?.ToString() ?? GetPropValue(item, "Address")?.ToString() ?? "",
                                                    isDefault = true,
                                                    isActive = true
                                                });
                                            }
                                            if (locations.Count > 0) break;
                                        }
                                    }
                                }
                                if (locations.Count > 0) break;
                            }
                        }
                    }
                }
                catch { }
            }

            // --- FALLBACK 2: Direct SQL query on Locations table ---
            if (locations.Count == 0)
            {
                try
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var dbHelperType = asm.GetType("InvPlusDBProvider.DBHelperInvPlus") ?? 
                                           asm.GetType("InventoryPlus.Clients.Library.DBHelper") ?? 
                                           asm.GetType("DBProvider.SQLite.DBHelperInvPlus") ?? 
                                           asm.GetType("DBProvider.SQLServer.DBHelperInvPlus");
                        if (dbHelperType != null)
                        {
                            var dbInstanceProp = dbHelperType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            var dbInstance = dbInstanceProp?.GetValue(null);
                            var getDataTableMethod = dbHelperType.GetMethod("GetDataTable", new[] { typeof(string) });
                            if (dbInstance != null && getDataTableMethod != null)
                            {
                                // Fixed query ordered by Id. Rows with a null or non-positive Id
                                // are skipped, and the first assembly whose helper returns rows
                                // ends the search.
                                string sql = "SELECT Id, name, IFNULL(address,'') as address FROM Locations WHERE IFNULL(is_deleted,0)=0 ORDER BY Id ASC";
                                var dt = getDataTableMethod.Invoke(dbInstance, new object[] { sql }) as System.Data.DataTable;
                                if (dt != null && dt.Rows.Count > 0)
                                {
                                    foreach (System.Data.DataRow r in dt.Rows)
                                    {
                                        long id = Convert.ToInt64(r["Id"] == DBNull.Value ? 0 : r["Id"]);
                                        if (id <= 0) continue;
                                        locations.Add(new
                                        {
                                            locationId = id,
                                            locationName = r["name"]?.ToString() ?? "Location " + id,
                                            address = r["address"]?.ToString() ?? "",
                                            isDefault = true,
                                            isActive = true
                                        });
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            return locations;
        }

        /// <summary>
        /// Returns (item id, stock, name) tuples for the forced resync, with stock never below 0. A
        /// null or empty id list means every item; otherwise only listed ids are returned, and ids
        /// that are not found produce no entry. The primary source is the inventory service with
        /// the same stock chain as the catalog, minus the item-property step, so an unresolved
        /// stock is 0. A single SQL query is used if that source yields nothing.
        /// </summary>
        private List<(long, decimal, string)> GetLiveStockForItems(List<long> itemIds)
        {
            var results = new List<(long, decimal, string)>();
            // A null set, rather than an empty one, is the all-items marker checked below.
            var idSet = (itemIds != null && itemIds.Count > 0) ? new HashSet<long>(itemIds) : null;

            object dalObj = null;
            System.Reflection.MethodInfo stockByQtyMethod = null;
            long globalBranchId = 1;

            try
            {
                foreach (var dalAsm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var dalMgrType = dalAsm.GetType("InventoryPlus.DALManager") ?? 
                                     dalAsm.GetType("InventoryPlus.Clients.Services.DALManager") ?? 
                                     dalAsm.GetType("InventoryPlus.Services.DALManager") ?? 
                                     dalAsm.GetTypes().FirstOrDefault(t => t.Name == "DALManager");
                    if (dalMgrType != null)
                    {
                        var instanceProp = dalMgrType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        dalObj = instanceProp?.GetValue(null);
                        if (dalObj != null)
                        {
                            stockByQtyMethod = dalMgrType.GetMethods().FirstOrDefault(m => m.Name == "GetStockByQty" && m.GetParameters().Length == 3);
                            break;
                        }
                    }
                }

                foreach (var gpAsm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var globalType = gpAsm.GetType("Business.Data.Common.GlobalProperty") ?? 
                                     gpAsm.GetType("InventoryPlus.Clients.GlobalProperty");
                    if (globalType != null)
                    {
                        var instProp = globalType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        var gpInstance = instProp?.GetValue(null);
                        if (gpInstance != null)
                        {
                            globalBranchId = Convert.ToInt64(globalType.GetProperty("BranchId")?.GetValue(gpInstance, null) ?? 1);
                            if (globalBranchId <= 0) globalBranchId = 1;
                            break;
                        }
                    }
                }
            }
            catch { }

            // PRIMARY ATTEMPT: Query InventoryPlus native ServiceFactory.Inventory.GetAllItems()
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type serviceFactoryType = null;
                    try
                    {
                        serviceFactoryType = asm.GetType("InventoryPlus.Service.ServiceFactory") ?? 
                                             asm.GetType("InventoryPlus.Clients.Services.ServiceFactory") ?? 
                                             asm.GetType("InventoryPlus.ServiceFactory") ?? 
                                             asm.GetTypes().FirstOrDefault(t => t.Name == "ServiceFactory");
                    }
                    catch { }

                    if (serviceFactoryType != null)
                    {
                        // When no Inventory property exists, any static property whose name
                        // contains "Item", ignoring case, is used.
                        var invProp = serviceFactoryType.GetProperty("Inventory", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                                      ?? serviceFactoryType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                                      .FirstOrDefault(p => p.Name.IndexOf("Item", StringComparison.OrdinalIgnoreCase) >= 0);
                        var invService = invProp?.GetValue(null);

                        if (invService != null)
                        {
                            var methods = invService.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            // Accepts either overload. A returned task is waited on for up to 10
                            // seconds; otherwise the result is used directly.
                            var getAllItemsMethod = methods.FirstOrDefault(m => m.Name == "GetAllItems" && m.GetParameters().Length <= 1);

                            if (getAllItemsMethod != null)
                            {
                                object[] invokeParams = getAllItemsMethod.GetParameters().Length == 1 ? new object[] { true } : null;
                                System.Collections.IEnumerable items = null;
                                
                                var resObj = getAllItemsMethod.Invoke(invService, invokeParams);
                                if (resObj is System.Threading.Tasks.Task task)
                                {
                                    task.Wait(10000);
                                    var resultProp = task.GetType().GetProperty("Result");
                                    items = resultProp?.GetValue(task) as System.Collections.IEnumerable;
                                }
                                else
                                {
                                    items = resObj as System.Collections.IEnumerable;
                                }

                                if (items != null)
                                {
                                    foreach (var item in items)
                                    {
                                        if (item == null) continue;

                                        long itemId = Convert.ToInt64(GetPropValue(item, "Id") ?? 0);
                                        if (itemId <= 0) continue;
                                        // The filter runs after fetching the full item list, so
                                        // even a single id costs a full fetch.
                                        if (idSet != null && !idSet.Contains(itemId)) continue;

                                        decimal stock = 0;
                                        bool stockFound = false;

                                        if (dalObj != null && stockByQtyMethod != null)
                                        {
                                            try
                                            {
                                                var resObj2 = stockByQtyMethod.Invoke(dalObj, new object[] { globalBranchId, item, "ALL" });
                                                if (resObj2 != null)
                                                {
                                                    stock = Convert.ToDecimal(resObj2);
                                                    stockFound = true;
                                                }
                                            }
                                            catch { }

                                            if (!stockFound)
                                            {
                                                try
                                                {
                                                    var resObj2b = stockByQtyMethod.Invoke(dalObj, new object[] { globalBranchId, item, "" });
                                                    if (resObj2b != null)
                                                    {
                                                        stock = Convert.ToDecimal(resObj2b);
                                                        stockFound = true;
                                                    }
                                                }
                                                catch { }
                                            }
                                        }

                                        if (!stockFound)
                                        {
                                            try
                                            {
                                                foreach (var dbAsm in AppDomain.CurrentDomain.GetAssemblies())
                                                {
                                                    var dbHelperType = dbAsm.GetType("InvPlusDBProvider.DBHelperInvPlus") ?? 
                                                                       dbAsm.GetType("InventoryPlus.Clients.Library.DBHelper") ?? 
                                                                       dbAsm.GetType("DBProvider.SQLite.DBHelperInvPlus");
                                                    if (dbHelperType != null)
                                                    {
                                                        var dbInstanceProp = dbHelperType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                                                        var dbInstance = dbInstanceProp?.GetValue(null);
                                                        var getDataTableMethod = dbHelperType.GetMethod("GetDataTable", new[] { typeof(string) });
                                                        if (dbInstance != null && getDataTableMethod != null)
                                                        {
                                                            string q = $@"
                                                                SELECT (
                                                                    ifnull((SELECT sum(ifnull(qty,0)) FROM purchase_Invoice WHERE item_id={itemId} AND type IN ('O','P')), 0)
                                                                    - ifnull((SELECT sum(ifnull(qty,0)) FROM purchase_Invoice WHERE item_id={itemId} AND type='R'), 0)
                                                                    - ifnull((SELECT sum(ifnull(qty,0)) FROM sales_Invoice WHERE item_id={itemId} AND type='S'), 0)
                                                                    + ifnull((SELECT sum(ifnull(qty,0)) FROM sales_Invoice WHERE item_id={itemId} AND type='C'), 0)
                                                                    + ifnull((SELECT sum(ifnull(qty,0)) FROM Stock_register WHERE item_id={itemId} AND type='I'), 0)
                                                                    - ifnull((SELECT sum(ifnull(qty,0)) FROM Stock_register WHERE item_id={itemId} AND type='O'), 0)
                                                                ) as CalculatedStock";
                                                            var dt = getDataTableMethod.Invoke(dbInstance, new object[] { q }) as System.Data.DataTable;
                                                            if (dt != null && dt.Rows.Count > 0 && dt.Rows[0][0] != DBNull.Value)
                                                            {
                                                                stock = Convert.ToDecimal(dt.Rows[0][0]);
                                                                stockFound = true;
                                                            }
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            catch { }
                                        }

                                        string name = GetPropValue(item, "name")?.ToString() ?? "";
                                        // Clamped to 0, so a computed -3 is reported as 0.
                                        results.Add((itemId, Math.Max(0, stock), name));
                                    }
                                }
                            }

                            // Stops at the first assembly that produced results. If the filter
                            // matched nothing here, the SQL fallback below is tried.
                            if (results.Count > 0) break;
                        }
                    }
                }
            }
            catch { }

            // FALLBACK ATTEMPT: Direct SQL query
            if (results.Count == 0)
            {
                try
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var dbHelperType = asm.GetType("InvPlusDBProvider.DBHelperInvPlus") ?? 
                                           asm.GetType("InventoryPlus.Clients.Library.DBHelper") ?? 
                                           asm.GetType("DBProvider.SQLite.DBHelperInvPlus") ?? 
                                           asm.GetType("DBProvider.SQLServer.DBHelperInvPlus");
                        if (dbHelperType != null)
                        {
                            var dbInstanceProp = dbHelperType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            var dbInstance = dbInstanceProp?.GetValue(null);
                            var getDataTableMethod = dbHelperType.GetMethod("GetDataTable", new[] { typeof(string) });
                            if (dbInstance != null && getDataTableMethod != null)
                            {
                                // Built from the parsed long ids, so ids 5 and 12 give "AND i.Id
                                // IN (5,12)". Without ids, every non-deleted item is selected.
                                string idFilter = idSet != null && idSet.Count > 0
                                    ? "WHERE ifnull(i.is_deleted,0)=0 AND i.Id IN (" + string.Join(",", idSet) + ")"
                                    : "WHERE ifnull(i.is_deleted,0)=0";
                                string sql = $@"
                                    SELECT i.Id as LocalItemId, i.name as ItemName,
                                        (
                                            ifnull((SELECT sum(ifnull(qty,0)) FROM purchase_Invoice WHERE item_id=i.Id AND type IN ('O','P')), 0)
                                            - ifnull((SELECT sum(ifnull(qty,0)) FROM purchase_Invoice WHERE item_id=i.Id AND type='R'), 0)
                                            - ifnull((SELECT sum(ifnull(qty,0)) FROM sales_Invoice WHERE item_id=i.Id AND type='S'), 0)
                                            + ifnull((SELECT sum(ifnull(qty,0)) FROM sales_Invoice WHERE item_id=i.Id AND type='C'), 0)
                                            + ifnull((SELECT sum(ifnull(qty,0)) FROM Stock_register WHERE item_id=i.Id AND type='I'), 0)
                                            - ifnull((SELECT sum(ifnull(qty,0)) FROM Stock_register WHERE item_id=i.Id AND type='O'), 0)
                                        ) as CalculatedStock
                                    FROM Items i
                                    {idFilter}
                                    GROUP BY i.Id";
                                var dt = getDataTableMethod.Invoke(dbInstance, new object[] { sql }) as System.Data.DataTable;
                                if (dt != null && dt.Rows.Count > 0)
                                {
                                    foreach (System.Data.DataRow r in dt.Rows)
                                    {
                                        long id = Convert.ToInt64(r["LocalItemId"]);
                                        decimal stock = Math.Max(0, Convert.ToDecimal(r["CalculatedStock"] == DBNull.Value ? 0 : r["CalculatedStock"]));
                                        string nm = r["ItemName"]?.ToString() ?? "";
                                        results.Add((id, stock, nm));
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            return results;
        }

        /// <summary>
        /// Instance wrapper that lets the message handler call the static implementation.
        /// </summary>
        private async Task<string> CreateNativeMaterialOutAsync(string orderId, string orderNumber, string orderDate, string channel, string carrier, string trackingNo, JArray items)
        {
            return await CreateNativeMaterialOutStaticAsync(orderId, orderNumber, orderDate, channel, carrier, trackingNo, items);
        }

        /// <summary>
        /// Creates, or finds, the native outward stock document for one marketplace order and
        /// returns its reference as "MO-" plus the saved ref number. It first looks for a document
        /// already made for the same order number and date and returns that one, so repeated calls
        /// for an order give the same reference. Otherwise it builds a header and one ledger line
        /// per resolvable order item and saves through the view model. Exceptions are logged and
        /// rethrown to the caller.
        /// </summary>
        public static async Task<string> CreateNativeMaterialOutStaticAsync(string orderId, string orderNumber, string orderDate, string channel, string carrier, string trackingNo, JArray items)
        {
            // The view-model work runs on the application's dispatcher thread. From any other
            // thread the method re-enters itself there, and Unwrap turns the dispatched
            // Task<Task<string>> into the inner result. On the UI thread, or with no application
            // object, it runs in place.
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                return await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    return await CreateNativeMaterialOutStaticAsync(orderId, orderNumber, orderDate, channel, carrier, trackingNo, items);
                }).Task.Unwrap().ConfigureAwait(false);
            }

            LogDebug($"[CreateNativeMaterialOutStaticAsync] Starting for Order #{orderNumber} (Channel: {channel})");

            try
            {
                // 1. Check if an existing Material Out was already created for this marketplace order
                try
                {
                    // Looks up an existing document by order number and date. A failure here is
                    // logged and treated as no existing document, so creation goes ahead.
                    var existingHeader = InventoryPlus.ViewModel.MaterialMovementViewModel.GetMaterialOutByOrderNumber(orderNumber, orderDate);
                    if (existingHeader != null && !string.IsNullOrWhiteSpace(existingHeader.ref_no))
                    {
                        string existingMoRef = $"MO-{existingHeader.ref_no}";
                        LogDebug($"[CreateNativeMaterialOutStaticAsync] Order #{orderNumber} already has Material Out #{existingMoRef} (fld1/fld2 checked)");
                        return existingMoRef;
                    }
                }
                catch (Exception exCheck)
                {
                    LogDebug($"[CreateNativeMaterialOutStaticAsync] Check existing MO exception: {exCheck.Message}");
                }

                // 2. Create Material Out header + ledger lines
                var vm = new InventoryPlus.ViewModel.MaterialMovementViewModel();
                // The value 6 is used for the view model type, the header's ledger type and every
                // line's ledger type. SuppressPrint keeps the save from opening a print preview
                // while running unattended.
                vm.IsNew = true;
                vm.SuppressPrint = true; // Suppress interactive Print Preview dialog during offline marketplace sync
                vm.MaterialMovementType = 6; // Material Out type

                var header = new Business.Data.Stock_register_header();
                header.ledger_type = 6;
                header.material_movement_type = "O"; // Online Order Dispatch
                header.ref_dt = DateTime.Now;
                // The extra fields carry the order number, order date (current time when blank),
                // channel, carrier ("Marketplace Dispatch" when blank) and tracking number. The
                // first two are the same values passed to the existing-document lookup above.
                header.fld1 = orderNumber;
                header.fld2 = !string.IsNullOrWhiteSpace(orderDate) ? orderDate : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                header.fld3 = channel; // Scalable marketplace channel name
                header.fld4 = !string.IsNullOrWhiteSpace(carrier) ? carrier : "Marketplace Dispatch";
                header.fld5 = trackingNo ?? "";

                // Assign Cash Customer/Default Party
                if (vm.CustomerColl != null && vm.CustomerColl.Count > 0)
                {
                    // Party choice: a customer with code "1000" or a name containing CASH,
                    // otherwise the first customer. With no customers loaded, the head id is 1.
                    var cashHead = vm.CustomerColl
                        .FirstOrDefault(c => (c.cust_code != null && c.cust_code.Trim() == "1000") || 
                                             (c.name != null && c.name.ToUpper().Contains("CASH")));
                    if (cashHead != null)
                    {
                        header.head_id = cashHead.Head_Id;
                    }
                    else
                    {
                        header.head_id = vm.CustomerColl.First().Head_Id;
                    }
                }
                else
                {
                    header.head_id = 1L;
                }

                vm.SelectedStockheader = header;
                // A fresh ledger collection, so each call saves only the lines built below.
                vm.StockLedger = new System.Collections.ObjectModel.ObservableCollection<Business.Data.Stock_Register_Ledger>();

                if (items != null && items.Count > 0)
                {
                    foreach (var itm in items)
                    {
                        // Extract sku/barcode/name
                        long itemId = 0;
                        // Item id keys are tried in this order. A non-numeric value leaves the id
                        // at 0, which triggers matching by barcode, SKU or name below.
                        var idToken = itm["localItemId"] ?? itm["LocalItemId"] ?? itm["itemId"] ?? itm["ItemId"] ?? itm["Item_Id"] ?? itm["id"];
                        if (idToken != null)
                        {
                            long.TryParse(idToken.ToString(), out itemId);
                        }

                        string sku = itm["sku"]?.ToString() ?? itm["Sku"]?.ToString() ?? itm["channelSku"]?.ToString() ?? "";
                        string barcode = itm["barcode"]?.ToString() ?? itm["Barcode"]?.ToString() ?? "";
                        string itemName = itm["title"]?.ToString() ?? itm["name"]?.ToString() ?? itm["itemName"]?.ToString() ?? "";

                        // Fallback exact lookup if ItemId is not directly provided
                        if (itemId <= 0)
                        {
                            try
                            {
                                // Loads the full item list once for each unresolved line. The
                                // predicate ORs a barcode test, SKU tests against code, name, Id
                                // or "ITEM-{Id}", and name tests against name or code, all
                                // ignoring case. The first item in list order that passes any test
                                // wins, not the closest match. For example, SKU "item-42" matches
                                // item 42 through the form produced by the catalog push.
                                var allItems = InventoryPlus.Service.ServiceFactory.Inventory.GetAllItems(false);
                                if (allItems != null)
                                {
                                    var matchedItem = allItems.FirstOrDefault(i =>
                                        (!string.IsNullOrWhiteSpace(barcode) && string.Equals(i.barcode, barcode, StringComparison.OrdinalIgnoreCase)) ||
                                        (!string.IsNullOrWhiteSpace(sku) && (
                                            string.Equals(i.code, sku, StringComparison.OrdinalIgnoreCase) || 
                                            string.Equals(i.name, sku, StringComparison.OrdinalIgnoreCase) ||
                                            string.Equals(i.Id.ToString(), sku, StringComparison.OrdinalIgnoreCase) ||
                                            string.Equals("ITEM-" + i.Id.ToString(), sku, StringComparison.OrdinalIgnoreCase)
                                        )) ||
                                        (!string.IsNullOrWhiteSpace(itemName) && (
                                            string.Equals(i.name, itemName, StringComparison.OrdinalIgnoreCase) ||
                                            string.Equals(i.code, itemName, StringComparison.OrdinalIgnoreCase)
                                        ))
                                    );
                                    if (matchedItem != null)
                                        itemId = matchedItem.Id;
                                }
                            }
                            catch (Exception exMatch)
                            {
                                LogDebug($"[CreateNativeMaterialOutStaticAsync] Item resolution exception: {exMatch.Message}");
                            }
                        }

                        // Quantity defaults to 1. A failed parse sets it to 0, and zero or
                        // negative values are then raised to 1, so "abc" and "-2" both give 1.
                        decimal qty = 1;
                        var qtyToken = itm["quantity"] ?? itm["qty"] ?? itm["Qty"] ?? itm["Quantity"];
                        if (qtyToken != null) decimal.TryParse(qtyToken.ToString(), out qty);
                        if (qty <= 0) qty = 1;

                        // Rate defaults to 0. Mrp defaults to the rate, but an mrp that is present
                        // and fails to parse becomes 0.
                        decimal rate = 0;
                        var rateToken = itm["rate"] ?? itm["unitPrice"] ?? itm["Price"] ?? itm["price"];
                        if (rateToken != null) decimal.TryParse(rateToken.ToString(), out rate);

                        decimal mrp = rate;
                        var mrpToken = itm["mrp"] ?? itm["Mrp"];
                        if (mrpToken != null) decimal.TryParse(mrpToken.ToString(), out mrp);

                        // Lines whose item cannot be resolved are only logged. The document is
                        // still saved with the remaining lines, or with none.
                        if (itemId > 0)
                        {
                            // Quantity, verified quantity and stock quantity all take the ordered
                            // amount, and amount is rate times quantity, so 3 units at 120 give
                            // 360. The location is fixed at 1, and the unit falls back to 1 when
                            // the item has none or was not found.
                            var selectedItem = InventoryPlus.Service.ServiceFactory.Inventory.GetItemById(itemId);
                            var ledger = new Business.Data.Stock_Register_Ledger();
                            ledger.Item_Id = itemId;
                            ledger.item = selectedItem;
                            ledger.item_name = selectedItem != null ? selectedItem.name : (itemName ?? $"Item #{itemId}");
                            ledger.type = "O"; // Outward
                            ledger.ledger_type = 6;
                            ledger.qty = qty;
                            ledger.qty_verified = qty;
                            ledger.stock_qty = qty;
                            ledger.rate = rate;
                            ledger.mrp = mrp;
                            ledger.amount = rate * qty;
                            ledger.Loc_Id = 1L;
                            ledger.uom = selectedItem != null && selectedItem.unit > 0 ? selectedItem.unit : 1L;
                            ledger.gby = 1;
                            ledger.ref_dt = header.ref_dt;
                            vm.StockLedger.Add(ledger);

                            LogDebug($"[CreateNativeMaterialOutStaticAsync] Added line item: ItemId {itemId} ('{ledger.item_name}'), Qty: {qty}, Rate: {rate}");
                        }
                        else
                        {
                            LogDebug($"[CreateNativeMaterialOutStaticAsync] Warning: Could not resolve ItemId for order line '{itemName}' (SKU: '{sku}', Barcode: '{barcode}')");
                        }
                    }
                }

                // Save Material Out
                await vm.SaveMaterialOut(1).ConfigureAwait(false);

                // The ref number is read after the save; a null header yields "MO-0".
                string savedRefNo = vm.SelectedStockheader != null ? vm.SelectedStockheader.ref_no : "0";
                string moRefStr = $"MO-{savedRefNo}";
                LogDebug($"[CreateNativeMaterialOutStaticAsync] Successfully saved Material Out #{moRefStr} for Order #{orderNumber}");

                return moRefStr;
            }
            catch (Exception ex)
            {
                LogDebug($"[CreateNativeMaterialOutStaticAsync] Exception: {ex}");
                // Rethrown so the message handler can alert the page and the pending sync stops
                // its run.
                throw;
            }
        }

        /// <summary>
        /// Pulls the orders the service marks as pending and, one at a time in response order,
        /// creates a native document, links it back, then notifies and chimes according to the
        /// static flags. The single catch sits outside the loop, so an exception for one order,
        /// including from document creation, ends the run and leaves later orders for a future
        /// sync. Errors are logged, never thrown.
        /// </summary>
        public static async Task SyncPendingOfflineOrdersStaticAsync()
        {
            try
            {
                var response = await OmnichannelApiClient.GetAsync("http://localhost:9122/api/v1/omnichannel/orders/pending-sync");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var orders = Newtonsoft.Json.Linq.JArray.Parse(json);
                    if (orders != null && orders.Count > 0)
                    {
                        foreach (var orderObj in orders)
                        {
                            // The id used in the link path prefers the channel order id and falls
                            // back to the order number.
                            string orderId = orderObj["channelOrderId"]?.ToString() ?? orderObj["orderNumber"]?.ToString() ?? "";
                            string orderNumber = orderObj["orderNumber"]?.ToString() ?? "";
                            string orderDate = orderObj["orderDate"]?.ToString() ?? "";
                            string channel = orderObj["channelName"]?.ToString() ?? "Marketplace";
                            string carrier = orderObj["carrierName"]?.ToString() ?? "Marketplace Fulfillment";
                            string trackingNo = orderObj["trackingNumber"]?.ToString() ?? "";
                            var items = orderObj["items"] as JArray;

                            // Orders with neither id are skipped before any document is created.
                            if (string.IsNullOrWhiteSpace(orderId)) continue;

                            // For an order that already has a document, this returns the existing
                            // reference instead of creating another.
                            string moRef = await CreateNativeMaterialOutStaticAsync(orderId, orderNumber, orderDate, channel, carrier, trackingNo, items);

                            var linkPayload = new
                            {
                                materialOutId = moRef,
                                dispatchPartner = carrier,
                                trackingNumber = trackingNo
                            };
                            var linkJson = Newtonsoft.Json.JsonConvert.SerializeObject(linkPayload);
                            // The link status is not inspected here.
                            await OmnichannelApiClient.PostJsonAsync($"http://localhost:9122/api/v1/omnichannel/orders/{orderId}/link-material-out", linkJson);

                            if (IsNotifyEnabled)
                            {
                                int itemCount = items?.Count ?? 1;
                                TaskbarNotifier.ShowNotification("Marketplace Hub - New Order",
                                    $"Order #{orderNumber} received from {channel} ({itemCount} item{(itemCount>1?"s":"")}). Material Out #{moRef} generated.",
                                    System.Windows.Forms.ToolTipIcon.Info, 4000);
                            }
                            if (IsSoundEnabled)
                            {
                                // Failure to play the sound is ignored.
                                try { System.Media.SystemSounds.Asterisk.Play(); } catch {}
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[SyncPendingOfflineOrdersStaticAsync] Error: {ex}");
            }
        }

        /// <summary>
        /// Flips the shared sound flag and updates the button, falling back to a lookup by name
        /// when the sender is not a Button. Turning sound on plays the chime once as feedback.
        /// </summary>
        private void BtnToggleSound_Click(object sender, RoutedEventArgs e)
        {
            IsSoundEnabled = !IsSoundEnabled;
            var btn = sender as Button ?? this.FindName("btnToggleSound") as Button;
            if (btn != null)
            {
                btn.Content = IsSoundEnabled ? "🔔 Sound: ON" : "🔕 Sound: OFF";
                btn.Background = IsSoundEnabled
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"))
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#475569"));
            }

            if (IsSoundEnabled)
            {
                try { System.Media.SystemSounds.Asterisk.Play(); } catch {}
            }
        }

        /// <summary>
        /// Same pattern for notifications. Turning them on shows a short confirmation balloon.
        /// </summary>
        private void BtnToggleNotify_Click(object sender, RoutedEventArgs e)
        {
            IsNotifyEnabled = !IsNotifyEnabled;
            var btn = sender as Button ?? this.FindName("btnToggleNotify") as Button;
            if (btn != null)
            {
                btn.Content = IsNotifyEnabled ? "💬 Notify: ON" : "🔕 Notify: OFF";
                btn.Background = IsNotifyEnabled
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"))
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#475569"));
            }

            if (IsNotifyEnabled)
            {
                TaskbarNotifier.ShowNotification("Marketplace Hub",
                    "Windows taskbar notifications enabled.",
                    System.Windows.Forms.ToolTipIcon.Info, 2000);
            }
        }

        /// <summary>
        /// Instance entry point used after load: runs the static sync, then asks the page to
        /// refresh orders, status and products.
        /// </summary>
        private async Task SyncPendingOfflineOrdersAsync()
        {
            await SyncPendingOfflineOrdersStaticAsync();

            // Refresh WebView dashboard UI. This runs on a thread-pool thread, and WebView2 may be
            // used only on the UI thread, so the refresh is marshalled to the dispatcher.
            await this.Dispatcher.InvokeAsync(async () =>
            {
                if (webView?.CoreWebView2 != null)
                {
                    await webView.CoreWebView2.ExecuteScriptAsync(@"
                        if (window.fetchOrders) window.fetchOrders();
                        if (window.fetchStatus) window.fetchStatus();
                        if (window.fetchMasterProducts) window.fetchMasterProducts();
                    ");
                }
            });
        }

        /// <summary>
        /// Appends a timestamped line to a plugin log under the user's local application-data
        /// folder, creating the folder on first use. It is called from UI and pool threads alike.
        /// Any I/O failure is swallowed, so logging cannot throw into its caller.
        /// </summary>
        public static void LogDebug(string msg)
        {
            try
            {
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InventoryPlus", "Logs");
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
                string logFile = Path.Combine(logDir, "OmnichannelSyncPlugin.log");
                File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {msg}\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Reads a public instance property by name, ignoring case. It returns null when the object
        /// is null, the property is missing or reading it throws. If a type has two properties
        /// whose names differ only by case, the case-insensitive lookup throws an ambiguity error
        /// and this returns null.
        /// </summary>
        private static object GetPropValue(object obj, string propName)
        {
            if (obj == null) return null;
            try
            {
                var pi = obj.GetType().GetProperty(propName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                return pi != null ? pi.GetValue(obj, null) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reloads the current page, or runs full initialization when the browser was never
        /// created. Reload keeps the current URL, so theme and country are not recomputed.
        /// </summary>
        private void BtnReload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (webView?.CoreWebView2 != null)
                {
                    webView.Reload();
                }
                else
                {
                    // Discarded task: InitializeWebViewAsync catches its own errors and reports
                    // them in txtStatus.
                    _ = InitializeWebViewAsync();
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the plain dashboard address in the default browser through the shell, without
        /// theme or country values.
        /// </summary>
        private void BtnOpenBrowser_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = DashboardUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open browser: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Re-probes the service. On success it shows the connected state and navigates to a
        /// freshly computed URL, or initializes the browser if it does not exist yet. On failure it
        /// re-themes and shows the offline panel.
        /// </summary>
        private async void BtnRetryConnection_Click(object sender, RoutedEventArgs e)
        {
            txtStatus.Text = "Connecting...";
            bool isHealthy = await CheckServiceAgentHealthAsync();
            if (isHealthy)
            {
                pnlOfflineError.Visibility = Visibility.Collapsed;
                txtStatus.Text = "● Marketplace Connected";
                borderStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#064E3B"));
                txtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
                if (webView?.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Navigate(GetDashboardUrl());
                }
                else
                {
                    await InitializeWebViewAsync();
                }
            }
            else
            {
                ApplyThemeToOfflinePanel();
                pnlOfflineError.Visibility = Visibility.Visible;
                txtStatus.Text = "● Sync Service Offline";
                borderStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7F1D1D"));
                txtStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
            }
        }

        /// <summary>
        /// Looks for the service executable in a fixed list of candidate paths, beside the
        /// application and in install folders, and starts the first one that exists with its own
        /// folder as working directory. After 2.5 seconds it runs the retry handler to re-probe.
        /// </summary>
        private async void BtnStartServiceAgent_Click(object sender, RoutedEventArgs e)
        {
            txtStatus.Text = "Starting Service...";
            try
            {
                string[] potentialPaths = new[]
                {
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceAgent.exe"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceAgent", "ServiceAgent.exe"),
                    @"D:\Software Developements\InventoryPlus\ServiceAgent\bin\Publish\ServiceAgent.exe",
                    @"D:\Software Developements\InventoryPlus\ServiceAgent\bin\Release\net10.0\ServiceAgent.exe",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "InventoryPlus", "ServiceAgent.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "InventoryPlus", "ServiceAgent.exe")
                };

                string foundPath = potentialPaths.FirstOrDefault(p => File.Exists(p));
                if (!string.IsNullOrEmpty(foundPath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = foundPath,
                        WorkingDirectory = Path.GetDirectoryName(foundPath),
                        UseShellExecute = true
                    });
                    // Gives the new process time to start before the health probe. If it is
                    // slower, the probe shows the offline panel and the user can retry.
                    await Task.Delay(2500);
                    // The retry handler is async void, so this call returns at its first await and
                    // is not awaited here.
                    BtnRetryConnection_Click(sender, e);
                }
                else
                {
                    MessageBox.Show("Could not find the synchronization service program.\n\nPlease verify your InventoryPlus installation.", "Sync Service Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error starting the sync service:\n" + ex.Message, "Start Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
