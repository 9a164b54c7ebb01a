using System.Collections.Generic;
using System.Drawing;
using System.Management;
using MODAPI.Debug;
using MODAPI.PCI;
using MODAPI.Processor;
using MODAPI.Util;

namespace MODAPI.Leds
{
    /// <summary>
    /// Contract for one module's lighting controller; zone arguments are bit masks where named
    /// zoneMask, otherwise a single zone.
    /// </summary>
    public interface ILeds
    {
        event ColorChangedEventHandler ColorChanged;

        Color RAINBOW { get; }
        Color Color { get; }
        Dictionary<string, byte> Patterns { get; }
        /// <summary>
        /// Settable so callers can restore the last user pattern after switching modes.
        /// </summary>
        byte LastPattern { get; set; }
        string FirmwareVersion { get; }
        PatternMode PatternMode { get; set; }
        byte Pattern { get; }
        ColorCorrection ColorCorrection { get; }

        void SetColor(byte zoneMask, Color color);
        void SetColor(byte zoneMask, byte R, byte G, byte B);
        void SetBrightness(byte zone, byte brightness, bool changeImmediately);
        /// <summary>
        /// The second parameter is a speed value despite its name.
        /// </summary>
        void SetSpeed(byte zone, byte brightness, bool changeImmediately);
        void SetTiming(byte zone, int onTime, int offTime);
        /// <summary>
        /// Nullable colour channels let a standard pattern run without supplying a colour.
        /// </summary>
        void SetStandardPattern(byte patternMode, byte? R, byte? G, byte? B);
        void SetUserPattern(byte zoneMask, byte pattern);
    }
}
