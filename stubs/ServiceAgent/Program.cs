// A small working replacement for the local marketplace-sync service on http://localhost:9122,
// which cannot be had here. It keeps items, locations and orders in memory, with only the routes
// that the plug-in calls. The marketplaces are out of reach, so the orders come from a JSON file
// named on the command line.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

const string Api = "/api/v1/omnichannel";
var items = new SortedDictionary<long, Product>();
var locations = new List<Location>();
var orders = args.Length > 0 ? JsonNode.Parse(File.ReadAllText(args[0]))!.AsArray() : new JsonArray();

var app = WebApplication.CreateBuilder().Build();

app.Use(async (context, next) =>
{
    var path = context.Request.Path;
    if (path.StartsWithSegments(Api) && path != Api + "/auth/generate-token" && !context.Request.Headers.ContainsKey("X-Omnichannel-Key"))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapGet(Api + "/auth/generate-token", () => Results.Ok(new { token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) }));

app.MapPost(Api + "/stock/notify-delta", (StockNotice notice) =>
{
    lock (items)
    {
        if (!items.TryGetValue(notice.ItemId, out var item))
        {
            items[notice.ItemId] = item = new Product { LocalItemId = notice.ItemId };
        }
        // Only a post that names the item carries its metadata; a bare stock change keeps it.
        if (!string.IsNullOrEmpty(notice.ItemName))
        {
            item.ItemName = notice.ItemName;
            item.Barcode = notice.Barcode ?? "";
            item.Sku = notice.Sku ?? "";
            item.Category = notice.Category ?? "";
            item.Mrp = notice.Mrp;
            item.SellingRate = notice.SellingRate;
            item.HsnCode = notice.HsnCode ?? "";
        }
        item.StockQty = notice.IsDelta ? item.StockQty + notice.DeltaQty : notice.Stock;
        return Results.Ok(new { itemId = item.LocalItemId, stock = item.StockQty });
    }
});

app.MapPost(Api + "/inventoryplus/push-catalog", (Catalog catalog) =>
{
    lock (items)
    {
        if (catalog.ClearExisting) items.Clear();
        foreach (var product in catalog.Products ?? new List<Product>()) items[product.LocalItemId] = product;
        return Results.Ok(new { count = items.Count });
    }
});

app.MapPost(Api + "/locations/sync", (List<Location> synced) =>
{
    lock (locations)
    {
        locations.Clear();
        locations.AddRange(synced);
        return Results.Ok(new { count = locations.Count });
    }
});

app.MapGet(Api + "/orders/pending-sync", () =>
{
    lock (orders) return Results.Text(new JsonArray(orders.Where(o => o!["materialOutId"] == null).Select(o => o!.DeepClone()).ToArray()).ToJsonString(), "application/json");
});

app.MapPost(Api + "/orders/{orderId}/link-material-out", (string orderId, MaterialOutLink link) =>
{
    lock (orders)
    {
        var order = orders.FirstOrDefault(o => (string?)o!["channelOrderId"] == orderId)
                    ?? orders.FirstOrDefault(o => (string?)o!["orderNumber"] == orderId);
        if (order == null) return Results.NotFound();
        order["materialOutId"] = link.MaterialOutId;
        order["dispatchPartner"] = link.DispatchPartner;
        order["trackingNumber"] = link.TrackingNumber;
        return Results.Ok(new { orderId, link.MaterialOutId });
    }
});

IResult HubPage()
{
    var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Marketplace Hub</title></head><body><h1>Marketplace Hub</h1>");
    void Table(string title, string[] headings, IEnumerable<object?[]> rows)
    {
        html.Append($"<h2>{title}</h2><table border=\"1\"><tr>").Append(string.Concat(headings.Select(h => $"<th>{h}</th>"))).Append("</tr>");
        foreach (var row in rows) html.Append("<tr>").Append(string.Concat(row.Select(v => $"<td>{WebUtility.HtmlEncode(v?.ToString())}</td>"))).Append("</tr>");
        html.Append("</table>");
    }
    lock (items) Table("Items", new[] { "Id", "Name", "SKU", "Barcode", "Category", "MRP", "Rate", "Stock" },
        items.Values.Select(i => new object?[] { i.LocalItemId, i.ItemName, i.Sku, i.Barcode, i.Category, i.Mrp, i.SellingRate, i.StockQty }).ToList());
    lock (locations) Table("Locations", new[] { "Id", "Name", "Address" },
        locations.Select(l => new object?[] { l.LocationId, l.LocationName, l.Address }).ToList());
    lock (orders) Table("Orders", new[] { "Order", "Channel", "Date", "Material Out", "Dispatch", "Tracking" },
        orders.Select(o => new object?[] { o!["orderNumber"], o["channelName"], o["orderDate"], o["materialOutId"] ?? "pending", o["dispatchPartner"], o["trackingNumber"] }).ToList());
    return Results.Content(html.Append("</body></html>").ToString(), "text/html");
}

app.MapGet("/omnichannel", HubPage);
app.MapGet("/omnichannel/index.html", HubPage);

app.Run("http://localhost:9122");

record StockNotice(long ItemId, string? ItemName, string? Barcode, string? Sku, string? Category, decimal Stock, decimal Mrp, decimal SellingRate, string? HsnCode, decimal DeltaQty, bool IsDelta);

record Catalog(List<Product>? Products, bool ClearExisting);

record Location(long LocationId, string? LocationName, string? Address);

record MaterialOutLink(string? MaterialOutId, string? DispatchPartner, string? TrackingNumber);

class Product
{
    public long LocalItemId { get; set; }
    public string ItemName { get; set; } = "";
    public string Barcode { get; set; } = "";
    public string Sku { get; set; } = "";
    public string Category { get; set; } = "";
    public decimal StockQty { get; set; }
    public decimal Mrp { get; set; }
    public decimal SellingRate { get; set; }
    public string HsnCode { get; set; } = "";
}
