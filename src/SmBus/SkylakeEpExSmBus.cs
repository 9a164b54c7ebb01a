/*
 * Drives memory-module SMBus transfers through 32-bit registers in PCI configuration space rather
 * than through I/O ports. Each transfer is a single command-register write that packs the trigger
 * bit, access width, write flag, device type bits, slot bits and the 8-bit offset. Status is then
 * polled until SMB_BUSY clears and SMB_RDO is set. EEPROM paging is settled by SetPage before the
 * slot is reduced, and the page cached for each bus is kept in lastPage. Waits count in steps of
 * DELAY_WAITING_FOR_STATUS up to MAX_TIME_WAITING_FOR_STATUS.
 */
using System;
using System.Threading;

namespace MODAPI.SmBus
{
    /// <summary>
    /// Drives the SMBus controllers held in the PCI configuration space of one bus/device/function.
    /// Slots 0-7 use the BUS0 register set and slots 8 and up use BUS1. Like the other
    /// controllers, it takes a lock on this instance for each access.
    /// </summary>
    public class SkylakeEpExSmBus : ISmBus
    {
        /// <summary>
        /// The enum values are OR'd straight into the command: Word sets SMB_WORD_ACCESS (bit 17)
        /// and Byte adds nothing.
        /// </summary>
        private enum AccessType : uint
        {
            Byte = 0,
            Word = SMB_WORD_ACCESS,
        }

        /// <summary>
        /// count grows by 5 per poll up to 1000, so one wait covers at most 200 polls. The 5 is
        /// also the SpinWait iteration count, not milliseconds.
        /// </summary>
        private const int DELAY_WAITING_FOR_STATUS = 5;
        private const int MAX_TIME_WAITING_FOR_STATUS = 1000;

        private byte bus;
        private byte device;
        private byte function;
        /// <summary>
        /// PCI address handle from Ring0.GetPciAddress, passed to every config read and write.
        /// </summary>
        private uint smbase;

        /// <summary>
        /// Each entry starts at int.MaxValue, so the first EEPROM access on each bus sends a page
        /// select.
        /// </summary>
        private int[] lastPage = { int.MaxValue, int.MaxValue, int.MaxValue };

        #region SMBUS Registers

        private const uint SMB_CKOVRD = (1 << 29);
        private const uint SMB_DIS_WRT = (1 << 28);
        private const uint SMB_SBE_EN = (1 << 27);
        private const uint SMB_SBE_SMI_EN = (1 << 26);
        private const uint SMB_SBE_ERR0_EN = (1 << 25);
        private const uint SMB_SOFT_RST = (1 << 24);
        private const uint SMB_TSOD_POLL_EN = (1 << 20);
        private const uint SMB_CMD_TRIGGER = (1 << 19);
        private const uint SMB_PNTR_SEL = (1 << 18);
        private const uint SMB_WORD_ACCESS = (1 << 17);
        private const uint SMB_WRT = (1 << 15);

        /// <summary>
        /// Device type codes sit at bit 10 and up and are combined with the slot in bits 8-10.
        /// SMB_DTI_EEPROM_WRITE_PROTECT with page ID 6 gives 0x3000 | 0x600 = 0x3600, which puts
        /// 0x36 in bits 8-15.
        /// </summary>
        private const uint SMB_DTI_TSOD = 0x6 << 10;
        private const uint SMB_DTI_EEPROM = 0x14 << 10;
        private const uint SMB_DTI_EEPROM_WRITE_PROTECT = 0xC << 10;
        private const uint SMB_DTI_I2C = 0x1C << 10;
        private const uint SMB_DTI_SMART_TRACER = 0x8 << 10;
        private const uint SMB_DTI_SMART_TRACER2 = 0x39 << 8;

        /// <summary>
        /// A transfer is done when SMB_RDO is set and SMB_BUSY is clear. SMB_SBE set on a read
        /// makes ReadSmBus send the command again.
        /// </summary>
        private const uint SMB_RDO = (1 << 2);
        private const uint SMB_SBE = (1 << 1);
        private const uint SMB_BUSY = (1 << 0);

        private const uint MH_SENSE_500NS = 0xD8;
        private const uint SMB_PERIOD_CFG_0 = 0x70;
        private const uint SMB_PERIOD_CFG_1 = 0x74;

        private const uint SMB_CLK_OFFSET_MASK = 0xFF0000;
        private const uint SMB_CLK_PRD_MASK = 0xFFFF;

        private const uint CNFG_500_NANOSEC_MASK = 0x3FF;

        /// <summary>
        /// Each bus has its own register set at these bases, with command at +0, status at +0x0C
        /// and data at +0x18.
        /// </summary>
        private const uint BUS0_OFFSET = 0x9C;
        private const uint BUS1_OFFSET = 0xA0;
        private const uint BUS2_OFFSET = 0xA4;

        private const uint CMD_OFFSET = 0x00;
        private const uint STATUS_OFFSET = 0x0C;
        private const uint DATA_OFFSET = 0x18;

        #endregion

        public SkylakeEpExSmBus(byte bus, byte device, byte function)
        {
            this.bus = bus;
            this.device = device;
            this.function = function;
            this.smbase = Ring0.GetPciAddress(bus, device, function);
        }

        /// <summary>
        /// Keeps only the low byte of the 16-bit result.
        /// </summary>
        public byte ReadModuleByte(ushort slot, ModuleFunction moduleFunction, ushort address)
        {
            lock (this)
            {
                return (byte)(this.ReadSmBus(slot, moduleFunction, address, AccessType.Byte) & 0xFF);
            }
        }

        public ushort ReadModuleWord(ushort slot, ModuleFunction moduleFunction, ushort address)
        {
            lock (this)
            {
                return this.ReadSmBus(slot, moduleFunction, address, AccessType.Word);
            }
        }

        /// <summary>
        /// Runs one read with retry and returns the low 16 bits of the data register, or 0xFF when
        /// the wait budget runs out. A word read that times out therefore returns 0x00FF.
        /// </summary>
        private ushort ReadSmBus(ushort slot, ModuleFunction moduleFunction, ushort address, AccessType accessType)
        {
            uint reg = BUS0_OFFSET;

            uint status = 0;
            uint data = 0;
            uint commandReg = 0;

            bool retry;

            // SetPage needs the original slot and address, so it runs before either is reduced;
            // address 300 selects page 1 and is then sent as offset 44.
            if (moduleFunction == ModuleFunction.EPROM)
            {
                this.SetPage(slot, address);
                if (address >= 256)
                {
                    address -= 256;
                }
            }

            // For example, slot 10 becomes slot 2 on BUS1.
            if (slot >= 8)
            {
                slot -= 8;
                reg = BUS1_OFFSET;
            }

            // GenericSPD and other values become slot 0 but keep the bus chosen above, so slot 9
            // with GenericSPD uses slot 0 on BUS1.
            switch (moduleFunction)
            {
                case ModuleFunction.ENE:
                case ModuleFunction.EPROM:
                case ModuleFunction.SmartTracer:
                case ModuleFunction.Temperature:
                    break;
                case ModuleFunction.WriteProtect:
                    break;
                case ModuleFunction.GenericSPD:
                default:
                    slot = 0;
                    break;
            }

            if (moduleFunction == ModuleFunction.Temperature)
            {
                commandReg = SMB_DTI_TSOD;
            }
            else if (moduleFunction == ModuleFunction.EPROM)
            {
                commandReg = SMB_DTI_EEPROM;
            }
            else if (moduleFunction == ModuleFunction.WriteProtect)
            {
                commandReg = SMB_DTI_EEPROM_WRITE_PROTECT;
            }
            else if (moduleFunction == ModuleFunction.SmartTracer)
            {
                commandReg = SMB_DTI_SMART_TRACER;
            }
            else
            {
                // Any other function supplies its own value shifted left by 7 as the device bits.
                commandReg = (uint)moduleFunction << 7;
            }

            // Only three slot bits are kept; slot 2 adds 0x200.
            uint sma = commandReg | (uint)(slot & 0x07) << 8;

            int count = 0;
            // Idle wait. If it runs out, the command is still sent, and count is reset below so
            // completion gets its own budget.
            while (count < MAX_TIME_WAITING_FOR_STATUS)
            {
                Ring0.ReadPciConfig(this.smbase, reg + STATUS_OFFSET, out status);

                if ((status & SMB_BUSY) == 0)
                {
                    break;
                }

                Thread.SpinWait(DELAY_WAITING_FOR_STATUS);

                count += DELAY_WAITING_FOR_STATUS;
            }

            count = 0;

            // The outer loop sends the command again while the last status seen had SMB_SBE set.
            // It shares count with the inner poll, so retries stop at the same budget.
            do
            {
                retry = false;

                // The low byte of address fills bits 0-7, and SMB_WRT is absent, which makes this
                // a read.
                Ring0.WritePciConfig(this.smbase, reg + CMD_OFFSET, SMB_CKOVRD | SMB_SBE_EN | SMB_CMD_TRIGGER | (uint)accessType | (address & 0xFFu) | sma);

                do
                {
                    Thread.SpinWait(DELAY_WAITING_FOR_STATUS);
                    count += DELAY_WAITING_FOR_STATUS;

                    Ring0.ReadPciConfig(this.smbase, reg + STATUS_OFFSET, out status);

                    if ((status & SMB_SBE) == SMB_SBE)
                    {
                        retry = true;
                    }
                    else
                    {
                        retry = false;
                    }
                }
                while ((status & (SMB_RDO | SMB_BUSY)) != SMB_RDO && count < MAX_TIME_WAITING_FOR_STATUS);
            }
            while (retry && count < MAX_TIME_WAITING_FOR_STATUS);

            // When the budget is used up, the data register is not read.
            if (count >= MAX_TIME_WAITING_FOR_STATUS)
            {
                return 0xFF;
            }

            Ring0.ReadPciConfig(this.smbase, reg + DATA_OFFSET, out data);

            return (ushort)(data & 0xFFFF);
        }

        /// <summary>
        /// Selects EEPROM page 0 (address 0x36) or page 1 (0x37) on the bus that serves this
        /// slot, and skips the transfer when that page is already cached. Only positions 0 and 1
        /// are ever used.
        /// </summary>
        private void SetPage(ushort slot, ushort address)
        {
            uint reg;
            uint pageID;
            int position;

            // Slots below 8 use BUS0 and cache entry 0; the rest use BUS1 and cache entry 1.
            if (slot < 8)
            {
                reg = BUS0_OFFSET;
                position = 0;
            }
            else
            {
                reg = BUS1_OFFSET;
                position = 1;
            }

            if (address < 256)
            {
                // The cache entry changes here, before the page select is sent.
                if (this.lastPage[position] != 0)
                {
                    pageID = 0x06;
                    this.lastPage[position] = 0;
                }
                else
                {
                    return;
                }
            }
            else if (address > 255)
            {
                if (this.lastPage[position] != 1)
                {
                    pageID = 0x07;
                    this.lastPage[position] = 1;
                }
                else
                {
                    return;
                }
            }
            else
            {
                return;
            }

            uint status = 0;
            uint count = 0;

            // count is not reset after this wait, so the idle wait and the completion poll below
            // share one budget of 1000.
            while (count < MAX_TIME_WAITING_FOR_STATUS)
            {
                Ring0.ReadPciConfig(this.smbase, reg + STATUS_OFFSET, out status);

                if ((status & SMB_BUSY) == 0)
                {
                    break;
                }

                Thread.SpinWait(DELAY_WAITING_FOR_STATUS);

                count += DELAY_WAITING_FOR_STATUS;
            }

            // The low byte is the caller's unreduced address, and no width or write flag is set.
            Ring0.WritePciConfig(this.smbase, reg + CMD_OFFSET, SMB_CKOVRD | SMB_CMD_TRIGGER | SMB_DTI_EEPROM_WRITE_PROTECT | (pageID << 8) | (address & 0xFFu) | SMB_SBE_EN);

            // Polling
            do
            {
                Thread.SpinWait(DELAY_WAITING_FOR_STATUS);
                count += DELAY_WAITING_FOR_STATUS;

                Ring0.ReadPciConfig(this.smbase, reg + STATUS_OFFSET, out status);
            }
            while ((status & (SMB_RDO | SMB_BUSY)) != SMB_RDO && count < MAX_TIME_WAITING_FOR_STATUS);
        }

        public void WriteModuleByte(ushort slot, ModuleFunction moduleFunction, ushort address, byte data)
        {
            lock (this)
            {
                this.WriteSmBus(slot, moduleFunction, address, data, AccessType.Byte);
            }
        }

        public void WriteModuleWord(ushort slot, ModuleFunction moduleFunction, ushort address, ushort data)
        {
            lock (this)
            {
                this.WriteSmBus(slot, moduleFunction, address, data, AccessType.Word);
            }
        }

        /// <summary>
        /// Unlike ReadSmBus, the address is not rebased after SetPage. Only its low byte is sent,
        /// and for 256-511 that equals the rebased value; for example, 300 &amp; 0xFF = 44.
        /// </summary>
        private void WriteSmBus(ushort slot, ModuleFunction moduleFunction, ushort address, ushort data, AccessType accessType)
        {
            uint reg = BUS0_OFFSET;

            uint status = 0;
            uint count = 0;

            uint commandReg = 0;

            if (moduleFunction == ModuleFunction.EPROM)
            {
                this.SetPage(slot, address);
            }

            if (slot >= 8)
            {
                slot -= 8;
                reg = BUS1_OFFSET;
            }

            switch (moduleFunction)
            {
                case ModuleFunction.ENE:
                case ModuleFunction.EPROM:
                case ModuleFunction.SmartTracer:
                case ModuleFunction.Temperature:
                    break;
                case ModuleFunction.WriteProtect:
                    break;
                case ModuleFunction.GenericSPD:
                default:
                    slot = 0;
                    break;
            }

            if (moduleFunction == ModuleFunction.Temperature)
            {
                commandReg = SMB_DTI_TSOD;
            }
            else if (moduleFunction == ModuleFunction.EPROM)
            {
                commandReg = SMB_DTI_EEPROM;
            }
            else if (moduleFunction == ModuleFunction.WriteProtect)
            {
                commandReg = SMB_DTI_EEPROM_WRITE_PROTECT;
            }
            else if (moduleFunction == ModuleFunction.SmartTracer)
            {
                commandReg = SMB_DTI_SMART_TRACER;
            }
            else
            {
                commandReg = (uint)moduleFunction << 7;
            }

            uint sma = commandReg | (uint)(slot & 0x07) << 8;

            // count carries on from this wait into the completion poll.
            while (count < MAX_TIME_WAITING_FOR_STATUS)
            {
                Ring0.ReadPciConfig(this.smbase, reg + STATUS_OFFSET, out status);

                if ((status & SMB_BUSY) == 0)
                {
                    break;
                }

                Thread.SpinWait(DELAY_WAITING_FOR_STATUS);

                count += DELAY_WAITING_FOR_STATUS;
            }

            // Write data goes into the upper half of the 32-bit data register, at offset 2, while
            // reads take the lower 16 bits.
            Ring0.WritePciConfig(this.smbase, reg + DATA_OFFSET + 2, data);
            Ring0.WritePciConfig(this.smbase, reg + CMD_OFFSET, SMB_CKOVRD | SMB_SBE_EN | SMB_CMD_TRIGGER | (uint)accessType | SMB_WRT | (address & 0xFFu) | sma);

            // Waits for completion with Sleep(0) yields. Writes have no SMB_SBE retry and return
            // no result.
            do
            {
                Thread.Sleep(0);
                count += DELAY_WAITING_FOR_STATUS;

                Ring0.ReadPciConfig(this.smbase, reg + STATUS_OFFSET, out status);
            }
            while ((status & (SMB_RDO | SMB_BUSY)) != SMB_RDO && count < MAX_TIME_WAITING_FOR_STATUS);
        }

        /// <summary>
        /// Pulses SMB_SOFT_RST for 35 ms on the bus serving the slot, then writes the register
        /// again with SMB_CKOVRD in place of the reset bit. Unlike the transfer paths, it takes no
        /// lock and does not map GenericSPD to slot 0.
        /// </summary>
        private void SoftReset(ushort slot, ModuleFunction moduleFunction)
        {
            uint reg = BUS0_OFFSET;

            uint commandReg;

            if (moduleFunction == ModuleFunction.Temperature)
            {
                commandReg = SMB_DTI_TSOD;
            }
            else if (moduleFunction == ModuleFunction.SmartTracer)
            {
                commandReg = SMB_DTI_SMART_TRACER;
            }
            else if (moduleFunction == ModuleFunction.EPROM)
            {
                commandReg = SMB_DTI_EEPROM;
            }
            else
            {
                commandReg = (uint)moduleFunction << 7;
            }

            if (slot >= 8)
            {
                slot -= 8;
                reg = BUS1_OFFSET;
            }

            Ring0.WritePciConfig(this.smbase, reg, commandReg | SMB_SOFT_RST | (uint)(slot & 0x07) << 8);

            Thread.Sleep(35);

            Ring0.WritePciConfig(this.smbase, reg, commandReg | SMB_CKOVRD | (uint)(slot & 0x07) << 8);
        }
    }
}
