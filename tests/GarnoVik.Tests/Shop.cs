using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GarnoVik.Core.App;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>
    /// A shop for one test: the program's own AppHost over a temp data folder on a free port, and an
    /// ApiClient on it as the app has, signed in as admin unless asked not to. Dispose removes the folder.
    /// </summary>
    internal sealed class Shop : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "gv_shop_" + Guid.NewGuid().ToString("N"));
        private readonly bool _signIn;
        private readonly string _device;

        public AppHost Host { get; private set; }
        public ApiClient Api { get; private set; }

        /// <param name="device">What the licence reads as this machine's parts; null lets AppHost collect the real ones.</param>
        public Shop(bool signIn = true, string device = "test-device")
        {
            _signIn = signIn;
            _device = device;
            Start();
        }

        /// <summary>Starts the host, first stopping the one running; the data folder stays.</summary>
        public void Start(bool cloud = false)
        {
            if (Host != null) { Api.Dispose(); Host.Dispose(); }
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Host = AppHost.Start(new AppHostOptions
            {
                DataDir = Dir, Port = port, CloudEnabled = cloud, InstalledPrinters = new List<string>(),
                DevicePartsProbe = _device == null ? null : (Func<string>)(() => _device)
            });
            Api = new ApiClient(Host.BaseUrl);
            if (_signIn) SignIn();
        }

        public void SignIn()
        {
            Api.Token = (string)Ok("/api/auth/login", new JObject { ["username"] = "admin", ["password"] = "123456" })["token"];
        }

        /// <summary>GET when body is null, else POST; the call must succeed.</summary>
        public JToken Ok(string path, JObject body)
        {
            ApiResult r = body == null ? Api.Get(path) : Api.Post(path, body);
            Assert.True(r.Ok, path + ": " + r.Message);
            return r.Data;
        }

        public void Dispose()
        {
            Api.Dispose();
            Host.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        /// <summary>Starts the stand-in stubs/<paramref name="script"/> with python3 and returns it once it prints "listening on &lt;url&gt;".</summary>
        public static Process Stub(string script, out string url, string args = "0", string upgradeDir = null)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", script))) dir = Path.GetDirectoryName(dir);
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", script) + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true };
            if (upgradeDir != null) psi.EnvironmentVariables["UPGRADE_DIR"] = upgradeDir;
            Process p = Process.Start(psi);
            string line = p.StandardOutput.ReadLine();
            url = line.Substring(line.IndexOf("listening on ") + "listening on ".Length);
            return p;
        }
    }
}
