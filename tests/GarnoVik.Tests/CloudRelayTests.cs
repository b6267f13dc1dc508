/*
 * Runs the cloud relay stub as a child process and checks that a started shop registers with it,
 * sends heartbeats and answers relayed requests as its local API would. The constructor reads the
 * relay address and the control URL the stub reports. The test saves those settings through the
 * API and starts the shop with cloud enabled. It then polls the control endpoint until
 * registration and heartbeat both appear, and finally relays a page request, a login and a backup
 * import.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading;
using GarnoVik.Core.App;
using GarnoVik.Core.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>远程协助：AppHost 起的 RelayClient 向 stubs/cloud_relay.py 注册、上报心跳，并把中转来的请求交给本机 API。</summary>
    public class CloudRelayTests : IDisposable
    {
        private readonly Shop _shop = new Shop();
        private readonly Process _relay;
        private readonly int _relayPort;
        private readonly string _saasUrl;

        public CloudRelayTests()
        {
            _relay = Shop.Stub("cloud_relay.py", out string relay, "0 0");
            _relayPort = int.Parse(relay.Substring("127.0.0.1:".Length));
            // The stub's next stdout line carries the control URL after a fixed prefix; ReadLine
            // blocks until it is printed.
            _saasUrl = _relay.StandardOutput.ReadLine().Substring("saas listening on ".Length);
        }

        public void Dispose()
        {
            _shop.Dispose();
            // Kill throws InvalidOperationException once the process has exited; it is ignored so
            // the process object is still disposed.
            try { _relay.Kill(); } catch (InvalidOperationException) { }
            _relay.Dispose();
        }

        private JObject Relay(HttpClient http, string method, string path, string body)
        {
            var call = new JObject { ["method"] = method, ["path"] = path, ["body"] = body };
            var content = new StringContent(call.ToString(), Encoding.UTF8, "application/json");
            // Posts method, path and body to the control endpoint and blocks on the reply, whose
            // JSON carries statusCode, headers and body as the shop answered.
            return JObject.Parse(http.PostAsync(_saasUrl + "/control/request", content).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void TheShopRegistersBeatsAndAnswersRelayedRequestsWithItsLocalAnswers()
        {
            // The cloud settings are saved through the API, as the settings page saves them.
            _shop.Ok("/api/settings/cloud", new JObject { ["saasUrl"] = _saasUrl, ["relayHost"] = "127.0.0.1", ["relayPort"] = _relayPort.ToString() });

            _shop.Start(cloud: true);
            AppHost host = _shop.Host;
            using (var http = new HttpClient())
            {
                JObject seen = null;
                // Up to 100 polls 100 ms apart, about ten seconds, until both maps list this
                // machine code.
                for (int i = 0; i < 100; i++)
                {
                    seen = JObject.Parse(http.GetStringAsync(_saasUrl + "/control/shops").Result);
                    if (seen["shops"][host.MachineCode] != null && seen["heartbeats"][host.MachineCode] != null) break;
                    Thread.Sleep(100);
                }
                Assert.NotNull(seen["shops"][host.MachineCode]);
                // The heartbeat info must begin with the machine code followed by ||.
                Assert.StartsWith(host.MachineCode + "||", (string)seen["heartbeats"][host.MachineCode][0]["info"]);

                JObject web = Relay(http, "GET", "/web/", "");
                Assert.Equal(200, (int)web["statusCode"]);
                Assert.StartsWith("text/html", (string)web["headers"]["Content-Type"]);
                // The relayed page body must equal, character for character, what the shop serves
                // directly.
                Assert.Equal(http.GetStringAsync(host.BaseUrl + "/web/").Result, (string)web["body"]);

                JObject login = Relay(http, "POST", "/api/auth/login", "{\"username\":\"admin\",\"password\":\"123456\"}");
                Assert.Equal(200, (int)login["statusCode"]);
                Assert.Equal("admin", (string)JObject.Parse((string)login["body"])["data"]["username"]);
                // The shop signs what it forwards, so its API logs that sign-in as relayed, not as its own.
                Assert.EndsWith("IP relay", (string)_shop.Ok("/api/operationlog/list?action=auth.login", null)[0]["detail"]);

                JObject denied = Relay(http, "POST", "/api/backup/import", "{}");
                // Backup import arriving through the relay is refused with 403 and the
                // NO_PERMISSION code.
                Assert.Equal(403, (int)denied["statusCode"]);
                Assert.Equal("NO_PERMISSION", (string)JObject.Parse((string)denied["body"])["code"]);
            }
        }
    }
}
