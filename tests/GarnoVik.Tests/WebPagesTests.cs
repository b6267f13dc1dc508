using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GarnoVik.Core;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>两张内嵌网页：管理后台 /web/ 与扫码点餐 /web/order.html，经本机 API 服务送出。</summary>
    public class WebPagesTests
    {
        [Fact]
        public void ServerServesBothEmbeddedPages()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gv_web_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var db = SqliteDatabase.Open(Path.Combine(dir, "pos.db"));
            using (var m = new DbManager(db))
            using (var server = new ApiServer(new RunConfig(db), m, new TokenStore(null, null)))
            using (var web = new WebClient { Encoding = System.Text.Encoding.UTF8 })
            {
                m.Init();
                server.Start("127.0.0.1", port);
                string index = web.DownloadString("http://127.0.0.1:" + port + "/web/");
                Assert.StartsWith("text/html", web.ResponseHeaders["Content-Type"]);
                Assert.Contains("/api/auth/login", index);
                Assert.Contains("/api/order/list", index);
                string order = web.DownloadString("http://127.0.0.1:" + port + "/web/order.html?t=x");
                Assert.Contains("/api/customer/order", order);
                Assert.Equal(System.Text.Encoding.UTF8.GetBytes(order), WebHost.OrderHtml());
            }
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
