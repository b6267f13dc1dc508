/*
 * Checks that ticks in the cup-label batch dialog survive category filter changes. Dishes ticked
 * under two categories all stay checked, and unticking one under filter 0 removes only that dish.
 */
using GarnoVik.App;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>批量设置杯贴 (CupBatchDialog): ticks are kept across category filters.</summary>
    public class CupBatchDialogTests
    {
        [Fact]
        public void TicksUnderTwoCategoriesAreAllKeptAndAnUntickUnderAnotherFilterDropsOne()
        {
            var cats = new JArray { new JObject { ["id"] = 1, ["name"] = "饮品" }, new JObject { ["id"] = 2, ["name"] = "小食" } };
            var dishes = new JArray
            {
                new JObject { ["id"] = 11, ["name"] = "Lemonade", ["category_id"] = 1, ["print_label"] = 0 },
                new JObject { ["id"] = 12, ["name"] = "Plum juice", ["category_id"] = 1, ["print_label"] = 0 },
                new JObject { ["id"] = 21, ["name"] = "Fries", ["category_id"] = 2, ["print_label"] = 0 },
            };
            using (var dialog = new CupBatchDialog(cats, dishes))
            {
                // TogglePickForTest returns true both when ticking and when unticking below, so it
                // reports that the named row was found and toggled.
                dialog.FilterForTest(1);
                Assert.True(dialog.TogglePickForTest("Lemonade"));
                Assert.True(dialog.TogglePickForTest("Plum juice"));
                dialog.FilterForTest(2);
                Assert.True(dialog.TogglePickForTest("Fries"));
                // All three ids come back in this order, though only the Fries row is visible
                // under filter 2.
                Assert.Equal(new long[] { 11, 12, 21 }, dialog.CheckedIdsForTest());

                dialog.FilterForTest(0);
                // Filter 0 shows Plum juice too, and toggling it there unticks it, leaving 11 and
                // 21.
                Assert.True(dialog.TogglePickForTest("Plum juice"));
                Assert.Equal(new long[] { 11, 21 }, dialog.CheckedIdsForTest());
            }
        }
    }
}
