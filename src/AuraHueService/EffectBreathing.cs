/*
 * Fades the lights down and up over a 57-tick (5.7 s) cycle driven by 100 ms ticks. It sends one
 * brightness command with a long transition per half-cycle rather than a command on every tick.
 */
using Q42.HueApi;
using Q42.HueApi.ColorConverters;
using Q42.HueApi.Interfaces;


namespace AuraHueService
{
    class EffectBreathing : Effect
    {
        int m_counter;
        bool m_sleeping = true;
        int m_gcCounter;

        public EffectBreathing(ILocalHueClient client) : base(client)
        {
            m_counter = 1;
            m_sleeping = false;
        }

        public override void SetFrame(int frame)
        {
            // Integer scaling, e.g. frame 100 gives counter 30; a counter of 57 or more wraps to 0
            // on the next tick.
            m_counter = frame * 30 / 100;
        }

        public override void timerhook_100ms()
        {
            m_gcCounter += 1;
            m_counter += 1;
            if (m_counter >= 57)
                m_counter = 0;

            if(m_gcCounter > 500)
            {
                m_gcCounter = 0;
                System.GC.Collect();
            }

            // m_sleeping is armed in ticks 19–27 and 47–56; the next bright window (28–42) or dim
            // window (0–14) then sends once and disarms. Starting at counter 1 with m_sleeping
            // false, the first command is the brighten at tick 28, with transition (47−28)×100 =
            // 1900 ms, timed to end at tick 47.
            if (m_sleeping)
            {
                if (m_counter >= 0 && m_counter < 15)
                {
                    LightCommand command = new LightCommand();
                    command.Brightness = 0;
                    command.TransitionTime = System.TimeSpan.FromMilliseconds((19 - m_counter) * 100);
                    // Not awaited: the tick returns while the request is still in flight.
                    m_client.SendCommandAsync(command);
                    System.GC.Collect();
                    m_sleeping = false;
                }
                else if (m_counter >= 28 && m_counter < 43)
                {
                    LightCommand command = new LightCommand();
                    command.Brightness = 254;
                    command.TransitionTime = System.TimeSpan.FromMilliseconds((47 - m_counter) * 100);
                    m_client.SendCommandAsync(command);
                    System.GC.Collect();
                    m_sleeping = false;
                }
            }
            else if ((m_counter >=19 && m_counter < 28)||(m_counter >= 47 && m_counter < 57))
            {
                m_sleeping = true;
            }
        }
    }
}
