/*
 * Shows the kitchen board and the pickup board as WinForms pages in a real window over a Shop.
 * Each test checks that a dish picked in a grid stays picked across a refresh and that the page's
 * buttons act on it. Orders are made through the API, private grids and methods are reached by
 * reflection, and results are read back through the API. Each test gets its own Shop and window,
 * disposed after it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GarnoVik.App;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>The kitchen board (KitchenPage) and the pickup board (PickupBoardPage), shown in a window over a shop.</summary>
    public class BoardTests : IDisposable
    {
        private readonly Shop _shop = new Shop();
        private readonly Form _window = new Form { Width = 1366, Height = 768 };

        public void Dispose() { _window.Dispose(); _shop.Dispose(); }

        private string Order(params string[] dishes)
        {
            // Each name creates a new dish at price 5 and puts one of it on a takeout order; the
            // order number is returned.
            var items = new JArray(dishes.Select(d => new JObject { ["dishId"] = _shop.Ok("/api/menu/dish", new JObject { ["name"] = d, ["price"] = 5 })["id"], ["qty"] = 1 }));
            return (string)_shop.Ok("/api/order", new JObject { ["orderType"] = "takeout", ["items"] = items })["order_no"];
        }

        private T Show<T>(T page) where T : PageBase
        {
            _window.Controls.Add(page);
            _window.Show();
            // Called after the page is in a shown window; the tests then read grid rows straight
            // away.
            page.OnShowPage();
            return page;
        }

        private static DataGridView Grid(object page, string field)
        {
            // Reads a private field by name; a wrong name makes GetField return null and GetValue
            // then throws.
            return (DataGridView)page.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
        }

        private static void Call(object target, string method, params object[] args)
        {
            // Takes the first non-public instance method with that name, so overloads are not told
            // apart by their arguments.
            target.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).First(m => m.Name == method).Invoke(target, args);
        }

        private static void Click(Control root, string text)
        {
            // Walks nested containers depth first, clicking a Button whose text matches.
            foreach (Control c in root.Controls)
            {
                if (c is Button && c.Text == text) { ((Button)c).PerformClick(); return; }
                Click(c, text);
            }
        }

        [Fact]
        public void TheKitchenServesThePickedDishAfterARefresh()
        {
            string no = Order("Rice", "Soup");
            var page = Show(new KitchenPage(_shop.Host, _shop.Api, new Session()));
            DataGridView items = Grid(page, "_items");
            // Picks the second line (Soup) and then refreshes, so the button must act on the pick
            // kept across the reload.
            items.CurrentCell = items.Rows[1].Cells[0];
            Call(page, "LoadOrders", true);
            Click(page, "这道已上");
            var lines = _shop.Ok("/api/order/detail?orderNo=" + no, null)["items"];
            // Only Soup is served; Rice stays pending.
            Assert.Equal(new[] { "pending", "served" }, lines.Select(i => (string)i["status"]));
        }

        [Fact]
        public void ThePickupBoardServesThePickedDishAfterARefreshAndMovesBackTheClickedDoneOrder()
        {
            string called = Order("Tea"), open = Order("Rice", "Soup");
            foreach (string no in new[] { called, open })
                _shop.Ok("/api/checkout/pay", new JObject { ["orderNo"] = no, ["payments"] = new JArray { new JObject { ["method"] = "现金", ["amount"] = 10 } } });
            // After both orders are paid in cash, only the Tea order is marked ready, leaving one
            // waiting and one done order when the board opens.
            _shop.Ok("/api/pickup/ready", new JObject { ["orderNo"] = called });
            var page = Show(new PickupBoardPage(_shop.Host, _shop.Api, new Session()));

            DataGridView items = Grid(page, "_items");
            items.CurrentCell = items.Rows[1].Cells[0];
            Call(page, "LoadState", true);
            Click(page, "这道做好了");
            var task = _shop.Ok("/api/pickup/state", null)["waiting"].Single();
            // The single waiting task is the Rice and Soup order; only its second line is ready.
            Assert.Equal(new[] { false, true }, task["items"].Select(i => (bool)i["ready"]));

            DataGridView done = Grid(page, "_done");
            done.CurrentCell = done.Rows[0].Cells[0];
            // Invokes the done grid's protected OnCellClick for row 0, which raises its CellClick
            // event as a user click would.
            Call(done, "OnCellClick", new DataGridViewCellEventArgs(0, 0));
            Click(page, "移回待出餐");
            // Moving the Tea order back puts it on the waiting list ahead of the open order.
            Assert.Equal(new[] { called, open }, _shop.Ok("/api/pickup/state", null)["waiting"].Select(t => (string)t["orderNo"]));
        }
    }
}
