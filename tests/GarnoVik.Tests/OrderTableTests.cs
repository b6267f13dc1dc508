/*
 * Exercises the till's order flow through the local API: pricing with specs and options, table
 * orders, listing, cancelling and voiding, table QR codes, member prices, balance payments with
 * refunds, and status changes. The constructor builds a category, a taste group with a 1-yuan 加辣
 * item, a 20-yuan noodle with member price 18 and a 5-yuan 大碗 spec, a 12.34 tea, and table A01.
 * Order posts a body with its items, and Line picks an order's line by dish id.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using ZXing;

namespace GarnoVik.Tests
{
    /// <summary>点菜、桌台、订单查询与桌码：按收银端的调用方式走本机 API。</summary>
    public class OrderTableTests : IDisposable
    {
        private readonly Shop _shop = new Shop();
        private readonly long _noodle, _tea, _table;

        public OrderTableTests()
        {
            long cat = (long)Ok("/api/menu/category", new JObject { ["name"] = "面食" })["id"];
            // The group is not bound to the noodle here; order lines name the addon directly.
            Ok("/api/menu/option-group", new JObject { ["name"] = "辣度", ["kind"] = "taste", ["items"] = new JArray { new JObject { ["name"] = "加辣", ["extraPrice"] = 1 } } });
            _noodle = (long)Ok("/api/menu/dish", new JObject { ["name"] = "牛肉面", ["categoryId"] = cat, ["price"] = 20, ["memberPrice"] = 18,
                ["specs"] = new JArray { new JObject { ["name"] = "大碗", ["extraPrice"] = 5 } } })["id"];
            _tea = (long)Ok("/api/menu/dish", new JObject { ["name"] = "柠檬茶", ["categoryId"] = cat, ["price"] = 12.34 })["id"];
            _table = (long)Ok("/api/table", new JObject { ["name"] = "A01" })["id"];
        }

        public void Dispose() { _shop.Dispose(); }

        private JToken Ok(string path, JObject body) { return _shop.Ok(path, body); }

        private JObject Order(JObject body, params JObject[] items)
        {
            body["items"] = new JArray(items);
            return (JObject)Ok("/api/order", body);
        }

        /// <summary>
        /// Two large noodles with extra spice, priced 20 + 5 + 1 = 26 each.
        /// </summary>
        private JObject Noodle() { return new JObject { ["dishId"] = _noodle, ["qty"] = 2, ["specName"] = "大碗", ["addonNames"] = "加辣" }; }
        private JObject Tea() { return new JObject { ["dishId"] = _tea, ["qty"] = 1 }; }
        private static JToken Line(JToken order, long dishId) { return order["items"].First(i => (long)i["dish_id"] == dishId); }

        [Fact]
        public void TillOrderPricesSpecAndOptionIntoItsLinesAndTotal()
        {
            var o = Order(new JObject { ["orderType"] = "takeout" }, Noodle(), Tea());
            var d = Ok("/api/order/detail?orderNo=" + o["order_no"], null);
            // Price 26 = base 20 + 大碗 5 + 加辣 1; amount 2 × 26 = 52; total and payable 52 + 12.34 =
            // 64.34.
            Assert.Equal(26.0, (double)Line(d, _noodle)["price"]);
            Assert.Equal(52.0, (double)Line(d, _noodle)["amount"]);
            Assert.Equal("大碗", (string)Line(d, _noodle)["spec_text"]);
            Assert.Equal("加辣", (string)Line(d, _noodle)["addon_text"]);
            Assert.Equal(64.34, (double)d["total"], 2);
            Assert.Equal(64.34, (double)d["payable"], 2);
            // A new till order stays pending until it is paid.
            Assert.Equal("pending", (string)d["status"]);
        }

        [Fact]
        public void TableOrderOpensTheTableTakesMoreItemsAndSettlingFreesIt()
        {
            // Opening the table creates its order and marks the table seated with that order
            // number.
            string no = (string)Ok("/api/table/open", new JObject { ["tableId"] = _table, ["guestCount"] = 3 })["orderNo"];
            var t = Ok("/api/table/list", null).First(x => (long)x["id"] == _table);
            Assert.Equal(no, (string)t["order_no"]);
            Assert.True((bool)t["seated"]);

            // A dine-in order on a seated table is added to the existing order, flagged appended,
            // and keeps its number.
            Assert.True((bool)Order(new JObject { ["orderType"] = "dinein", ["tableId"] = _table }, Tea())["appended"]);
            var more = Order(new JObject { ["orderType"] = "dinein", ["tableId"] = _table }, Noodle());
            Assert.Equal(no, (string)more["order_no"]);
            // Tea 12.34 + noodles 52 = 64.34, seen both on the order and as the table's
            // bill_amount.
            Assert.Equal(64.34, (double)more["payable"], 2);
            Assert.Equal(no, (string)Ok("/api/order/list?open=1&tableId=" + _table, null)[0]["order_no"]);
            Assert.Equal(64.34, (double)Ok("/api/table/list", null).First(x => (long)x["id"] == _table)["bill_amount"], 2);

            // Paying 100 cash on the 64.34 bill settles it, frees the table and leaves no open
            // order there.
            Ok("/api/checkout/pay", new JObject { ["orderNo"] = no, ["payments"] = new JArray { new JObject { ["method"] = "现金", ["amount"] = 100 } } });
            t = Ok("/api/table/list", null).First(x => (long)x["id"] == _table);
            Assert.Equal("free", (string)t["status"]);
            Assert.False((bool)t["seated"]);
            Assert.Empty(Ok("/api/order/list?open=1&tableId=" + _table, null));
        }

        [Fact]
        public void OrderListFindsTheOrderByDateAndStatus()
        {
            string no = (string)Order(new JObject { ["orderType"] = "takeout" }, Tea())["order_no"];
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // The order appears in today's pending list but not in the settled list or under
            // another date.
            Assert.Contains(Ok("/api/order/list?date=" + today + "&status=pending", null), o => (string)o["order_no"] == no);
            Assert.DoesNotContain(Ok("/api/order/list?date=" + today + "&status=settled", null), o => (string)o["order_no"] == no);
            Assert.DoesNotContain(Ok("/api/order/list?date=2000-01-01", null), o => (string)o["order_no"] == no);
        }

        [Fact]
        public void CancellingALineAndVoidingChangeTheTotals()
        {
            var o = Order(new JObject { ["orderType"] = "dinein", ["tableId"] = _table }, Noodle(), Tea());
            string no = (string)o["order_no"];
            // A wrong admin password gets 403; with the login password the tea line is cancelled,
            // and cancelling it again reports false.
            var cancel = new JObject { ["orderNo"] = no, ["itemId"] = Line(o, _tea)["id"], ["reason"] = "点错", ["adminPassword"] = "654321" };
            Assert.Equal(403, _shop.Api.Post("/api/order/cancel-item", cancel).HttpStatus);
            cancel["adminPassword"] = "123456";
            Assert.True((bool)Ok("/api/order/cancel-item", cancel)["cancelled"]);
            Assert.False((bool)Ok("/api/order/cancel-item", cancel)["cancelled"]);
            // With the 12.34 tea cancelled, only the 52 noodles stay payable.
            Assert.Equal(52.0, (double)Ok("/api/order/detail?orderNo=" + no, null)["payable"]);

            // Voiding marks the order cancelled with 0 payable and frees the table.
            Ok("/api/order/void", new JObject { ["orderNo"] = no, ["reason"] = "顾客取消" });
            var d = Ok("/api/order/detail?orderNo=" + no, null);
            Assert.Equal("cancelled", (string)d["status"]);
            Assert.Equal(0.0, (double)d["payable"]);
            Assert.Equal("free", (string)Ok("/api/table/list", null).First(x => (long)x["id"] == _table)["status"]);
        }

        [Fact]
        public void TableQrGivesTheOrderLinkAndAPngThatDecodesToIt()
        {
            var qr = Ok("/api/table/qr", new JObject { ["tableId"] = _table });
            string url = (string)qr["url"];
            // The URL ends with the order page and this table's token.
            Assert.EndsWith("/web/order.html?t=" + (string)qr["token"], url);
            byte[] png = Convert.FromBase64String(((string)qr["qrPng"]).Substring("data:image/png;base64,".Length));
            // After the data-URI prefix, the Base64 PNG decodes with ZXing back to the same URL.
            using (var bmp = new Bitmap(new MemoryStream(png)))
                Assert.Equal(url, new BarcodeReader { Options = { PureBarcode = true } }.Decode(bmp).Text);
        }

        [Fact]
        public void MemberPriceAppliesForMemberTiersThatUseItAndRoundingWaitsForCheckout()
        {
            // A tier with discount 100 and useMemberPrice makes the member pay 18 for the noodle;
            // the tea keeps 12.34, for 30.34 in total.
            Ok("/api/member/category", new JObject { ["name"] = "金卡", ["discount"] = 100, ["useMemberPrice"] = true });
            Ok("/api/member", new JObject { ["phone"] = "13800001111", ["name"] = "张三", ["category"] = "金卡" });
            var o = Order(new JObject { ["orderType"] = "takeout", ["memberPhone"] = "13800001111" },
                new JObject { ["dishId"] = _noodle, ["qty"] = 1 }, Tea());
            Assert.Equal(18.0, (double)Line(o, _noodle)["price"]);
            Assert.Equal(30.34, (double)o["payable"], 2);
            // The jiao preview rounds 30.34 down to 30.3, while the order itself still holds
            // 30.34.
            var pre = Ok("/api/checkout/preview", new JObject { ["orderNo"] = o["order_no"], ["roundMode"] = "jiao" });
            Assert.Equal(30.3, (double)pre["payable"], 2);
        }

        [Fact]
        public void BalanceIsChargedNoMoreThanTheBillAndRefundsReturnNoMoreThanItPaid()
        {
            const string phone = "13800002222";
            Ok("/api/member", new JObject { ["phone"] = phone, ["name"] = "李四" });
            Ok("/api/member/recharge", new JObject { ["phone"] = phone, ["amount"] = 100, ["gift"] = 0 });
            // Reads the member's balance again through the API on each call.
            Func<double> balance = () => (double)Ok("/api/member/" + phone, null)["balance"];
            // Each call places a one-tea 12.34 order for this member, pays it with the given
            // payments and returns its number.
            Func<JArray, string> pay = payments =>
            {
                string no = (string)Order(new JObject { ["orderType"] = "takeout", ["memberPhone"] = phone }, Tea())["order_no"];
                Ok("/api/checkout/pay", new JObject { ["orderNo"] = no, ["payments"] = payments });
                return no;
            };

            // Offering 20 from balance on a 12.34 bill takes only 12.34: 100 - 12.34 = 87.66.
            pay(new JArray { new JObject { ["method"] = "会员余额", ["amount"] = 20 } });
            Assert.Equal(87.66, balance(), 2);

            // 5 from balance plus 10 cash on 12.34 lowers the balance by 5, to 82.66.
            string mixed = pay(new JArray { new JObject { ["method"] = "会员余额", ["amount"] = 5 }, new JObject { ["method"] = "现金", ["amount"] = 10 } });
            Assert.Equal(82.66, balance(), 2);
            // Refunds of 7.34 and 5, totalling 12.34, put back only the 5 paid from balance,
            // returning it to 87.66.
            Ok("/api/checkout/refund", new JObject { ["orderNo"] = mixed, ["amount"] = 7.34 });
            Ok("/api/checkout/refund", new JObject { ["orderNo"] = mixed, ["amount"] = 5 });
            Assert.Equal(87.66, balance(), 2);
        }

        [Fact]
        public void StatusChangesFollowTheLinesAndClosedOrdersRefuseThem()
        {
            var o = Order(new JObject { ["orderType"] = "takeout" }, Noodle(), Tea());
            string no = (string)o["order_no"];
            // Setting settled directly is refused with 400.
            Assert.Equal(400, _shop.Api.Post("/api/order/status", new JObject { ["orderNo"] = no, ["status"] = "settled" }).HttpStatus);
            // Serving only the tea line leaves the order making; serving without itemId marks the
            // whole order served.
            Assert.Equal("making", (string)Ok("/api/order/status", new JObject { ["orderNo"] = no, ["status"] = "served", ["itemId"] = Line(o, _tea)["id"] })["status"]);
            Assert.Equal("served", (string)Ok("/api/order/status", new JObject { ["orderNo"] = no, ["status"] = "served" })["status"]);

            // Pay with no payments array succeeds here; afterwards status changes get 400 with
            // 该单已结账, and void is refused too.
            Ok("/api/checkout/pay", new JObject { ["orderNo"] = no });
            var again = _shop.Api.Post("/api/order/status", new JObject { ["orderNo"] = no, ["status"] = "making" });
            Assert.Equal(400, again.HttpStatus);
            Assert.Equal("该单已结账", again.Message);
            Assert.Equal(400, _shop.Api.Post("/api/order/void", new JObject { ["orderNo"] = no }).HttpStatus);
        }
    }
}
