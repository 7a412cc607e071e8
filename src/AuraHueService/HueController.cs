/*
 * Manages one Hue bridge connection through the Q42 HueApi client: it finds bridges by SSDP with
 * an HTTP fallback, pairs or reuses an app key, and sends light commands. Two IP-to-key maps share
 * the work. m_bridgeDb is persisted in the registry, and m_bridgeAvail holds the last scan's
 * bridges with a stored key or an empty string. Connecting expects a prior scan, picks key reuse
 * or push-button pairing, and proves the key by switching the lights on. It then records the
 * reachable lights, which every color and effect call requires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Q42.HueApi;
using Q42.HueApi.Models.Bridge;
using Q42.HueApi.Models.Groups;
using Q42.HueApi.Interfaces;
using Q42.HueApi.NET;
using Q42.HueApi.ColorConverters.Original;
using Q42.HueApi.ColorConverters;

namespace AuraHueService
{
    class HueController
    {
        /// <summary>
        /// Maps IP to app key for each bridge connected so far; loaded by ReadFromRegistry and
        /// written back after each successful connect.
        /// </summary>
        Dictionary<string, string> m_bridgeDb = new Dictionary<string, string>();
        /// <summary>
        /// Rebuilt by each scan, and a connect also adds the connected IP. CheckApiKey detects a
        /// wrong IP by failing to find it here.
        /// </summary>
        Dictionary<string, string> m_bridgeAvail = new Dictionary<string, string>();
        ILocalHueClient m_hueClient;
        HueStatus m_status = HueStatus.DISCONNECTED;
        DisconnectReason m_disconReason = DisconnectReason.NO_ERROR;
        /// <summary>
        /// Reachable lights from the last connect; an empty list makes color, brightness, HSB,
        /// effect and frame calls do nothing.
        /// </summary>
        List<Light> m_lights = new List<Light>();
        /// <summary>
        /// Only breathing mode sets this; tick_100ms and SyncFrame forward to it when it is
        /// non-null.
        /// </summary>
        Effect m_effect;
        string m_selectIp = string.Empty;
        EffectType m_mode = EffectType.NONE;
        /// <summary>
        /// Lets tick_100ms skip the first tick after breathing is chosen.
        /// </summary>
        bool m_dummyTicked = false;

        /// <summary>
        /// Number of pairing attempts; each failed attempt sleeps 1 s, giving roughly 20 s plus
        /// request time to press the link button.
        /// </summary>
        const int m_retryCount = 20;

        const string REG_ROOT = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\BRIVERIA\AURA\ASUSHUE";

        #region Enums
        public enum DisconnectReason
        {
            NO_ERROR,
            NO_BRIDGE,
            AUTH_FAILED,
            USER_REQUESTED,
            HUE_REASON_WRONGIP = 7,
            UNKNOWN = 8,
        }

        /// <summary>
        /// Values match the ints that SetHueMode casts: 0 NONE, 1 STATIC_COLOR, 2 BREATHING, 3
        /// UNKNOWN_3, 4 COLOR_CYCLE.
        /// </summary>
        public enum EffectType
        {
            NONE,
            STATIC_COLOR,
            BREATHING,
            UNKNOWN_3,
            COLOR_CYCLE
        }

        public enum HueStatus
        {
            DISCONNECTED,
            SCANNING,
            CONNECTING,
            WAIT_AUTH,
            CONNECTED,
            /// <summary>
            /// HASKEY and NEEDAUTH are set during a connect and replaced by CONNECTED or
            /// DISCONNECTED before it returns. The exception is ConnectDirect with no stored key,
            /// which can leave HUE_STATUS_NEEDAUTH.
            /// </summary>
            HUE_STATUS_HASKEY = 5,
            HUE_STATUS_NEEDAUTH,
            HUE_STATUS_UNKNOW,
        }
        #endregion

        #region Properties
        public EffectType Mode
        {
            get { return m_mode; }
        }
        public HueStatus Status
        {
            get { return m_status; }
        }

        public List<string> BridgesStore
        {
            get {
                return m_bridgeDb.Keys.ToList();
            }
        }

        public List<string> AvalibleBridges
        {
            get
            {
                if (m_bridgeAvail != null)
                {
                    return m_bridgeAvail.Keys.ToList();
                }
                return null;
            }
        }

        public DisconnectReason DisconnReason
        {
            get { return m_disconReason; }
        }
        #endregion

        #region External function

        private string RemovePort(string ip)
        {
            int idx = ip.IndexOf(":");
            if (idx > 0)
            {
                return ip.Remove(idx);
            }
            else
            {
                return ip;
            }
        }

        public void ReadFromRegistry()
        {
            // Registry.GetValue returns null only when the key itself is missing, so the first run
            // creates the key with an Exist flag and two empty multi-string lists.
            if (Registry.GetValue(REG_ROOT, "Exist", 0) == null)
            {
                Registry.SetValue(REG_ROOT, "Exist", 1, RegistryValueKind.DWord);
                Registry.SetValue(REG_ROOT, "IpList", new string[] { });
                Registry.SetValue(REG_ROOT, "KeyList", new string[] { });
            }

            var ips  = (string[])Registry.GetValue(REG_ROOT, "IpList", new string[] { });
            var keys = (string[])Registry.GetValue(REG_ROOT, "KeyList", new string[] { });

            // IpList and KeyList are parallel, so keys[i] belongs to ips[i]. KeyList must be at
            // least as long as IpList and IPs must not repeat, because Add throws on a duplicate.
            for (int i = 0; i < ips.Length; i++)
                m_bridgeDb.Add(ips[i], keys[i]);
        }

        public void SaveToRegistry(string regRoot)
        {
            string[] ipSave = new string[m_bridgeDb.Count];
            string[] keySave = new string[m_bridgeDb.Count];

            int sv=0;
            // One pass over the dictionary fills both arrays, keeping each IP and its key at the
            // same index for ReadFromRegistry.
            foreach (var entry in m_bridgeDb)
            {
                ipSave[sv] = entry.Key;
                keySave[sv] = entry.Value;
                sv++;
            }

            Registry.SetValue(regRoot, "IpList", ipSave);
            Registry.SetValue(regRoot, "KeyList", keySave);
        }

        async Task<IEnumerable<LocatedBridge>> ScanHttpBridgeAsync()
        {
            var locator = new HttpBridgeLocator();
            return await locator.LocateBridgesAsync(TimeSpan.FromSeconds(5));
        }

        async Task<IEnumerable<LocatedBridge>> ScanSSDPBridgeAsync()
        {
            var locator = new SSDPBridgeLocator();
            return await locator.LocateBridgesAsync(TimeSpan.FromSeconds(5));
        }

        private void AddAvalibleBridges(IEnumerable<LocatedBridge> bridges)
        {
            try
            {
                if ((bridges != null)&&(bridges.Any()))
                {
                    foreach (var bridge in bridges)
                    {
                        // Duplicate IPs collapse into one entry; the key comes from the store, or
                        // is empty when this bridge was never paired.
                        m_bridgeAvail[bridge.IpAddress] = m_bridgeDb.ContainsKey(bridge.IpAddress) ? m_bridgeDb[bridge.IpAddress] : "";
                    }
               }
            }
            catch (Exception e)
            {
            }
        }

        public IEnumerable<LocatedBridge> ScanAvailableBridge()
        {
            // Clears the previous results first, so a failed scan leaves no available bridges.
            m_bridgeAvail.Clear();
            Task<IEnumerable<LocatedBridge>> bridgeIPs = null;
            int count = 0;
            m_status = HueStatus.SCANNING;

            try
            {
                bridgeIPs = ScanSSDPBridgeAsync();
                count = bridgeIPs.Result.Count();
            }
            catch (Exception e)
            {
            }

            // The HTTP lookup runs only when SSDP threw or found nothing; each locator waits up to
            // 5 s, so a scan can block about 10 s.
            if (count == 0)
            {
                try
                {
                    bridgeIPs = ScanHttpBridgeAsync();
                    count = bridgeIPs.Result.Count();
                }
                catch (Exception e)
                {
                    // Guarantees that bridgeIPs ends as a successfully completed task, so the
                    // Result reads below do not throw.
                    bridgeIPs = Task.FromResult(Enumerable.Empty<LocatedBridge>());
                }
            }
            AddAvalibleBridges(bridgeIPs.Result);
            return bridgeIPs.Result;
        }

        void CheckApiKey(string selectIp)
        {
            try
            {
                // The indexer throws KeyNotFoundException for an IP the last scan did not add,
                // which is the wrong-IP case below.
                if (m_bridgeAvail[selectIp] != string.Empty)
                    m_status = HueStatus.HUE_STATUS_HASKEY;
                else
                    m_status = HueStatus.HUE_STATUS_NEEDAUTH;
            }
            catch (Exception e)
            {
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.HUE_REASON_WRONGIP;
            }
        }

        public bool NeedPushButton(string selectIp)
        {
            try
            {
                CheckApiKey(selectIp);
            }
            catch (Exception e)
            {
            }

            // Any state other than HUE_STATUS_HASKEY, including the wrong-IP DISCONNECTED, reports
            // that pairing is needed.
            if (m_status == HueStatus.HUE_STATUS_HASKEY)
                return false;
            return true;
        }

        /// <summary>
        /// Connects with the stored key, never pairing; returns false if no key is stored.
        /// </summary>
        public async Task<bool> ConnectDirect(string ip)
        {
            // The key comes from the persisted store rather than the scan, so an IP missing from
            // the last scan can still connect. In that case CheckApiKey's WRONGIP is later
            // overwritten by NO_ERROR or AUTH_FAILED.
            m_status = HueStatus.HUE_STATUS_HASKEY;
            CheckApiKey(ip);
            string strKey = m_bridgeDb.ContainsKey(ip) ? m_bridgeDb[ip] : string.Empty;

            if (strKey == string.Empty)
            {
                return false;
            }

            m_hueClient = new LocalHueClient(ip, strKey);
            // Switching the lights on serves as the key check: any error result or exception from
            // the bridge fails the connect.
            var ok = TurnLightsOn();

            if (!ok)
            {
                strKey = string.Empty;
            }
            else
            {
                m_bridgeAvail[ip] = strKey;
                m_bridgeDb[ip] = strKey;

                m_status = HueStatus.CONNECTED;
                m_disconReason = DisconnectReason.NO_ERROR;
            }

            if (m_status == HueStatus.CONNECTED)
            {
                // Lights are listed before saving, so GetLightCount and the light commands work as
                // soon as this returns true.
                await EnumerateLight();
                SaveToRegistry(REG_ROOT);
            }
            else
            {
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.AUTH_FAILED;
            }

            return m_status == HueStatus.CONNECTED;
        }

        public async Task<bool> ConnectAsync(string ip)
        {
            CheckApiKey(ip);

            // Only the wrong-IP case returns here; a scanned IP without a key goes on to pairing.
            if(m_status == HueStatus.DISCONNECTED)
                return false;

            string strKey = string.Empty;
            var needPushButton = NeedPushButton(ip);

            // Created without a key; Initialize below supplies either the stored key or the one
            // obtained by pairing.
            m_hueClient = new LocalHueClient(ip);

            if (!needPushButton)
            {
                m_status = HueStatus.HUE_STATUS_HASKEY;
                strKey = m_bridgeAvail[ip];
            }
            else
            {
                m_status = HueStatus.HUE_STATUS_NEEDAUTH;
                for (int retry = 0; retry < m_retryCount; ++retry)
                {
                    m_status = HueStatus.WAIT_AUTH;
                    try
                    {
                        // A thrown call sleeps 1 s, blocking the thread, and then retries; the
                        // first non-empty key ends the loop.
                        strKey = await m_hueClient.RegisterAsync("BriveriaAuraHue", "AuraHueDevice");
                    }
                    catch (Exception e)
                    {
                        strKey = string.Empty;
                        System.Threading.Thread.Sleep(1000);
                    }

                    if (strKey != string.Empty)
                    {
                        m_status = HueStatus.HUE_STATUS_HASKEY;
                        break;
                    }
                }

                // After 20 attempts with no key, the connect fails as AUTH_FAILED without touching
                // either map.
                if (strKey == string.Empty)
                {
                    m_status = HueStatus.DISCONNECTED;
                    m_disconReason = DisconnectReason.AUTH_FAILED;
                    return false;
                }
            }

            // From here on the path matches ConnectDirect: prove the key by switching lights on,
            // then store it, enumerate the lights and save.
            m_hueClient.Initialize(strKey);
            var ok = TurnLightsOn();

            if (!ok)
            {
                strKey = string.Empty;
            }
            else
            {
                m_bridgeAvail[ip] = strKey;
                m_bridgeDb[ip] = strKey;

                m_status = HueStatus.CONNECTED;
                m_disconReason = DisconnectReason.NO_ERROR;
            }

            if (m_status == HueStatus.CONNECTED)
            {
                await EnumerateLight();
                SaveToRegistry(REG_ROOT);
            }
            else
            {
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.AUTH_FAILED;
            }

            return m_status == HueStatus.CONNECTED;
        }

        async Task EnumerateLight()
        {
            m_lights.Clear();

            var lights = await m_hueClient.GetLightsAsync();
            foreach (var item in lights)
            {
                // IsReachable is nullable, so == true counts an unknown state as unreachable.
                if (item.State.IsReachable == true)
                {
                    m_lights.Add(item);
                }
            }
        }

        public bool Disconnect()
        {
            // Always returns true; when there is no client, the status and reason are left
            // unchanged.
            if (m_hueClient != null)
            {
                m_hueClient = null;
                m_status = HueStatus.DISCONNECTED;
                m_disconReason = DisconnectReason.USER_REQUESTED;
            }
            return true;
        }

        private bool Success(HueResults results)
        {
            // Any result carrying an error fails the whole command; an empty result set counts as
            // success.
            foreach (var result in results)
            {
                if (result.Error != null)
                {
                    return false;
                }
            }
            return true;
        }

        public bool TurnLightsOn(bool on = true)
        {
            try
            {
                LightCommand command = new LightCommand();
                command.On = on;
                // Blocks on the request; GetAwaiter().GetResult() rethrows the original exception,
                // and the catch turns it into false, as it also does when no client exists yet.
                var results = m_hueClient.SendCommandAsync(command).GetAwaiter().GetResult();
                return Success(results);
            }
            catch(Exception e)
            {
                return false;
            }
        }

        public bool Alert(int times)
        {
            LightCommand command = new LightCommand();
            // 1 sends Alert.Once and 2 sends Alert.Multiple; 0 and any other value send
            // Alert.None.
            switch(times)
            {
                case 0:
                    command.Alert = Q42.HueApi.Alert.None;
                    break;
                case 1:
                    command.Alert = Q42.HueApi.Alert.Once;
                    break;
                case 2:
                    command.Alert = Q42.HueApi.Alert.Multiple;
                    break;
                default:
                    command.Alert = Q42.HueApi.Alert.None;
                    break;
            }
            return SendCommand(command);
        }

        public bool Effect(int effect)
        {
            LightCommand command = new LightCommand();
            // 1 starts the bridge's own color loop; 0 and any other value stop it.
            switch (effect)
            {
                case 0:
                    command.Effect = Q42.HueApi.Effect.None;
                    break;
                case 1:
                    command.Effect = Q42.HueApi.Effect.ColorLoop;
                    break;
                default:
                    command.Effect = Q42.HueApi.Effect.None;
                    break;
            }
            return SendCommand(command);
        }

        public bool TurnLightsOff()
        {
            return TurnLightsOn(false);
        }

        public bool ApplyColor(int r, int g, int b)
        {
            // Requires a client and at least one reachable light, as SetHSB and SetBrightness do;
            // otherwise returns false without sending.
            if(m_hueClient != null&&(m_lights.Count()>0))
            {
                LightCommand command = new LightCommand();
                command.SetColor(new RGBColor(r, g, b), "LCT001");
                return SendCommand(command);
            }
            return false;
        }

        public bool SetHSB(int hue, int saturation, byte brightness)
        {
            if (m_hueClient != null&&(m_lights.Count() > 0))
            {
                LightCommand command = new LightCommand();
                // Values go to the bridge unscaled, so the caller supplies them in the bridge's
                // own units.
                command.Hue = hue;
                command.Saturation = saturation;
                command.Brightness = brightness;
                return SendCommand(command);
            }
            return false;
        }

        private bool SendCommand(LightCommand command)
        {
            try
            {
                var results = m_hueClient.SendCommandAsync(command).GetAwaiter().GetResult();
                return Success(results);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public bool SetBrightness(byte brightness)
        {
            if (m_hueClient != null && (m_lights.Count() > 0))
            {
                LightCommand command = new LightCommand();
                command.Brightness = brightness;
                return SendCommand(command);
            }
            return false;
        }

        public bool ApplyEffect(EffectType effect_type)
        {
            // Fails without changing the mode when there is no client or no reachable light.
            // Otherwise it returns true even if the effect command itself failed.
            if ((m_hueClient == null) || (m_lights.Count() == 0))
            {
               return false;
            }

            switch(effect_type)
            {
                case EffectType.STATIC_COLOR:
                    //Transit to normal
                    Effect(0);
                    m_effect = null;
                    break;
                case EffectType.BREATHING:
                    //Transit to normal
                    Effect(0);
                    // A fresh breathing effect starts at counter 1, and the skip-first-tick flag
                    // is reset.
                    m_effect = new EffectBreathing(m_hueClient);
                    m_dummyTicked = false;
                    break;
                case EffectType.COLOR_CYCLE:
                    // Color cycle uses the bridge's color loop and clears m_effect, so timer ticks
                    // send nothing in this mode.
                    m_effect = null;
                    Effect(1);
                    break;
                default:
                    break;
            }
            // NONE, UNKNOWN_3 and out-of-range values send nothing and keep the current m_effect,
            // but they still become the mode.
            m_mode = effect_type;
            return true;
        }

        public void SyncFrame(int frame)
        {
            if ((m_hueClient == null) || (m_lights.Count() == 0))
            {
                return;
            }

            if(m_effect!=null)
            {
                // Only breathing ever sets an effect, so frames affect only that mode.
                m_effect.SetFrame(frame);
            }
        }

        public void tick_100ms()
        {
            if(!m_dummyTicked)
            {
                m_dummyTicked = true;
                return;
            }
            if (m_effect!=null)
            {
                m_effect.timerhook_100ms();
            }
        }

        public int GetLightCount()
        {
            // Counts reachable lights as of the last successful connect; lights that are added or
            // become unreachable later are not reflected.
            return m_lights.Count();
        }
        #endregion
    }
}
