/*
 * Holds per-channel multipliers fixed at construction. The LED code multiplies each colour byte by
 * its factor before sending it, except while Water Wave runs. The default leaves every channel
 * unchanged, and the Gen1 variant cuts green to 30%.
 */
namespace MODAPI.Leds
{
    public abstract class ColorCorrection
    {
        public readonly double Red = 1.0d;
        public readonly double Green = 1.0d;
        public readonly double Blue = 1.0d;

        internal ColorCorrection(double red, double green, double blue)
        {
            this.Red = red;
            this.Green = green;
            this.Blue = blue;
        }
    }

    public class DefaultColorCorrection : ColorCorrection
    {
        internal DefaultColorCorrection() : base(1.0d, 1.0d, 1.0d)
        {
        }
    }

    public class Gen1ColorCorrection : ColorCorrection
    {
        internal Gen1ColorCorrection() : base(1.0d, 0.30d, 1.0d)
        {
        }
    }
}
