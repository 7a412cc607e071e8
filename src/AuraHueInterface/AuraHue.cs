/*
 * Wraps the service-side HueController behind a flat API of ints, bools and strings. It covers
 * bridge scanning, pairing or connecting, light commands, and status codes translated from the
 * controller's enums. One controller is created per instance, and its stored bridge keys are
 * loaded from the registry at construction. A 100 ms timer drives animated effects, and SetHueMode
 * turns it on only for breathing and color-cycle modes. SetHueMode and the timer callback both
 * lock the controller, so a mode change and an effect tick never run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AuraHueInterface
{
    public class AuraHue
    {
        /// <summary>
        /// Single controller that every method delegates to; it is also the lock object shared by
        /// SetHueMode and the timer callback.
        /// </summary>
        AuraHueService.HueController m_hue;
        System.Timers.Timer m_timer_100ms;
        int m_timer_ticks = 0;

        public AuraHue()
        {
            m_hue = new AuraHueService.HueController();
            m_hue.ReadFromRegistry();
            // Starts disabled; System.Timers raises Elapsed on a thread-pool thread, so ticks run
            // alongside calls made on other threads.
            m_timer_100ms = new System.Timers.Timer(100);
            m_timer_100ms.Elapsed += new System.Timers.ElapsedEventHandler(m_timer_100ms_tick);
            m_timer_100ms.AutoReset = true;
            m_timer_100ms.Enabled = false;
        }

        ~AuraHue()
        {
            m_timer_100ms.Enabled = false;
            m_timer_100ms = null;
        }

        public int GetHueStatus()
        {
            // Maps states to codes 0 to 5. HUE_STATUS_HASKEY and HUE_STATUS_NEEDAUTH, which the
            // controller sets in the middle of a connect, have no case of their own and also
            // report 5.
            switch (m_hue.Status)
            {
                case AuraHueService.HueController.HueStatus.DISCONNECTED:
                    return 0;
                case AuraHueService.HueController.HueStatus.SCANNING:
                    return 1;
                case AuraHueService.HueController.HueStatus.CONNECTING:
                    return 2;
                case AuraHueService.HueController.HueStatus.WAIT_AUTH:
                    return 3;
                case AuraHueService.HueController.HueStatus.CONNECTED:
                    return 4;
                case AuraHueService.HueController.HueStatus.HUE_STATUS_UNKNOW:
                    return 5;
                default:
                    return 5;
            }
        }

        public int RefrshHueBridge()
        {
            try
            {
                // Blocks through the SSDP and then HTTP scans; an exception, a null result or an
                // empty result gives 0, otherwise the number of bridges found.
                var available = m_hue.ScanAvailableBridge();
                if ((available!=null)&&(available.Any()))
                {
                    return available.Count();
                }
            }
            catch (Exception e)
            {
            }
            return 0;
        }

        public bool HueNeedPushButton(string ip)
        {
            return m_hue.NeedPushButton(ip);
        }

        public bool HueConnect(string ip)
        {
            try
            {
                // Blocks until the async connect finishes, which can include up to 20 pairing
                // attempts; a faulted task surfaces through Result and becomes false.
                return m_hue.ConnectAsync(ip).Result;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public bool HueConnectDirect(string ip)
        {
            try {
                return m_hue.ConnectDirect(ip).Result;
            }
            catch(Exception e)
            {
                return false;
            }
        }

        public bool HueDisconnect()
        {
            return m_hue.Disconnect();
        }

        /// <summary>
        /// WRONGIP, a connect to an IP that the last scan did not find, reports 5.
        /// </summary>
        public int GetDisconnectReason()
        {
            // These codes differ from the enum's own numbers: HUE_REASON_WRONGIP (7) reports 5 and
            // UNKNOWN (8) reports 4.
            switch (m_hue.DisconnReason)
            {
                case AuraHueService.HueController.DisconnectReason.NO_ERROR:
                    return 0;
                case AuraHueService.HueController.DisconnectReason.NO_BRIDGE:
                    return 1;
                case AuraHueService.HueController.DisconnectReason.AUTH_FAILED:
                    return 2;
                case AuraHueService.HueController.DisconnectReason.USER_REQUESTED:
                    return 3;
                case AuraHueService.HueController.DisconnectReason.UNKNOWN:
                    return 4;
                case AuraHueService.HueController.DisconnectReason.HUE_REASON_WRONGIP:
                    return 5;
                default:
                    return 0;
            }
        }

        public bool TurnLightsOn(bool on = true)
        {
            return m_hue.TurnLightsOn(on);
        }

        public bool TurnLightsOff()
        {
            return m_hue.TurnLightsOff();
        }

        public List<string> GetAvalibleBridges()
        {
            // A new list of the IPs seen by the last scan, not of the stored bridges.
            return m_hue.AvalibleBridges;
        }

        public void SetHueFrame(int frame)
        {
            m_hue.SyncFrame(frame);
        }

        public bool SetHueRGB(int r, int g, int b)
        {
            return m_hue.ApplyColor(r, g, b);
        }

        public bool SetHueHSB(int hue, int saturation, byte brightness)
        {
            return m_hue.SetHSB(hue, saturation, brightness);
        }

        public bool SetBrightness(byte brightness)
        {
            return m_hue.SetBrightness(brightness);
        }

        public bool SetHueMode(int mode)
        {
            bool success = false;

            lock(m_hue)
            {
                // The int is cast straight to EffectType, so 2 is breathing and 4 is color cycle.
                // The timer follows the controller's Mode after the call. When ApplyEffect fails
                // for lack of a client or lights, Mode and the timer keep their previous state.
                success = m_hue.ApplyEffect((AuraHueService.HueController.EffectType)mode);
                if ((m_hue.Mode == AuraHueService.HueController.EffectType.BREATHING)||(m_hue.Mode == AuraHueService.HueController.EffectType.COLOR_CYCLE))
                {
                    m_timer_100ms.Enabled = true;
                }
                else
                {
                    m_timer_100ms.Enabled = false;
                }
            }

            return success;
        }

        public bool Alert(int times)
        {
            return m_hue.Alert(times);
        }

        public bool Effect(int effect)
        {
            return m_hue.Effect(effect);
        }

        public int GetLightCount()
        {
            return m_hue.GetLightCount();
        }

        private void m_timer_100ms_tick(object sender,
            System.Timers.ElapsedEventArgs e)
        {
            m_timer_ticks++;
            if (m_timer_ticks >= 10)
                m_timer_ticks = 0;

            // Same lock as SetHueMode, so a tick never sees the effect swapped in the middle of a
            // call.
            lock (m_hue)
            {
                m_hue.tick_100ms();
            }
        }
    }
}
