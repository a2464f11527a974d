/*
 * Runs the composed plug-in against host-style event dictionaries and checks the stock posts that
 * the shared ServiceAgentListener captures. Each test builds an event with Event and Line, passes
 * it to Func, and then calls Expect with the item ids that should have been posted. Expect fails
 * on a missing post and also on an extra one, so a test that expects nothing still checks that
 * nothing was sent. Tests run one at a time, because the listener file turns off parallel runs, so
 * posts from one test cannot reach another test's Expect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InventoryPlusPlugIn;
using Xunit;

namespace OmnichannelSync.Tests
{
    /// <summary>
    /// xUnit creates one ServiceAgentListener for every test in this class, so port 9122 is bound
    /// once and the plug-in is composed once.
    /// </summary>
    public class OmnichannelSyncPluginTests : IClassFixture<ServiceAgentListener>
    {
        private readonly ServiceAgentListener _service;

        public OmnichannelSyncPluginTests(ServiceAgentListener service)
        {
            _service = service;
        }

        /// <summary>
        /// Pairs alternate key and value: Line("item_id", 7L, "qty", 3) gives {item_id: 7, qty: 3}.
        /// A repeated key keeps its last value. An odd count makes pairs[i + 1] run past the end
        /// and throw.
        /// </summary>
        private static Dictionary<string, object> Line(params object[] pairs)
        {
            var line = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) line[(string)pairs[i]] = pairs[i + 1];
            return line;
        }

        /// <summary>
        /// The lines go under listKey as an object array, so each test can choose which list name
        /// ("BillDetails", "Items", "StockDetails") the action is read from.
        /// </summary>
        private static Dictionary<string, object> Event(string action, string listKey, params Dictionary<string, object>[] lines)
        {
            return new Dictionary<string, object> { ["Action"] = action, [listKey] = lines.Cast<object>().ToArray() };
        }

        [Fact]
        public void Export_IsComposedWithItsNameToolTypeAndIcon()
        {
            Assert.Equal("Marketplace Hub", _service.Plugin.Name);
            Assert.Equal(PluginType.DESKTOP_TOOLS, Assert.Single(_service.Plugin.Extention));
            byte[] image = _service.Plugin.image;
            // The first four bytes must be the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.Take(4));
            // In a PNG, bytes 19 and 23 are the low bytes of the IHDR width and height, so these
            // checks expect an icon 32 pixels each way, provided the high bytes are zero.
            Assert.Equal(32, image[19]);
            Assert.Equal(32, image[23]);
        }

        /// <summary>
        /// Each row sends one line of qty 3 and expects a delta of +3 or -3 with the given reason.
        /// Stock that leaves is negative, for example Sale gives -3, and stock that returns is
        /// positive, for example SalesDeleted gives +3.
        /// </summary>
        [Theory]
        [InlineData("Sale", "BillDetails", -3, "Retail POS Sale")]
        [InlineData("salesreturn", "Items", 3, "Sales Return (Stock Restored)")]
        [InlineData("MaterialOut", "StockDetails", -3, "Material Out (Stock Movement OUT)")]
        [InlineData("MaterialOutDeleted", "StockDetails", 3, "Material Out Deleted (Stock Restored)")]
        [InlineData("Purchase", "Items", 3, "Purchase Stock Inward")]
        [InlineData("PurchaseReturn", "BillDetails", -3, "Purchase Return (Stock Deducted)")]
        [InlineData("PurchaseDeleted", "StockDetails", -3, "Purchase / Material In Deleted (Stock Deducted)")]
        [InlineData("PurchaseReturnDeleted", "StockDetails", 3, "Purchase Return Deleted (Stock Restored)")]
        [InlineData("SalesDeleted", "StockDetails", 3, "Sales Bill Deleted (Stock Restored)")]
        public void BillActions_SendEachLineAsASignedDelta(string action, string listKey, int delta, string reason)
        {
            _service.Plugin.Func(Event(action, listKey, Line("item_id", 7L, "qty", 3, "Loc_Id", 2)));

            var post = _service.Expect(7)[7];
            // The key header must equal the client's token. The non-empty check stops the test
            // from passing when both values are empty.
            Assert.Equal(OmnichannelApiClient.GetEncryptedToken(), post.Key);
            Assert.False(string.IsNullOrEmpty(post.Key));
            Assert.Equal(delta, (decimal)post.Body["deltaQty"]);
            Assert.True((bool)post.Body["isDelta"]);
            // A delta post carries no level, so stock stays 0.
            Assert.Equal(0m, (decimal)post.Body["stock"]);
            Assert.Equal(2L, (long)post.Body["locId"]);
            Assert.Equal(reason, (string)post.Body["reason"]);
        }

        [Fact]
        public void ItemMasterEvents_SendAnAbsoluteLevelWithMetadata()
        {
            // The two lines use different key spellings (ItemId/Quantity/LocationId against
            // Item_Id/name/code/rate), and both must be read. Code maps to sku, rate maps to
            // sellingRate and name maps to itemName.
            _service.Plugin.Func(Event("ItemUpdated", "Items",
                Line("ItemId", 11L, "Quantity", 40m, "LocationId", 3, "ItemName", "Tea", "Barcode", "890", "Sku", "TEA-1",
                     "Category", "Beverages", "Mrp", 120m, "SellingRate", 110m, "HsnCode", "0902"),
                Line("Item_Id", 12, "name", "Sugar", "code", "SUG", "rate", 45)));

            var posts = _service.Expect(11, 12);
            var tea = posts[11].Body;
            Assert.False((bool)tea["isDelta"]);
            Assert.Equal(40m, (decimal)tea["stock"]);
            Assert.Equal(0m, (decimal)tea["deltaQty"]);
            Assert.Equal(3L, (long)tea["locId"]);
            Assert.Equal("ItemUpdated in InventoryPlus", (string)tea["reason"]);
            Assert.Equal(new object[] { "Tea", "890", "TEA-1", "Beverages", 120m, 110m, "0902" },
                new object[] { (string)tea["itemName"], (string)tea["barcode"], (string)tea["sku"], (string)tea["category"], (decimal)tea["mrp"], (decimal)tea["sellingRate"], (string)tea["hsnCode"] });

            // A line without qty, location or category sets the stock to 0 at location 1 in "General".
            var sugar = posts[12].Body;
            Assert.Equal(0m, (decimal)sugar["stock"]);
            Assert.Equal(1L, (long)sugar["locId"]);
            Assert.Equal(new object[] { "Sugar", "SUG", "General", 45m },
                new object[] { (string)sugar["itemName"], (string)sugar["sku"], (string)sugar["category"], (decimal)sugar["sellingRate"] });
        }

        [Fact]
        public void ItemDeleted_SendsALevelOfZero()
        {
            // The line's qty of 9 is ignored, because a deleted item is sent as a level of 0 with
            // its name.
            _service.Plugin.Func(Event("ItemDeleted", "BillDetails", Line("item_id", 13, "qty", 9, "ItemName", "Salt")));

            var post = _service.Expect(13)[13].Body;
            Assert.False((bool)post["isDelta"]);
            Assert.Equal(0m, (decimal)post["stock"]);
            Assert.Equal("Salt", (string)post["itemName"]);
            Assert.Equal("Product Deleted in InventoryPlus", (string)post["reason"]);
        }

        [Fact]
        public void StockChanged_SendsPhysicalStockAsALevel_ElseTheDelta()
        {
            // A PhysicalStock of 0 still counts as given, so this sends a level of 0 and the
            // DeltaQty of 5 does not set the stock.
            _service.Plugin.Func(new Dictionary<string, object> { ["Action"] = "StockChanged", ["ItemId"] = 14, ["PhysicalStock"] = 0, ["DeltaQty"] = 5, ["LocationId"] = 2 });
            // With no PhysicalStock this goes out as a delta, and with no location it uses 1. In
            // these two cases the reason matches the kind of post, not the action's name.
            _service.Plugin.Func(new Dictionary<string, object> { ["Action"] = "StockAdjustment", ["item_id"] = 15, ["DeltaQty"] = -2.5m });

            var posts = _service.Expect(14, 15);
            var counted = posts[14].Body;
            Assert.False((bool)counted["isDelta"]);
            Assert.Equal(0m, (decimal)counted["stock"]);
            Assert.Equal(2L, (long)counted["locId"]);
            Assert.Equal("Stock Adjustment", (string)counted["reason"]);
            var changed = posts[15].Body;
            Assert.True((bool)changed["isDelta"]);
            Assert.Equal(-2.5m, (decimal)changed["deltaQty"]);
            Assert.Equal(1L, (long)changed["locId"]);
            Assert.Equal("Stock Change", (string)changed["reason"]);
        }

        [Fact]
        public void Lines_WithoutAPositiveQtyOrAnItemId_AreSkipped()
        {
            // Only item 18 may be posted. The other lines have qty 0, a negative qty, no item_id,
            // or item_id 0.
            _service.Plugin.Func(Event("Sale", "BillDetails",
                Line("item_id", 16, "qty", 0), Line("item_id", 17, "qty", -1), Line("qty", 5), Line("item_id", 0, "qty", 5),
                Line("item_id", 18, "qty", 1)));
            // A stock event that has no item id sends nothing.
            _service.Plugin.Func(new Dictionary<string, object> { ["Action"] = "StockChanged", ["DeltaQty"] = 4 });

            _service.Expect(18);
        }

        [Fact]
        public void UnknownOrMissingActions_SendNothing()
        {
            // An unknown action, a missing Action key and a null event must all be ignored without
            // throwing. Expect() then waits only through its stray window and asserts that no post
            // arrived.
            _service.Plugin.Func(Event("Quotation", "BillDetails", Line("item_id", 19, "qty", 1)));
            _service.Plugin.Func(new Dictionary<string, object> { ["BillDetails"] = new object[] { Line("item_id", 20, "qty", 1) } });
            _service.Plugin.Func(null);

            _service.Expect();
        }

        [Fact]
        public void ABadItemId_EndsTheEventWithoutThrowing()
        {
            // Item 21 is posted, but the unparsable "abc" stops the event, so item 22 is never
            // sent. Func still returns normally to the test.
            _service.Plugin.Func(Event("Purchase", "Items",
                Line("item_id", 21, "qty", 1), Line("item_id", "abc", "qty", 1), Line("item_id", 22, "qty", 1)));

            _service.Expect(21);
        }

        [Fact]
        public void TriggerStockRefresh_SendsTheDeltaAndTheLevelInTheirPlaces()
        {
            // Even with isDelta false, the delta and the level each travel in their own field:
            // deltaQty is 5 and stock is 9.
            OmnichannelSyncPlugin.TriggerStockRefresh(23, deltaQty: 5m, physicalStock: 9m, isDelta: false, reason: "Recount", locId: 4);

            var post = _service.Expect(23)[23].Body;
            Assert.Equal(9m, (decimal)post["stock"]);
            Assert.Equal(5m, (decimal)post["deltaQty"]);
            Assert.False((bool)post["isDelta"]);
            Assert.Equal(4L, (long)post["locId"]);
            Assert.Equal("Recount", (string)post["reason"]);
        }
    }
}
