using System;
using System.Diagnostics;
using System.Net;
using GarnoVik.Core.App;
using GarnoVik.Core.Db;
using GarnoVik.Core.Pay;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>扫码收款：收银台付款码、手机点单主扫、关单，走本机 API 与 stubs/paygate.py。</summary>
    public class ScanPayTests : IDisposable
    {
        // A throwaway key for the clients to sign with; the stand-in checks no signature.
        private const string Key = "-----BEGIN RSA PRIVATE KEY-----\n"
            + "MIIBOwIBAAJBALYtqw5Q22yJLMj4+sfyGDaxdAtTIfRAJvoFgMi6v+RnI9oktZLjB4Sbxqnyn3MsFVSled3m101sW6bPRH4CA10CAwEAAQJBAI3bkc9b9wDU8CKufdkk"
            + "EubD13DaEx52teMKVfX4NWRL+vDc+hbPzh5Hq6V2NsToeYnFr8opCwTii3tOFXzn/aECIQDm9+hNY3q6fdp/q1zrV++JBTMuKJDotRcV7YSkIAQkiwIhAMnsG9hqHE6P"
            + "nXhe7n5lAJlhymB/UHK4DKHWN/YSzCy3AiEA1q0BvDyEbCZiGlw6p3w6Zg7xPSvzVHhNFtKHgM1JTHUCIDTL97vugthH1PTUXafO4Qk5+KCiqXZViXgHezpsT9ahAiBX"
            + "RJVK9goRKG6ch/YjJFXi4AivTuIU6EkJ/xjEWlPfQw==\n-----END RSA PRIVATE KEY-----";

        private readonly Shop _shop = new Shop();
        private readonly Process _gate;
        private readonly string _gateUrl;
        private readonly long _dish;

        public ScanPayTests()
        {
            long cat = (long)Ok("/api/menu/category", new JObject { ["name"] = "饮品" })["id"];
            _dish = (long)Ok("/api/menu/dish", new JObject { ["name"] = "柠檬茶", ["categoryId"] = cat, ["price"] = 12.34 })["id"];
            _gate = Shop.Stub("paygate.py", out _gateUrl);
        }

        public void Dispose()
        {
            try { _gate.Kill(); } catch (InvalidOperationException) { }
            _gate.Dispose();
            _shop.Dispose();
        }

        private JToken Ok(string path, JObject body) { return _shop.Ok(path, body); }

        private void GatewayPays(string orderId)
        {
            using (var wc = new WebClient()) wc.UploadString(_gateUrl + "/control/pay?orderId=" + orderId, "");
        }

        private JObject Tea() { return new JObject { ["dishId"] = _dish, ["qty"] = 1 }; }

        [Fact]
        public void TillScanIsPendingUntilTheGatewaySaysPaidThenSettlesWithThatMethod()
        {
            Ok("/api/settings/lakala", new JObject { ["mchNo"] = "M001", ["termNo"] = "T001", ["url"] = _gateUrl, ["privateKey"] = Key });
            Assert.Equal("lakala", (string)Ok("/api/pay/scan-provider", null)["provider"]);
            string no = (string)Ok("/api/order", new JObject { ["orderType"] = "takeout", ["items"] = new JArray { Tea() } })["order_no"];

            // As ScanPayDialog: pay by the customer's code, then poll until the gateway decides.
            var paid = Ok("/api/pay/scan", new JObject { ["amount"] = 12.34, ["authCode"] = "134567890123456789", ["goodsName"] = "餐饮收银" });
            string orderId = (string)paid["orderId"];
            Assert.Equal(ScanVerdict.Pending, ScanPayKit.Verdict((string)paid["status"]));
            Assert.Equal("PROCESSING", (string)Ok("/api/pay/scan/query", new JObject { ["orderId"] = orderId })["status"]);
            GatewayPays(orderId);
            var q = Ok("/api/pay/scan/query", new JObject { ["orderId"] = orderId });
            Assert.Equal(ScanVerdict.Paid, ScanPayKit.Verdict((string)q["status"]));
            Assert.Equal("12.34", (string)q["payAmount"]);

            // As CheckoutDialog.SettleScanned, with the dialog's method name and reference.
            string method = ScanPayKit.MethodName((string)paid["provider"], (string)paid["channel"]);
            Assert.Equal("微信", method);
            Ok("/api/checkout/pay", new JObject { ["orderNo"] = no, ["payments"] = new JArray { new JObject { ["method"] = method, ["amount"] = 12.34, ["refNo"] = orderId } } });
            Assert.Equal("settled", (string)Ok("/api/order/detail?orderNo=" + no, null)["status"]);
            using (var db = SqliteDatabase.Open(_shop.Host.DbPath))
                Assert.Equal(method, db.Scalar("SELECT method FROM order_payments WHERE order_no = ? AND ref_no = ?", no, orderId));
        }

        [Fact]
        public void PhoneQrPrepayFollowsTheGatewayAndSettlesTheTableOrder()
        {
            Ok("/api/settings/pay", new JObject { ["mchNo"] = "Y001", ["url"] = _gateUrl, ["privateKey"] = Key });
            long table = (long)Ok("/api/table", new JObject { ["name"] = "A01" })["id"];
            string t = (string)Ok("/api/table/qr", new JObject { ["tableId"] = table })["token"];
            string no = (string)Ok("/api/customer/order", new JObject { ["t"] = t, ["items"] = new JArray { Tea() } })["orderNo"];

            var pay = Ok("/api/customer/pay", new JObject { ["t"] = t, ["orderNo"] = no, ["channel"] = "ALIPAY" });
            Assert.Equal(_gateUrl + "/qr/" + pay["orderId"], (string)pay["qrCode"]);
            var status = new JObject { ["t"] = t, ["orderNo"] = no, ["orderId"] = pay["orderId"] };
            Assert.Equal("PROCESSING", (string)Ok("/api/customer/pay-status", status)["status"]);
            GatewayPays((string)pay["orderId"]);
            Assert.True((bool)Ok("/api/customer/pay-status", status)["settled"]);
            Assert.Equal("settled", (string)Ok("/api/order/detail?orderNo=" + no, null)["status"]);
        }

        [Fact]
        public void CloseCancelsAnUnpaidTrade()
        {
            Ok("/api/settings/lakala", new JObject { ["mchNo"] = "M001", ["termNo"] = "T001", ["url"] = _gateUrl, ["privateKey"] = Key });
            string orderId = (string)Ok("/api/pay/qr/prepay", new JObject { ["amount"] = 5, ["channel"] = "WECHAT" })["orderId"];
            Assert.True((bool)Ok("/api/pay/qr/close", new JObject { ["orderId"] = orderId })["closed"]);
            GatewayPays(orderId);
            Assert.Equal(ScanVerdict.Failed, ScanPayKit.Verdict((string)Ok("/api/pay/qr/query", new JObject { ["orderId"] = orderId })["status"]));
        }

        [Fact]
        public void MissingMerchantNumberIsRefused()
        {
            ApiResult r = _shop.Api.Post("/api/settings/lakala", new JObject { ["termNo"] = "T001", ["url"] = _gateUrl });
            Assert.Equal(400, r.HttpStatus);
            Assert.Equal("商户号不能为空", r.Message);
            Assert.Equal("", (string)Ok("/api/pay/scan-provider", null)["provider"]);
            r = _shop.Api.Post("/api/pay/scan", new JObject { ["amount"] = 1, ["authCode"] = "134567890123456789" });
            Assert.Equal("还未配置收款通道，请到「系统设置→支付对接」填写拉卡拉或易宝商户号", r.Message);
            r = _shop.Api.Post("/api/pay/lakala/authcode", new JObject { ["amount"] = 1, ["authCode"] = "134567890123456789" });
            Assert.Equal("还未配置拉卡拉商户号和终端号，请到「系统设置→支付对接」填写", r.Message);
        }
    }
}
