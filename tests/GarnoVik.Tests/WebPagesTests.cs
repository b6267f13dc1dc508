using System.Net;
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
            using (var shop = new Shop(signIn: false))
            using (var web = new WebClient { Encoding = System.Text.Encoding.UTF8 })
            {
                string index = web.DownloadString(shop.Host.BaseUrl + "/web/");
                Assert.StartsWith("text/html", web.ResponseHeaders["Content-Type"]);
                Assert.Contains("/api/auth/login", index);
                Assert.Contains("/api/order/list", index);
                // A query string must not change which file is served.
                string order = web.DownloadString(shop.Host.BaseUrl + "/web/order.html?t=x");
                Assert.Contains("/api/customer/order", order);
                // Re-encoding the downloaded text must give back the embedded bytes exactly, so
                // the server must send the page unchanged; this relies on the UTF-8 decoding set
                // above.
                Assert.Equal(System.Text.Encoding.UTF8.GetBytes(order), WebHost.OrderHtml());
            }
        }
    }
}
