using System.Text;
using GarnoVik.Core.Http;
using Xunit;

namespace GarnoVik.Tests
{
    public class WebPagesTests
    {
        [Fact]
        public void BothPagesAreEmbedded()
        {
            Assert.Contains("/api/auth/login", Encoding.UTF8.GetString(WebHost.IndexHtml()));
            Assert.Contains("/api/customer/order", Encoding.UTF8.GetString(WebHost.OrderHtml()));
        }
    }
}
