// Replacement for the Q42.HueApi package, which the registry does not serve: the RGB colour and
// its conversion to the CIE xy colour that a light command sends.
using System;

namespace Q42.HueApi.ColorConverters
{
    /// <summary>
    /// Red, green and blue in 0-1.
    /// </summary>
    public class RGBColor
    {
        public double R { get; private set; }
        public double G { get; private set; }
        public double B { get; private set; }

        public RGBColor(int red, int green, int blue) : this(red / 255.0, green / 255.0, blue / 255.0)
        {
        }

        public RGBColor(double red, double green, double blue)
        {
            R = red;
            G = green;
            B = blue;
        }
    }
}

namespace Q42.HueApi.ColorConverters.Original
{
    public static class LightCommandExtensions
    {
        /// <summary>
        /// Fills the command's xy from sRGB: gamma expansion, then the wide-gamut D65 matrix,
        /// which serves every model. Black has no chromaticity and gives [0, 0].
        /// </summary>
        public static void SetColor(this LightCommand command, RGBColor color, string modelId)
        {
            double r = Expand(color.R), g = Expand(color.G), b = Expand(color.B);
            double x = r * 0.664511 + g * 0.154324 + b * 0.162028;
            double y = r * 0.283881 + g * 0.668433 + b * 0.047685;
            double z = r * 0.000088 + g * 0.072310 + b * 0.986039;
            double sum = x + y + z;
            command.ColorCoordinates = sum == 0 ? new[] { 0.0, 0.0 } : new[] { x / sum, y / sum };
        }

        static double Expand(double value)
        {
            return value > 0.04045 ? Math.Pow((value + 0.055) / 1.055, 2.4) : value / 12.92;
        }
    }
}
