using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>
    /// 打印经本机 API 与 PrintService 出到打印机：网口打印机由本测试在 127.0.0.1:9100 上收字节；
    /// 驱动打印机走 stubs/winspool.c（构建时放到测试程序旁）。
    /// </summary>
    public class PrintingTests : IDisposable
    {
        private readonly Shop _shop = new Shop();
        private TcpListener _printer;
        private readonly BlockingCollection<byte[]> _jobs = new BlockingCollection<byte[]>();
        private static readonly Encoding Gbk = Encoding.GetEncoding("GBK");

        public void Dispose()
        {
            if (_printer != null) _printer.Stop();
            _shop.Dispose();
        }

        private JToken Ok(string path, JObject body) { return _shop.Ok(path, body); }

        /// <summary>网口打印机：每个连接收到的字节算一张票。</summary>
        private void StartPrinter()
        {
            var listener = _printer = new TcpListener(IPAddress.Loopback, 9100);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (var c = listener.AcceptTcpClient())
                        using (var ms = new MemoryStream())
                        {
                            c.GetStream().CopyTo(ms);
                            _jobs.Add(ms.ToArray());
                        }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        private string NextJob()
        {
            byte[] b;
            Assert.True(_jobs.TryTake(out b, 5000), "no job reached the printer");
            return Gbk.GetString(b);
        }

        private long Printer(string kind, string channel, string target)
        {
            return (long)Ok("/api/print/printer", new JObject { ["name"] = kind + "机", ["kind"] = kind, ["channel"] = channel, ["target"] = target })["id"];
        }

        [Fact]
        public void TestPageKitchenTicketAndCheckoutReceiptArriveAsEscPos()
        {
            StartPrinter();
            long front = Printer("front", "tcp", "127.0.0.1");
            Printer("kitchen", "tcp", "127.0.0.1");
            Assert.True((bool)Ok("/api/print/test", new JObject { ["id"] = front })["ok"]);
            string test = NextJob();
            Assert.StartsWith("\u001b@", test);
            Assert.Contains("打印测试", test);

            long cat = (long)Ok("/api/menu/category", new JObject { ["name"] = "热菜" })["id"];
            long dish = (long)Ok("/api/menu/dish", new JObject { ["name"] = "宫保鸡丁", ["categoryId"] = cat, ["price"] = 32 })["id"];
            string no = (string)Ok("/api/order", new JObject { ["orderType"] = "takeout", ["items"] = new JArray { new JObject { ["dishId"] = dish, ["qty"] = 2 } } })["order_no"];
            string kitchen = NextJob();
            Assert.Contains("后 厨 单", kitchen);
            Assert.Contains(no, kitchen);
            Assert.Contains("宫保鸡丁", kitchen);

            Ok("/api/checkout/pay", new JObject { ["orderNo"] = no, ["payments"] = new JArray { new JObject { ["method"] = "现金", ["amount"] = 64 } } });
            string receipt = NextJob();
            Assert.StartsWith("\u001b@", receipt);
            Assert.Contains(no, receipt);
            Assert.Contains("宫保鸡丁", receipt);
            Assert.Contains("64.00", receipt);
        }

        [Fact]
        public void FailedJobShowsInFailuresAndPrintsAfterRetry()
        {
            long front = Printer("front", "tcp", "127.0.0.1");
            JToken res = Ok("/api/print/test", new JObject { ["id"] = front });
            Assert.False((bool)res["ok"]);
            Assert.Contains("127.0.0.1:9100", (string)res["error"]);
            JToken failures = Ok("/api/print/failures", null);
            Assert.Equal(1, (int)failures["count"]);

            StartPrinter();
            Assert.True((bool)Ok("/api/print/retry", new JObject { ["id"] = failures["maxId"] })["ok"]);
            Assert.Contains("打印测试", NextJob());
            Assert.Equal(0, (int)Ok("/api/print/failures", null)["count"]);
        }

        [Fact]
        public void LabelTestPrintArrivesAsTspl()
        {
            StartPrinter();
            long label = Printer("label", "tcp", "127.0.0.1");
            Assert.True((bool)Ok("/api/print/test-label", new JObject { ["id"] = label })["ok"]);
            string tspl = NextJob();
            Assert.StartsWith("SIZE ", tspl);
            Assert.Contains("测试奶茶", tspl);
            Assert.Contains("PRINT 1,1", tspl);
        }

        [Fact]
        public void CheckoutOfTwoCupsPrintsTwoStickersEachAtTheUnitPrice()
        {
            StartPrinter();
            Printer("label", "tcp", "127.0.0.1");
            Ok("/api/print/cup-config", new JObject { ["enabled"] = true });
            long dish = (long)Ok("/api/menu/dish", new JObject { ["name"] = "酸梅汤", ["price"] = 6 })["id"];
            string no = (string)Ok("/api/order", new JObject { ["orderType"] = "takeout", ["items"] = new JArray { new JObject { ["dishId"] = dish, ["qty"] = 2 } } })["order_no"];
            Ok("/api/checkout/pay", new JObject { ["orderNo"] = no, ["payments"] = new JArray { new JObject { ["method"] = "现金", ["amount"] = 12 } } });
            for (int i = 0; i < 2; i++)
            {
                string tspl = NextJob();
                Assert.Contains("酸梅汤", tspl);
                Assert.Contains("6.00", tspl);
            }
        }

        [Fact]
        public void DriverPrinterPrintsThroughTheSpoolerAndAMissingOneFailsWithItsName()
        {
            string spool = Path.Combine(_shop.Dir, "spool");
            Environment.SetEnvironmentVariable("WINSPOOL_STUB_DIR", spool);
            Assert.Contains("POS-80 Receipt", GarnoVik.Core.Print.PrinterDiscovery.InstalledPrinters());
            long front = Printer("front", "winspool", "POS-80 Receipt");
            Assert.True((bool)Ok("/api/print/test", new JObject { ["id"] = front })["ok"]);
            Assert.Contains("打印测试", Gbk.GetString(File.ReadAllBytes(Directory.GetFiles(spool).Single())));

            JToken res = Ok("/api/print/test", new JObject { ["id"] = Printer("front", "winspool", "Missing Printer") });
            Assert.False((bool)res["ok"]);
            Assert.Contains("Missing Printer", (string)res["error"]);
        }
    }
}
