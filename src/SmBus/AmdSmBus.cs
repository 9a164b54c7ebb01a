/*
 * Reads and writes bytes and words on an SMBus host controller reached through I/O ports at a base
 * address. The constructor computes the register ports once. Every public call takes a lock on the
 * instance and runs the same steps: map the slot, build the address byte, wait for the host to go
 * idle, select the EEPROM page if needed, clear status, load the data, command and address
 * registers, start the transfer, and poll for the interrupt bit. One iteration counter bounds all
 * the waits in a call, and no wait throws when it runs out; the call simply goes on. The EEPROM
 * page last selected is cached in lastPage across calls.
 */
using System;
using System.Threading;

namespace MODAPI.SmBus
{
    internal class AmdSmBus : ISmBus
    {
        /// <summary>
        /// Byte and Word only steer WriteSMBus between an 8-bit and a 16-bit data load and the
        /// matching control value; their numbers are never written to hardware.
        /// </summary>
        private enum AccessType : uint
        {
            Byte = 0,
            Word = 1,
        }

        /// <summary>
        /// DELAY_WAITING_FOR_STATUS is a sleep in milliseconds and is used only by SetPage, while
        /// the other waits yield with Sleep(0). MAX_TIME_WAITING_FOR_STATUS counts loop iterations,
        /// not time.
        /// </summary>
        private const int DELAY_WAITING_FOR_STATUS = 1;
        private const int MAX_TIME_WAITING_FOR_STATUS = 500;

        /// <summary>
        /// Bit 0 of the address byte gives the direction, 1 for reads and 0 for writes; the same
        /// control values serve both directions.
        /// </summary>
        private const int DATA_READ = 1;
        private const int DATA_WRITE = 0;

        private ushort smbase;

        /// <summary>
        /// Ports are fixed offsets from smbase: status +0, control +2, command +3, address +4,
        /// data0 +5. Word transfers use data0 and the port after it as one 16-bit port.
        /// </summary>
        private ushort statusRegister;
        private ushort controlRegister;
        private ushort commandRegister;
        private ushort smaddressRegister;
        private ushort data0Register;

        // Control
        private const byte CONTROL_BYTE_DATA_READ_OR_WRITE = 0x48;
        private const byte CONTROL_WORD_DATA_READ_OR_WRITE = 0x4C;

        // Status
        private const byte STATUS_HOST_BUSY = 1 << 0;
        private const byte STATUS_INTERRUPT = 1 << 1;
        private const byte STATUS_DEVICE_ERROR = 1 << 2;
        private const byte STATUS_BUS_COLLISION = 1 << 3;
        private const byte STATUS_FAILED = 1 << 4;

        /// <summary>
        /// Page last selected for EEPROM access: 0 below address 256, 1 from 256 up. Starting at
        /// int.MaxValue makes the first EEPROM access on this instance always send a page select.
        /// </summary>
        private int lastPage = int.MaxValue;

        public AmdSmBus(ushort smbase)
        {
            this.smbase = smbase;
            this.statusRegister = smbase;
            this.controlRegister = (ushort)(smbase + 2);
            this.commandRegister = (ushort)(smbase + 3);
            this.smaddressRegister = (ushort)(smbase + 4);
            this.data0Register = (ushort)(smbase + 5);
        }

        /// <summary>
        /// Returns whatever data0 holds after the poll, whether or not the interrupt bit was seen.
        /// </summary>
        public byte ReadModuleByte(ushort slot, ModuleFunction moduleFunction, ushort address)
        {
            lock (this)
            {
                // Only the listed functions keep their slot; GenericSPD and any other value are
                // sent as slot 0.
                switch (moduleFunction)
                {
                    case ModuleFunction.ENE:
                    case ModuleFunction.EPROM:
                    case ModuleFunction.SmartTracer:
                    case ModuleFunction.Temperature:
                    case ModuleFunction.WriteProtect:
                        break;
                    case ModuleFunction.GenericSPD:
                    default:
                        slot = 0;
                        break;
                }

                uint i = 0;

                // The slot shifted left once is added to the function value with bit 0 set for a
                // read, so slot 3 contributes 6. The sum is truncated to a byte.
                byte SMAddress = (byte)((slot << 1) + ((int)moduleFunction | DATA_READ));

                // First idle wait; i carries over into the waits below, so the whole call shares
                // one budget of 500 iterations.
                for (; i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_HOST_BUSY) == 1; i++)
                {
                    Thread.Sleep(0);
                }

                // EEPROM e dispositivi che lo usano per funzionare correttamente necessitano di aver paginazione abilitata
                if (moduleFunction == ModuleFunction.EPROM)
                {
                    // Addresses from 256 up are on page 1 and are rebased, so 300 selects page 1
                    // and sends command 44. Only the low byte of the address reaches the command
                    // register.
                    if (address < 256)
                    {
                        if (lastPage != 0)
                        {
                            // 108 and 110 are 0x6C and 0x6E; SetPage writes them to the address
                            // register as the target of a byte transfer.
                            SetPage(108);
                            lastPage = 0;
                        }
                    }
                    else if (address > 255)
                    {
                        if (lastPage != 1)
                        {
                            SetPage(110);
                            lastPage = 1;
                        }
                        address -= 256;
                    }
                }

                // A second idle wait, because a page select started just above may still be
                // running.
                while (i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_HOST_BUSY) == 1)
                {
                    Thread.Sleep(0);
                    i++;
                }

                // Writing ones to the status bits clears any left over from earlier transfers, so
                // the poll below waits for this transfer's interrupt bit.
                Ring0.WriteIoPort(statusRegister, STATUS_HOST_BUSY | STATUS_INTERRUPT | STATUS_DEVICE_ERROR | STATUS_BUS_COLLISION | STATUS_FAILED);
                Ring0.WriteIoPort(data0Register, 0xFF);
                Ring0.WriteIoPort(commandRegister, (byte)address);
                Ring0.WriteIoPort(smaddressRegister, SMAddress);
                Ring0.WriteIoPort(controlRegister, CONTROL_BYTE_DATA_READ_OR_WRITE);

                // Completion poll. If the earlier waits used up the budget, the body still runs
                // once and the read goes ahead.
                do
                {
                    Thread.Sleep(0);
                    i++;
                }
                while (i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_INTERRUPT) != STATUS_INTERRUPT);

                return Ring0.ReadIoPort(data0Register);
            }
        }

        // Paginazione SPD delle EEPROM
        private void SetPage(byte val)
        {
            // Wait until the host is no longer busy
            for (uint i = 0; i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_HOST_BUSY) == 1; i++)
            {
                Thread.Sleep(DELAY_WAITING_FOR_STATUS);
            }

            // Starts a byte transfer to the given address and returns without waiting for it to
            // finish; the caller's second idle wait covers its completion.
            Ring0.WriteIoPort(smaddressRegister, val);
            Ring0.WriteIoPort(controlRegister, CONTROL_BYTE_DATA_READ_OR_WRITE);
        }

        /// <summary>
        /// Same flow as ReadModuleByte with the word control value. The completion poll here spins
        /// without sleeping, so it is bounded only by the shared 500 status reads.
        /// </summary>
        public ushort ReadModuleWord(ushort slot, ModuleFunction moduleFunction, ushort address)
        {
            lock (this)
            {
                switch (moduleFunction)
                {
                    case ModuleFunction.ENE:
                    case ModuleFunction.EPROM:
                    case ModuleFunction.SmartTracer:
                    case ModuleFunction.Temperature:
                    case ModuleFunction.WriteProtect:
                        break;
                    case ModuleFunction.GenericSPD:
                    default:
                        slot = 0;
                        break;
                }

                uint i = 0;

                byte SMAddress = (byte)((slot << 1) + ((int)moduleFunction | DATA_READ));

                // Wait until the host is no longer busy
                for (; i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_HOST_BUSY) == 1; i++)
                {
                    Thread.Sleep(DELAY_WAITING_FOR_STATUS);
                }

                if (moduleFunction == ModuleFunction.EPROM)
                {
                    if (address < 256)
                    {
                        if (lastPage != 0)
                        {
                            SetPage(108);
                            lastPage = 0;
                        }
                    }
                    else
                    {
                        if (lastPage != 1)
                        {
                            SetPage(110);
                            lastPage = 1;
                        }
                        address -= 256;
                    }
                }

                while (i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_HOST_BUSY) == 1)
                {
                    Thread.Sleep(0);
                    i++;
                }

                Ring0.WriteIoPort(statusRegister, STATUS_HOST_BUSY | STATUS_INTERRUPT | STATUS_DEVICE_ERROR | STATUS_BUS_COLLISION | STATUS_FAILED);
                Ring0.WriteIoPort(data0Register, 0xFF);
                Ring0.WriteIoPort(commandRegister, (byte)address);
                Ring0.WriteIoPort(smaddressRegister, SMAddress);
                Ring0.WriteIoPort(controlRegister, CONTROL_WORD_DATA_READ_OR_WRITE);

                do
                {
                    i++;
                }
                while (i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_INTERRUPT) != STATUS_INTERRUPT);

                // Reads data0 and the following port as one 16-bit value, with the low byte from
                // data0.
                return Ring0.ReadIoPortWord(data0Register);
            }
        }

        /// <summary>
        /// Both write entry points go through WriteSMBus, which takes the lock itself.
        /// </summary>
        public void WriteModuleByte(ushort slot, ModuleFunction moduleFunction, ushort address, byte data)
        {
            this.WriteSMBus(slot, moduleFunction, address, data, AccessType.Byte);
        }

        public void WriteModuleWord(ushort slot, ModuleFunction moduleFunction, ushort address, ushort data)
        {
            this.WriteSMBus(slot, moduleFunction, address, data, AccessType.Word);
        }

        /// <summary>
        /// Shared by byte and word writes. It uses the same address layout and EEPROM paging as the
        /// reads but with the read bit clear.
        /// </summary>
        private void WriteSMBus(ushort slot, ModuleFunction moduleFunction, ushort address, ushort data, AccessType accessType)
        {
            lock (this)
            {
                switch (moduleFunction)
                {
                    case ModuleFunction.ENE:
                    case ModuleFunction.EPROM:
                    case ModuleFunction.SmartTracer:
                    case ModuleFunction.Temperature:
                    case ModuleFunction.WriteProtect:
                        break;
                    case ModuleFunction.GenericSPD:
                    default:
                        slot = 0;
                        break;
                }

                uint i = 0;

                // Same address layout as the reads, with bit 0 clear for a write.
                byte SMAddress = (byte)((slot << 1) + ((int)moduleFunction | DATA_WRITE));

                // Wait until the host is no longer busy
                for (; i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_HOST_BUSY) == 1; i++)
                {
                    Thread.Sleep(0);
                }

                if (moduleFunction == ModuleFunction.EPROM)
                {
                    if (address < 256)
                    {
                        if (lastPage != 0)
                        {
                            SetPage(108);
                            lastPage = 0;
                        }
                    }
                    else
                    {
                        if (lastPage != 1)
                        {
                            SetPage(110);
                            lastPage = 1;
                        }
                        address -= 256;
                    }
                }

                while (i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_HOST_BUSY) == 1)
                {
                    Thread.Sleep(0);
                    i++;
                }

                Ring0.WriteIoPort(statusRegister, STATUS_HOST_BUSY | STATUS_INTERRUPT | STATUS_DEVICE_ERROR | STATUS_BUS_COLLISION | STATUS_FAILED);
                // A word write loads data0 and the next port together. A byte write keeps only the
                // low 8 bits, so 0x1234 sends 0x34.
                if (accessType == AccessType.Word)
                {
                    Ring0.WriteIoPortWord(data0Register, data);
                }
                else
                {
                    Ring0.WriteIoPort(data0Register, (byte)(data & 0xFF));
                }
                Ring0.WriteIoPort(commandRegister, (byte)address);
                Ring0.WriteIoPort(smaddressRegister, SMAddress);
                if (accessType == AccessType.Word)
                {
                    Ring0.WriteIoPort(controlRegister, CONTROL_WORD_DATA_READ_OR_WRITE);
                }
                else
                {
                    Ring0.WriteIoPort(controlRegister, CONTROL_BYTE_DATA_READ_OR_WRITE);
                }

                // The write ends when the interrupt bit is seen or the shared budget runs out;
                // nothing is returned either way.
                do
                {
                    Thread.Sleep(0);
                    i++;
                }
                while (i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_INTERRUPT) != STATUS_INTERRUPT);
            }
        }
    }
}
