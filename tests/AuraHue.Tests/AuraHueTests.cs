using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AuraHueInterface;
using HueBridge;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AuraHueTests
{
    /// <summary>
    /// The public calls of AuraHue, against bridge stand-ins hosted in this process on free ports,
    /// with the registry in a new folder.
    /// </summary>
    public class AuraHueTests
    {
        static readonly Bridge s_bridge;
        static string s_ip;

        static AuraHueTests()
        {
            // A new GUID folder is set before any AuraHue is created, so keys paired in this run
            // do not mix with those of earlier runs.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "AuraHueTests-" + Guid.NewGuid().ToString("N")));
            s_bridge = Start(out s_ip);
            var hue = new AuraHue();
            Scan(hue, s_ip, s_ip);
            s_bridge.PressLinkButton();
            // The result is not asserted here. Tests learn of it through Connected, whose
            // HueConnectDirect depends on the key this stores.
            hue.HueConnect(s_ip);
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free TCP port. It is released at once so the Bridge
        /// can bind that number for both HTTP and its UDP SSDP socket.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Bridge Start(out string ip)
        {
            int port = FreePort();
            // Two reachable lights plus one unreachable, which is why GetLightCount is expected to
            // give 2.
            var bridge = new Bridge(port, 2);
            bridge.Start();
            // The host:port string serves as SSDP endpoint, discovery host and API address alike.
            ip = "127.0.0.1:" + port;
            return bridge;
        }

        static int Scan(AuraHue hue, string ssdpIp, string discoveryIp)
        {
            Environment.SetEnvironmentVariable("HUE_SSDP_ENDPOINT", ssdpIp);
            Environment.SetEnvironmentVariable("HUE_DISCOVERY_URL", "http://" + discoveryIp + "/discovery");
            // Returns the number of bridges found, which the tests compare with 1 or 0.
            return hue.RefrshHueBridge();
        }

        /// <summary>
        /// A new AuraHue, as in a later run, connected with the key stored for the shared bridge.
        /// </summary>
        static AuraHue Connected()
        {
            var hue = new AuraHue();
            Assert.True(hue.HueConnectDirect(s_ip));
            return hue;
        }

        static JToken State()
        {
            // Light 1 is reachable, so every command applied to the reachable lights shows in its
            // state.
            return s_bridge.Lights["1"]["state"];
        }

        [Fact]
        public void Scan_FindsBridgesBySsdp_ElseByHttpDiscovery_ElseNone()
        {
            var hue = new AuraHue();
            // A freed port that nothing listens on, so SSDP and discovery through it find nothing.
            string silent = "127.0.0.1:" + FreePort();
            string ip;
            Start(out ip);

            // The first scan finds the bridge by SSDP alone, the second by discovery alone, and
            // the third by neither.
            Assert.Equal(1, Scan(hue, ip, silent));
            Assert.Equal(new[] { ip }, hue.GetAvalibleBridges());
            Assert.Equal(1, Scan(hue, silent, ip));
            Assert.Equal(new[] { ip }, hue.GetAvalibleBridges());
            Assert.Equal(0, Scan(hue, silent, silent));
            // A new HueController, with both settings still on the silent port, gives an empty
            // list.
            Assert.Empty(new AuraHueService.HueController().ScanAvailableBridge());
        }

        [Fact]
        public void Pair_AfterLinkButton_ConnectsAndStoresTheKey()
        {
            var hue = new AuraHue();
            Assert.Equal(0, hue.GetHueStatus());
            string ip;
            Bridge bridge = Start(out ip);
            Scan(hue, ip, ip);
            // The bridge is new to this registry, so a press is needed. Afterwards a new AuraHue
            // on the same ip needs none, because the key was stored.
            Assert.True(hue.HueNeedPushButton(ip));
            bridge.PressLinkButton();
            Assert.True(hue.HueConnect(ip));
            Assert.Equal(4, hue.GetHueStatus());

            var later = new AuraHue();
            Scan(later, ip, ip);
            Assert.False(later.HueNeedPushButton(ip));
        }

        [Fact]
        public void Pair_Fails_ForAnUnscannedIp_WithoutAStoredKey_OrWithoutAPress()
        {
            var hue = new AuraHue();
            string ip;
            Start(out ip);
            // The stopwatch holds both failed attempts on the unscanned ip to under 2 seconds in
            // total.
            var watch = Stopwatch.StartNew();
            Assert.False(hue.HueConnect(ip));
            // Reason 5 is given for an ip that was never scanned. After the scan, reason 2 is
            // given when the link button was not pressed.
            Assert.Equal(5, hue.GetDisconnectReason());
            Assert.False(hue.HueConnectDirect(ip));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2));

            Scan(hue, ip, ip);
            Assert.False(hue.HueConnect(ip));
            Assert.Equal(2, hue.GetDisconnectReason());
        }

        [Fact]
        public void ConnectDirect_WithTheStoredKey_CountsReachableLights()
        {
            AuraHue hue = Connected();
            Assert.Equal(4, hue.GetHueStatus());
            Assert.Equal(2, hue.GetLightCount());
        }

        [Fact]
        public void LightCalls_FailBeforeConnectionAndAfterDisconnect()
        {
            var hue = new AuraHue();
            AssertLightCallsFail(hue);
            Assert.True(hue.HueConnectDirect(s_ip));
            Assert.True(hue.HueDisconnect());
            // Reason 3 follows an explicit HueDisconnect, and status drops back to 0.
            Assert.Equal(3, hue.GetDisconnectReason());
            Assert.Equal(0, hue.GetHueStatus());
            AssertLightCallsFail(hue);
        }

        static void AssertLightCallsFail(AuraHue hue)
        {
            Assert.False(hue.TurnLightsOn());
            Assert.False(hue.SetHueRGB(255, 0, 0));
            Assert.False(hue.SetHueHSB(100, 100, 100));
            Assert.False(hue.SetBrightness(100));
            Assert.False(hue.SetHueMode(2));
            Assert.False(hue.Alert(1));
        }

        [Fact]
        public void TurnLightsOffAndOn()
        {
            AuraHue hue = Connected();
            Assert.True(hue.TurnLightsOff());
            Assert.False((bool)State()["on"]);
            Assert.True(hue.TurnLightsOn());
            Assert.True((bool)State()["on"]);
        }

        [Fact]
        public void Colour_FromRgb_FromHsb_AndBrightness_WithInvalidValuesRefused()
        {
            AuraHue hue = Connected();
            Assert.True(hue.SetHueRGB(255, 0, 0));
            // Pure red through the wide-gamut conversion gives x = 0.664511 / 0.94848, about 0.70.
            Assert.True((double)State()["xy"][0] > 0.6);
            Assert.True(hue.SetHueHSB(30000, 200, 100));
            Assert.Equal(30000, (int)State()["hue"]);
            Assert.Equal(200, (int)State()["sat"]);
            Assert.True(hue.SetBrightness(50));
            Assert.Equal(50, (int)State()["bri"]);
            // Hue 70000 lies above the bridge's 0-65535 range and must be refused.
            Assert.False(hue.SetHueHSB(70000, 200, 100));
        }

        [Fact]
        public void Modes_StaticClearsTheEffect_ColourCycleLoops_BreathingTicks()
        {
            AuraHue hue = Connected();
            Assert.True(hue.SetHueMode(4));
            Assert.Equal("colorloop", (string)State()["effect"]);
            Assert.True(hue.SetHueMode(1));
            Assert.Equal("none", (string)State()["effect"]);

            // Brightness 10 marks the start. From frame 63 the fade up to 254 comes about 10 ticks
            // (about 1 s) later, so the loop polls for up to 40 × 100 ms.
            hue.SetBrightness(10);
            Assert.True(hue.SetHueMode(2));
            hue.SetHueFrame(63);
            for (int i = 0; i < 40 && (int)State()["bri"] == 10; i++)
                Thread.Sleep(100);
            hue.SetHueMode(1);
            Assert.Equal(254, (int)State()["bri"]);
        }

        [Fact]
        public void AlertAndBridgeEffect()
        {
            AuraHue hue = Connected();
            Assert.True(hue.Alert(1));
            // Alert 1 and Effect 1 map to "select" and "colorloop" in the client's request body.
            Assert.Equal("select", (string)State()["alert"]);
            Assert.True(hue.Effect(1));
            Assert.Equal("colorloop", (string)State()["effect"]);
            Assert.True(hue.Effect(0));
            Assert.Equal("none", (string)State()["effect"]);
        }
    }
}
