/*
 * Holds register addresses, bit masks, a size and command codes as constants, and one routine that
 * writes one register on the first stick in the motherboard's module list. The routine uses the
 * same transfer pair as the LED code: the register address with command 0, then the data byte with
 * command 1.
 */
namespace MODAPI.Firmware
{
	public class EneFlash
	{
		public const ushort REG_E51CFG = 0xF010;
		public const ushort REG_F011 = 0xF011;
		public const ushort REG_F012 = 0xF012;
		
		public const ushort REG_F100 = 0xF100;
		
		public const ushort REG_BUF0 = 0x8000;
		
		public const ushort REG_BUF0_PARAMS = 0x80F0;
		public const ushort REG_BUF0STS = 0x80F6;
		
		public const ushort REG_BUF1 = 0x8100;
		public const ushort REG_BUF1_PARAMS = 0x81F0;
		public const ushort REG_BUF1STS = 0x81F6;
		public const ushort BIT_BUFRDY = 0x02;
		public const ushort BIT_UPDATE_REQ = 0x01;

		public const ushort BIT_CODE_IN_FLH_REQ = 0x01;
		public const ushort BIT_ROM_OWNERSHIP = 0x02;

		public const ushort RAM_SIZE = 0x80;

		// commands
		public const ushort CMD_CHIP_ERASE = 0x10;
		public const ushort CMD_PAGE_ERASE = 0x11;
		public const ushort CMD_PROGRAM = 0x20;
		public const ushort CMD_FLH_READ = 0x30;
		public const ushort CMD_FLH_FINISH = 0x80;

		public static void UpdateFirmware()
		{
			var module = Motherboard.Instance.Modules[0];

			module.WriteSPDWord(0, REG_E51CFG);
			// The data byte is 0x05, the two flag bits combined, and nothing is read back
			// afterwards.
			module.WriteSPDByte(1, 0x01 | 0x04);
		}
    }
}
