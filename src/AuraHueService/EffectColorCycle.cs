/*
 * Steps the lights around the hue circle over an 80-tick (8 s) cycle driven by 100 ms ticks. It
 * sends a full-saturation color on every fourth tick, converted from HSV to RGB locally.
 */
using Q42.HueApi;
using Q42.HueApi.Interfaces;
using Q42.HueApi.ColorConverters;
using Q42.HueApi.ColorConverters.Original;

namespace AuraHueService
{
    class EffectColorCycle : Effect
    {
        int m_counter = 0;
        int m_gcCounter = 0;

        public EffectColorCycle(ILocalHueClient client): base(client)
        {
        }

        public override void SetFrame(int frame)
        {
            // Maps a frame onto the 80-tick counter with truncation, e.g. frame 100 gives 31.
            m_counter = (int)(frame * 31.25 / 100);
        }

        public override void timerhook_100ms()
        {
            m_gcCounter += 1;
            m_counter += 1;
            if (m_counter >= 80)
                m_counter = 0;

            if (m_gcCounter > 500)
            {
                m_gcCounter = 0;
                System.GC.Collect();
            }

            // Only counters divisible by 4 send, giving 20 colors per cycle, one every 400 ms.
            if (m_counter % 4 != 0)
            {
                return;
            }

            // Hue runs one step ahead of the counter in 18-degree steps: counter 0 gives 4×360/80
            // = 18°, and counter 76 gives 0°. Brightness stays fixed at 178/255.
            RGB rgb = RgbFromHsv(new HSV { hue = ((m_counter+4)%80) * 360 / 80, sat = 1, val = 178f/255f });
            var command = new LightCommand();
            command.SetColor(new RGBColor(rgb.r, rgb.g, rgb.b), "LCT001");
            m_client.SendCommandAsync(command);
        }

        private static RGB RgbFromHsv(HSV input)
        {
            RGB output = new RGB();

            // Six-sector conversion; hue must be 0–359, since section 6 matches no case and leaves
            // black. E.g. hue 18 gives section 0 and fraction 0.3, so r = v ≈ 0.698, g = t ≈ 0.209
            // and b = p = 0.
            int section = input.hue / 60;
            float fraction = input.hue / 60f - section;
            float v = input.val;
            float p = input.val * (1 - input.sat);
            float q = input.val * (1 - fraction * input.sat);
            float t = input.val * (1 - (1 - fraction) * input.sat);

            switch (section)
            {
                case 0:
                    output.r = v; output.g = t; output.b = p;
                    break;
                case 1:
                    output.r = q; output.g = v; output.b = p;
                    break;
                case 2:
                    output.r = p; output.g = v; output.b = t;
                    break;
                case 3:
                    output.r = p; output.g = q; output.b = v;
                    break;
                case 4:
                    output.r = t; output.g = p; output.b = v;
                    break;
                case 5:
                    output.r = v; output.g = p; output.b = q;
                    break;
            }

            return output;
        }

        struct HSV
        {
            public int hue;
            public float sat;
            public float val;
        }
        struct RGB
        {
            public float r;
            public float g;
            public float b;
        }
    }
}
