/*
 * Checks through the local API that the option groups bound to a dish are read back by the dish
 * editor's call. It also checks that a shift tallies sales by payment method and closes with a
 * cash difference. Dish creates a fresh category for each dish it adds.
 */
using System;
using GarnoVik.Core.App;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>做法口味绑定与交班：按菜品编辑窗、交班页的调用方式走 AppHost 的本机 API。</summary>
    public class MenuShiftTests : IDisposable
    {
        private readonly Shop _shop = new Shop();

        public void Dispose() { _shop.Dispose(); }

        private JToken Ok(string path, JObject body) { return _shop.Ok(path, body); }

        private long Dish(string name, double price)
        {
            long cat = (long)Ok("/api/menu/category", new JObject { ["name"] = "热菜" })["id"];
            return (long)Ok("/api/menu/dish", new JObject { ["name"] = name, ["categoryId"] = cat, ["price"] = price })["id"];
        }

        [Fact]
        public void DishEditorReadsTheGroupsBoundToTheDish()
        {
            long dish = Dish("宫保鸡丁", 38);
            long group = (long)Ok("/api/menu/option-group", new JObject { ["name"] = "口味", ["kind"] = "taste",
                ["items"] = new JArray { new JObject { ["name"] = "微辣" } } })["id"];
            // Binding takes lists of group ids and dish ids with bind true; the editor's read then
            // returns exactly the bound group ids.
            Ok("/api/menu/option-bind", new JObject { ["groupIds"] = new JArray { group }, ["dishIds"] = new JArray { dish }, ["bind"] = true });

            var bound = Ok("/api/menu/dish-option-groups?dishId=" + dish, null);
            Assert.Equal(new[] { group }, bound["groupIds"].ToObject<long[]>());
        }

        [Fact]
        public void ShiftCountsCashAndOtherPaymentsAndHandsOverWithTheCashDifference()
        {
            long dish = Dish("米饭", 10);
            Ok("/api/shift/open", new JObject { ["openCash"] = 200 });
            // Two orders of two 10-yuan bowls, 20 each: one tendered 50 in cash, the other 20 by
            // WeChat.
            foreach (var pay in new[] { new JObject { ["method"] = "现金", ["amount"] = 50 }, new JObject { ["method"] = "微信", ["amount"] = 20 } })
            {
                var o = Ok("/api/order", new JObject { ["orderType"] = "takeout", ["items"] = new JArray { new JObject { ["dishId"] = dish, ["qty"] = 2 } } });
                Ok("/api/checkout/pay", new JObject { ["orderNo"] = o["order_no"], ["payments"] = new JArray { pay } });
            }

            var cur = Ok("/api/shift/current", null);
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd") + "T", (string)cur["shift"]["open_time"]);
            // salePayable is 20 + 20 = 40, and cashSales is 20, not the 50 tendered.
            Assert.Equal(40.0, (double)cur["summary"]["salePayable"]);
            Assert.Equal(20.0, (double)cur["summary"]["cashSales"]);

            // Expected cash is 200 opening + 20 sales = 220, so counting 215 leaves a difference;
            // without confirmDiff the close gets 400.
            Assert.Equal(400, _shop.Api.Post("/api/shift/close", new JObject { ["countedCash"] = 215 }).HttpStatus);
            var closed = Ok("/api/shift/close", new JObject { ["countedCash"] = 215, ["confirmDiff"] = true });
            // 215 - 220 = -5 is recorded as the shift's cash difference.
            Assert.Equal(-5.0, (double)closed["shift"]["diff_cash"]);
            // After closing, no shift is open.
            Assert.False((bool)Ok("/api/shift/current", null)["open"]);
        }
    }
}
