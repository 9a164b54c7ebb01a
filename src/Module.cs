using MODAPI.Leds;
using MODAPI.SmBus;
using MODAPI.SPD;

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
		ENE           = 0x9E,
		GenericSPD    = 0x6C
	}

	/// <summary>
	/// One memory stick: its slot on the bus, its SPD and, where it has one, its lighting controller.
	/// </summary>
	public class Module
	{
		private readonly ISmBus smBus;

		/// <summary>
		/// Reads the stick's SPD and, on DDR4, looks for its lighting controller, so that no later
		/// register sequence is broken into by these reads.
		/// </summary>
		internal Module(ISmBus smBus, ushort slot)
		{
			this.smBus = smBus;
			this.Slot = slot;

			// Both 256-byte pages for DDR4, the first page otherwise.
			byte[] data = new byte[smBus.ReadModuleByte(slot, ModuleFunction.EPROM, 2) == 12 ? 512 : 256];
			for (ushort i = 0; i < data.Length; i++)
			{
				data[i] = smBus.ReadModuleByte(slot, ModuleFunction.EPROM, i);
			}
			this.Spd = new Spd(data);

			if (this.Spd.ModuleType == ModuleType.DDR4 && this.GetSPDByte(129) != 0xFF)
			{
				this.Leds = new Ddr4EneGen2(this, new DefaultColorCorrection());
			}
		}

		public ushort Slot { get; }

		public Spd Spd { get; }

		/// <summary>
		/// Null unless the stick is DDR4 and its lighting controller answers.
		/// </summary>
		public ILeds Leds { get; }

		// Each call is one transfer to the stick's lighting controller; the first argument is the command.
		public void WriteSPDWord(byte command, ushort value)
		{
			this.smBus.WriteModuleWord(this.Slot, ModuleFunction.ENE, command, value);
		}

		public void WriteSPDByte(byte command, byte value)
		{
			this.smBus.WriteModuleByte(this.Slot, ModuleFunction.ENE, command, value);
		}

		public byte GetSPDByte(byte command)
		{
			return this.smBus.ReadModuleByte(this.Slot, ModuleFunction.ENE, command);
		}
	}
}
