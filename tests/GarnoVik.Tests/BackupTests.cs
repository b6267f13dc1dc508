/*
 * Checks through the shop's local API that data operations demand the login password, and that a
 * backup export survives a full reset. Each test loads demo data and reads today's orders through
 * Orders. The first test then tries guarded calls without a valid password. The second exports,
 * resets and imports, comparing orders, their creation times, a dish's option groups and a combo's
 * groups before and after.
 */
using System;
using System.Linq;
using GarnoVik.Core.App;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>Demo data, clean-up and backup export/import through the API the settings page calls.</summary>
    public class BackupTests : IDisposable
    {
        private readonly Shop _shop = new Shop();
        private ApiClient _api => _shop.Api;

        public void Dispose() { _shop.Dispose(); }

        /// <summary>
        /// Lists only orders dated today in local time, so the counts below cover today's demo
        /// orders.
        /// </summary>
        private JArray Orders() { return (JArray)_api.Get("/api/order/list?date=" + DateTime.Now.ToString("yyyy-MM-dd")).Data; }

        [Fact]
        public void DataOperationsNeedTheLoginPassword()
        {
            ApiResult demo = _api.Post("/api/data/load-demo", new JObject { ["currentPassword"] = "123456" });
            Assert.True(demo.Ok, demo.Message);
            int orders = Orders().Count;
            Assert.True(orders > 0);

            // A wrong password must fail without touching data, which the unchanged order count
            // confirms.
            ApiResult wrong = _api.Post("/api/data/clean-business", new JObject { ["currentPassword"] = "nope" });
            Assert.False(wrong.Ok);
            Assert.Equal(orders, Orders().Count);
            // A snapshot request that carries no password is refused as well.
            Assert.False(_api.Post("/api/backup/snapshot", new JObject { ["kind"] = "manual" }).Ok);
        }

        [Fact]
        public void AnExportImportedBackAfterResetKeepsOrdersTheirTimesOptionGroupsAndComboGroups()
        {
            _api.Post("/api/data/load-demo", new JObject { ["currentPassword"] = "123456" });
            JArray before = Orders();
            string time = (string)before[0]["create_time"];
            // Creation times are text with a T between date and time; the exact string is compared
            // again after import.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d", time);
            string options = _shop.Ok("/api/menu/dish-option-groups?dishId=1", null).ToString();
            Assert.NotEmpty(JObject.Parse(options)["groupNames"]);
            // A combo with one group of two dishes, so its groups can be checked after the round
            // trip.
            long combo = (long)_shop.Ok("/api/menu/dish", new JObject { ["name"] = "双人套餐", ["price"] = 58, ["isCombo"] = true,
                ["comboGroups"] = new JArray { new JObject { ["name"] = "主菜", ["pickCount"] = 1, ["items"] = new JArray { new JObject { ["dishId"] = 1 }, new JObject { ["dishId"] = 2 } } } } })["id"];

            JObject export = (JObject)_api.Get("/api/backup/export?currentPassword=123456").Data;
            Assert.True(_api.Post("/api/data/reset-all", new JObject { ["currentPassword"] = "123456" }).Ok);
            Assert.Empty(Orders());

            // Importing without the password is refused before anything is restored.
            Assert.False(_api.Post("/api/backup/import", new JObject { ["data"] = export["data"] }).Ok);
            ApiResult import = _api.Post("/api/backup/import", new JObject { ["data"] = export["data"], ["currentPassword"] = "123456" });
            Assert.True(import.Ok, import.Message);
            JArray after = Orders();
            Assert.Equal(before.Count, after.Count);
            // The first order keeps its create_time text unchanged, so import does not restamp
            // times.
            Assert.Equal(time, (string)after[0]["create_time"]);
            Assert.Equal(options, _shop.Ok("/api/menu/dish-option-groups?dishId=1", null).ToString());
            JToken groups = _shop.Ok("/api/menu/dish/" + combo, null)["comboGroups"];
            Assert.Equal("主菜", (string)groups.Single()["name"]);
            Assert.Equal(2, groups.Single()["items"].Count());
        }
    }
}
