using GarnoVik.App;
using GarnoVik.Core.App;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>The till's cart (PosPage): a held bill comes back as it was hung.</summary>
    public class PosCartTests
    {
        [Fact]
        public void HeldComboComesBackWithItsPicksAndOrdersThem()
        {
            using (var page = new PosPage(null, null, new Session(), true))
            {
                var combo = new CartLine { DishId = 6, Name = "午市套餐", BasePrice = 36, Price = 36 };
                combo.ComboPicks.Add(new CartLine.ComboPick(2, 5, "鱼香肉丝"));
                page.PutLineForTest(combo);

                page.RestoreCartForTest(page.CartSnapshotForTest());

                Assert.Equal("选：鱼香肉丝", page.CartLineAtForTest(0).SecondText);
                var pick = page.OrderBodyForTest()["items"][0]["comboPicks"][0];
                Assert.Equal(2L, (long)pick["groupId"]);
                Assert.Equal(5L, (long)pick["dishId"]);
            }
        }
    }
}
