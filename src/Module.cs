using MODAPI.Leds;

namespace MODAPI
{
	public delegate void ModuleTemperatureChangedDelegate(Module module, decimal temperature);

	/// <summary>
	/// Values are 16-bit PCI vendor IDs.
	/// </summary>
	public enum VendorId : uint
	{
		INTEL  = 0x8086,
		ATIAMD = 0x1002,
		AMD    = 0x1022,
		NVIDIA = 0x10DE,
		VIA    = 0x1106
	}

	/// <summary>
	/// Values are bus addresses of the functions found on a memory stick.
	/// </summary>
	public enum ModuleFunction : int
	{
		EPROM         = 0xA0,
		Temperature   = 0x30,
		SmartTracer   = 0x40,
		SmartTracer2  = 0x72,
		TracerInit    = 0x4E,
		WriteProtect  = 0x60,
		ENE           = 0x9E
	}
}
