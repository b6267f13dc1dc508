using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GarnoVik.Core;
using GarnoVik.Core.Db;
using GarnoVik.Core.Domain;
using GarnoVik.Core.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoVik.Tests
{
    // 打印经 PrintService 出到打印机：网口打印机由本测试在 127.0.0.1:9100 上收字节，
    // 驱动打印机走 stubs/winspool.c（构建时放到测试程序旁）。
    public class PrintingTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "garnovik_print_" + Guid.NewGuid().ToString("N"));
        private readonly DbManager _manager;
        private readonly ApiContext _ctx;
        private TcpListener _printer;
        private readonly BlockingCollection<byte[]> _jobs = new BlockingCollection<byte[]>();
        private static readonly Encoding Gbk = Encoding.GetEncoding("GBK");

        public PrintingTests()
        {
            Directory.CreateDirectory(_dir);
            _manager = new DbManager(SqliteDatabase.Open(Path.Combine(_dir, "pos.db")));
            _manager.Init();
            _ctx = new ApiContext(_manager, new TokenStore(Path.Combine(_dir, "tokens.json"), null), new DeviceSlots(null), _dir);
        }

        public void Dispose()
        {
            StopPrinter();
            _manager.Dispose();
            Directory.Delete(_dir, true);
        }

        private void StartPrinter()
        {
            _printer = new TcpListener(IPAddress.Loopback, 9100);
            _printer.Start();
            var listener = _printer;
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

        private void StopPrinter()
        {
            if (_printer != null) _printer.Stop();
            _printer = null;
        }

        private string NextJob()
        {
            byte[] b;
            Assert.True(_jobs.TryTake(out b, 5000), "no job reached the printer");
            return Gbk.GetString(b);
        }

        private long AddPrinter(string kind, string channel, string target)
        {
            return (long)PrintService.SavePrinter(Req(new JObject { ["name"] = kind + "机", ["kind"] = kind, ["channel"] = channel, ["target"] = target }), _ctx)["id"];
        }

        private static ApiRequest Req(JObject body)
        {
            return new ApiRequest("POST", "/", null, body, null);
        }

        [Fact]
        public void TestPageReceiptAndKitchenTicketArriveAsEscPos()
        {
            StartPrinter();
            long front = AddPrinter("front", "tcp", "127.0.0.1");
            AddPrinter("kitchen", "tcp", "127.0.0.1");

            Assert.True((bool)PrintService.TestPrint(_ctx, Req(new JObject { ["id"] = front }))["ok"]);
            string test = NextJob();
            Assert.StartsWith("\u001b@", test);
            Assert.Contains("打印测试", test);

            var db = _manager.Db();
            db.Exec("INSERT INTO orders(order_no, table_name, status, pay_status, total, payable, paid, create_time) VALUES('T001','大堂 A1','settled','paid',64,64,64,?)", Biz.Now());
            long orderId = db.LastInsertId();
            db.Exec("INSERT INTO order_items(order_id, dish_name, price, qty, amount, seq) VALUES(?,'宫保鸡丁',32,2,64,1)", orderId);
            db.Exec("INSERT INTO order_payments(order_no, method, amount) VALUES('T001','现金',64)");

            Assert.Equal(1, (int)PrintService.EnqueueOrder(_ctx, "T001", "order", false)["queued"]);
            string kitchen = NextJob();
            Assert.Contains("后 厨 单", kitchen);
            Assert.Contains("宫保鸡丁", kitchen);
            Assert.Equal(1, (int)PrintService.EnqueueOrder(_ctx, "T001", "checkout", true)["queued"]);
            string receipt = NextJob();
            Assert.StartsWith("\u001b@", receipt);
            Assert.Contains("T001", receipt);
            Assert.Contains("宫保鸡丁", receipt);
            Assert.Contains("现金", receipt);
        }

        [Fact]
        public void FailedJobShowsInFailuresAndPrintsAfterRetry()
        {
            long front = AddPrinter("front", "tcp", "127.0.0.1");
            JObject res = PrintService.TestPrint(_ctx, Req(new JObject { ["id"] = front }));
            Assert.False((bool)res["ok"]);
            Assert.Contains("127.0.0.1:9100", (string)res["error"]);
            Assert.Equal(1L, (long)PrintService.Failures(_ctx, Req(null))["count"]);

            StartPrinter();
            long jobId = (long)PrintService.Failures(_ctx, Req(null))["maxId"];
            Assert.True((bool)PrintService.Retry(_ctx, Req(new JObject { ["id"] = jobId }))["ok"]);
            Assert.Contains("打印测试", NextJob());
            Assert.Equal(0L, (long)PrintService.Failures(_ctx, Req(null))["count"]);
        }

        [Fact]
        public void LabelTestPrintArrivesAsTspl()
        {
            StartPrinter();
            long label = AddPrinter("label", "tcp", "127.0.0.1");
            Assert.True((bool)PrintService.TestPrintLabel(_ctx, Req(new JObject { ["id"] = label }))["ok"]);
            string tspl = NextJob();
            Assert.StartsWith("SIZE ", tspl);
            Assert.Contains("测试奶茶", tspl);
            Assert.Contains("PRINT 1,1", tspl);
        }

        [Fact]
        public void DriverPrinterPrintsThroughTheSpoolerAndAnUnknownOneFails()
        {
            string spool = Path.Combine(_dir, "spool");
            Environment.SetEnvironmentVariable("WINSPOOL_STUB_DIR", spool);
            Assert.Contains("POS-80 Receipt", GarnoVik.Core.Print.PrinterDiscovery.InstalledPrinters());
            long front = AddPrinter("front", "winspool", "POS-80 Receipt");
            Assert.True((bool)PrintService.TestPrint(_ctx, Req(new JObject { ["id"] = front }))["ok"]);
            Assert.Contains("打印测试", Gbk.GetString(File.ReadAllBytes(Directory.GetFiles(spool).Single())));

            long other = AddPrinter("front", "winspool", "Missing Printer");
            JObject res = PrintService.TestPrint(_ctx, Req(new JObject { ["id"] = other }));
            Assert.False((bool)res["ok"]);
            Assert.Contains("Missing Printer", (string)res["error"]);
        }
    }
}
