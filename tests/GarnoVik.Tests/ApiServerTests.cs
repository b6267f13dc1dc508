using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using GarnoVik.Core.App;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>The program's own start serves the API on 127.0.0.1, driven through ApiClient as the app does.</summary>
    public class ApiServerTests : IDisposable
    {
        /// <summary>
        /// Created with signIn false, and the first test relies on this: its first request must be
        /// refused until it logs in itself.
        /// </summary>
        private readonly Shop _shop = new Shop(signIn: false);
        private ApiClient _api => _shop.Api;

        public void Dispose() { _shop.Dispose(); }

        [Fact]
        public void SeededAccountSignsInAndItsTokenOpensTheMenu()
        {
            // Without a token, the menu categories are refused with 401.
            Assert.Equal(401, _api.Get("/api/menu/categories").HttpStatus);

            ApiResult login = _api.Post("/api/auth/login", new JObject { ["username"] = "admin", ["password"] = "123456" });
            Assert.True(login.Ok, login.Message);
            // Later requests from this client carry the token taken from the login reply.
            _api.Token = (string)login.Data["token"];

            ApiResult cats = _api.Get("/api/menu/categories");
            Assert.True(cats.Ok, cats.Message);
            Assert.IsType<JArray>(cats.Data);
        }

        [Fact]
        public void PasswordsAreStoredSaltedAndAnOldUnsaltedDigestStillSignsIn()
        {
            _shop.SignIn();
            foreach (string name in new[] { "chef1", "chef2" })
                _shop.Ok("/api/user", new JObject { ["username"] = name, ["password"] = "abcdef", ["role"] = "cashier" });
            _shop.Ok("/api/user/reset-password", new JObject { ["username"] = "chef2", ["newPassword"] = "ghijkl" });
            // Opens the Shop's database file directly, because the stored password values are only
            // visible in the users table.
            using (var db = SqliteDatabase.Open(_shop.Host.DbPath))
            {
                string one = (string)db.Scalar("SELECT password FROM users WHERE username = 'chef1'");
                // The stored value must differ from a bare SHA-256 of the password, both for a new
                // user here and for a reset password on the next line.
                Assert.NotEqual(Seeder.Sha256("abcdef"), one);
                Assert.NotEqual(Seeder.Sha256("ghijkl"), (string)db.Scalar("SELECT password FROM users WHERE username = 'chef2'"));
                _shop.Ok("/api/user", new JObject { ["username"] = "chef3", ["password"] = "abcdef", ["role"] = "cashier" });
                // chef3 has the same password as chef1 but a different stored value, so the same
                // password does not store the same way for two users.
                Assert.NotEqual(one, (string)db.Scalar("SELECT password FROM users WHERE username = 'chef3'"));
                // Writes an unsalted SHA-256 digest for waiter; the login loop below must still
                // accept 123456 for that account.
                db.Exec("UPDATE users SET password = ? WHERE username = 'waiter'", Seeder.Sha256("123456"));
            }
            // All three accounts must sign in: chef1 created salted, chef2 reset salted, and
            // waiter holding the bare digest.
            foreach (string[] account in new[] { new[] { "chef1", "abcdef" }, new[] { "chef2", "ghijkl" }, new[] { "waiter", "123456" } })
                _shop.Ok("/api/auth/login", new JObject { ["username"] = account[0], ["password"] = account[1] });
        }

        [Fact]
        public void WrongPasswordUnknownPathAndWrongMethodGetTheErrorEnvelope()
        {
            // A wrong password gets status 401 plus a code and message in the error envelope.
            ApiResult bad = _api.Post("/api/auth/login", new JObject { ["username"] = "admin", ["password"] = "nope" });
            Assert.Equal(401, bad.HttpStatus);
            Assert.Equal("UNAUTHORIZED", bad.Code);
            Assert.Equal("用户名或密码错误", bad.Message);

            Assert.Equal(404, _api.Get("/api/no/such").HttpStatus);
            // GET on the login path, which the earlier tests reach by POST, gives 405 with its own
            // code, distinct from the 404 for an unknown path.
            ApiResult wrongMethod = _api.Get("/api/auth/login");
            Assert.Equal(405, wrongMethod.HttpStatus);
            Assert.Equal("METHOD_NOT_ALLOWED", wrongMethod.Code);
        }

        [Fact]
        public void RelayedRequestsNeedAValidSignatureAndAnAllowedPath()
        {
            using (var http = new HttpClient())
            {
                // Posts body to path with a UTC millisecond timestamp header and a signature
                // header; a null sign means the correct RelayInternalAuth signature over method,
                // path, timestamp and body.
                Func<string, string, string, HttpStatusCode> send = (path, body, sign) =>
                {
                    var m = new HttpRequestMessage(HttpMethod.Post, _shop.Host.BaseUrl + path) { Content = new StringContent(body) };
                    string ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                    m.Headers.Add(ApiServer.RelayTimestampHeader, ts);
                    m.Headers.Add(ApiServer.RelaySignatureHeader, sign ?? RelayInternalAuth.Sign("POST", path, ts, body));
                    return http.SendAsync(m).Result.StatusCode;
                };
                string login = "{\"username\":\"admin\",\"password\":\"123456\"}";
                Assert.Equal(HttpStatusCode.OK, send("/api/auth/login", login, null));
                // A bad signature on a path that works when signed is refused with 403.
                Assert.Equal(HttpStatusCode.Forbidden, send("/api/auth/login", login, "00"));
                // A correctly signed request to the backup import path is still refused with 403,
                // so relayed requests are limited by path as well as by signature.
                Assert.Equal(HttpStatusCode.Forbidden, send("/api/backup/import", "{}", null));
            }
        }

        [Fact]
        public void ThePresetMenuReachesTheTableQrPageWithItsOptions()
        {
            _shop.SignIn();
            // Loads the preset menu for dine-in mode; the customer menu for table A01 must then
            // hold 宫保鸡丁 with the 少油 addon.
            ApiResult preset = _api.Post("/api/settings/food/preset", new JObject { ["businessMode"] = "dinein" });
            Assert.True(preset.Ok, preset.Message);
            ApiResult menu = _api.Get("/api/customer/menu?t=A01");
            Assert.True(menu.Ok, menu.Message);
            JToken dish = menu.Data["categories"].SelectMany(c => c["dishes"]).First(d => (string)d["name"] == "宫保鸡丁");
            Assert.Contains(dish["addons"], a => (string)a["name"] == "少油");
        }

        [Fact]
        public void ATakenPortMovesTheServerToTheNextOne()
        {
            // A second database and server in the Shop's folder, started on the port the Shop's
            // own server already holds.
            var db = GarnoVik.Core.Db.SqliteDatabase.Open(Path.Combine(_shop.Dir, "second.db"));
            var m = new GarnoVik.Core.Db.DbManager(db);
            m.Init();
            using (var second = new ApiServer(new GarnoVik.Core.Db.RunConfig(db), m, new TokenStore(null, null)))
            {
                // Starts trying at the Shop's port; because that port is taken, the server must
                // bind the next one, e.g. a Shop on 8080 puts this server on 8081.
                int bound = PortGuard.StartWithFallback((ip, p) => second.Start(ip, p), "127.0.0.1", _shop.Host.Port, 5);
                Assert.Equal(_shop.Host.Port + 1, bound);
            }
            m.Dispose();
        }
    }
}
