using System.Collections.Generic;
using System.Drawing;

namespace MODAPI.Leds
{
	/// <summary>
	/// Receives the colour value shared by all instances. Handlers may run on thread-pool threads.
	/// </summary>
	public delegate void ColorChangedEventHandler(Color color);

	/// <summary>
	/// Contract for one module's lighting controller; zone arguments are bit masks where named
	/// zoneMask, otherwise a single zone.
	/// </summary>
	public interface ILeds
    {
		event ColorChangedEventHandler ColorChanged;
		/// <summary>
		/// Marker colour meaning "no fixed colour"; compare a returned Color against it rather than
		/// against a literal value.
		/// </summary>
		Color RAINBOW { get; } 
		ColorCorrection ColorCorrection { get; }
		PatternMode PatternMode { get; set; }
        string FirmwareVersion { get; }
		Color Color { get; }
		Dictionary<string, byte> Patterns { get; }
		/// <summary>
		/// Held in software and set by the pattern setters; the static SetColor reads the first
		/// stick's value to decide whether to apply correction. Settable so callers can restore the
		/// last user pattern after switching modes.
		/// </summary>
		byte LastPattern { get; set; }
		byte Pattern { get; }

		void SetColor(byte zoneMask, Color color);
		void SetColor(byte zoneMask, byte R, byte G, byte B);
		void SetBrightness(byte zone, byte brightness, bool changeImmediately);
		void SetSpeed(byte zone, byte speed, bool changeImmediately);
		void SetTiming(byte zone, int onTime, int offTime);
		void SetStandardPattern(byte patternMode, byte? R, byte? G, byte? B, byte speed);
		/// <summary>
		/// Nullable colour channels let a standard pattern run without supplying a colour.
		/// </summary>
		void SetStandardPattern(byte patternMode, byte? R, byte? G, byte? B);
		void SetUserPattern(byte zoneMask, byte pattern);
    }
}
