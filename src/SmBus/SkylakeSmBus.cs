/*
 * Reads and writes bytes and words through an SMBus host controller at an I/O port base, with the
 * register ports set in the constructor. Every transfer holds the instance lock and follows the
 * same steps. It selects the EEPROM page if needed, waits for the host to go idle while clearing
 * bus and device error bits, and resets the controller through PCI configuration if that wait runs
 * out. It then clears status, loads data, command and address, starts with the byte or word
 * control value, and polls the interrupt bit. Afterwards it writes STATUS_IN_USE_STS to the status
 * register. The page last selected is cached in lastPage.
 */
using System;
using System.Threading;

namespace MODAPI.SmBus
{
    internal class SkylakeSmBus : ISmBus
    {
        /// <summary>
        /// Each value is the control byte that starts that transfer, so WriteSmBus writes
        /// (byte)accessType straight to the control register.
        /// </summary>
        private enum AccessType : uint
        {
            Byte = HOSTC_START_BYTE,
            Word = HOSTC_START_WORD,
        }

        /// <summary>
        /// The idle waits step i by 10 up to 500, giving at most 50 polls with a 10 ms sleep each,
        /// about half a second.
        /// </summary>
        private const int DELAY_WAITING_FOR_STATUS = 10;
        private const int MAX_TIME_WAITING_FOR_STATUS = 500;

        /// <summary>
        /// Bit 0 of the address byte: 1 reads, 0 writes.
        /// </summary>
        private const int DATA_READ = 1;
        private const int DATA_WRITE = 0;

        private ushort smbase;

        /// <summary>
        /// Port offsets from smbase: status +0, control +2, command +3, address +4, data0 +5, data1
        /// +6, block data +7, auxiliary control +13. A 16-bit access at data0 spans data0 and
        /// data1.
        /// </summary>
        private ushort statusRegister;
        private ushort controlRegister;
        private ushort commandRegister;
        private ushort smaddressRegister;
        private ushort data0Register;
        private ushort data1Register;
        private ushort auxiliaryControlRegister;
        private ushort hostBlockDataRegister;

        // Control
        private const byte HOST_CONFIGURATION_REGISTER = 0x40;

        /// <summary>
        /// Bits of the host configuration register at offset 0x40; ResetBus sets enable and soft
        /// reset together.
        /// </summary>
        private const byte HOST_CONFIGURATION_SMBUS_ENABLE = 1 << 0;
        private const byte HOST_CONFIGURATION_SMB_SMI_ENABLE = 1 << 1;
        private const byte HOST_CONFIGURATION_I2C_ENABLE = 1 << 2;
        private const byte HOST_CONFIGURATION_SOFT_SMBUS_RESET = 1 << 3;

        private const byte HOSTC_START_BYTE = 0x48;
        private const byte HOSTC_START_WORD = 0x4C;

        // Status
        private const byte STATUS_HOST_BUSY = 1 << 0;
        /// <summary>
        /// The idle waits act on bits 2 and 3 and the completion polls act on bit 1. Bits 0-4 are
        /// all cleared before each transfer.
        /// </summary>
        private const byte STATUS_INTERRUPT = 1 << 1;
        private const byte STATUS_DEVICE_ERROR = 1 << 2;
        private const byte STATUS_BUS_ERROR = 1 << 3;
        private const byte STATUS_FAILED = 1 << 4;
        private const byte STATUS_SMB_ALERT_STS = 1 << 5;
        private const byte STATUS_IN_USE_STS = 1 << 6;
        private const byte STATUS_BYTE_DONE_STS = 1 << 7;

        // AuxiliaryControl
        private const byte AUXILIARY_CONTROL_HOST_BLOCK_ENABLE = 0x02;
        private const byte AUXILIARY_CONTROL_HOST_BLOCK_DISABLE = 0x00;

        /// <summary>
        /// 99 is neither page, so the first EEPROM access always sends a page select.
        /// </summary>
        private uint lastPage = 99;

        public SkylakeSmBus(ushort smbase)
        {
            this.smbase = smbase;
            this.statusRegister = smbase;
            this.controlRegister = (ushort)(smbase + 2);
            this.commandRegister = (ushort)(smbase + 3);
            this.smaddressRegister = (ushort)(smbase + 4);
            this.data0Register = (ushort)(smbase + 5);
            this.data1Register = (ushort)(smbase + 6);
            this.hostBlockDataRegister = (ushort)(smbase + 7);

            this.auxiliaryControlRegister = (ushort)(smbase + 13);
        }

        /// <summary>
        /// SetPage0 and SetPage1 are not called in this file; the EEPROM reads and writes page
        /// through SetPage(byte) instead.
        /// </summary>
        private void SetPage0()
        {
            Ring0.WriteIoPort(data0Register, 0xFF);
            Ring0.WriteIoPort(smaddressRegister, 0x6C);
            Ring0.WriteIoPort(commandRegister, 0x00);
            Ring0.WriteIoPort(data0Register, 0x00);
            Ring0.ReadIoPort(controlRegister);
            Ring0.WriteIoPort(controlRegister, (byte)AccessType.Byte);
            Thread.SpinWait(1000);
        }

        private void SetPage1()
        {
            Ring0.WriteIoPort(statusRegister, STATUS_HOST_BUSY | STATUS_INTERRUPT | STATUS_DEVICE_ERROR | STATUS_BUS_ERROR | STATUS_FAILED);
            Ring0.WriteIoPort(data0Register, 0xFF);
            Ring0.WriteIoPort(commandRegister, 0x00);

            Ring0.WriteIoPort(smaddressRegister, 0x6E);
            Ring0.WriteIoPort(controlRegister, (byte)AccessType.Byte);
        }

        /// <summary>
        /// Sends a transfer to the given bus address with command 0, used here as the page select.
        /// It takes the same lock that its callers hold, and since C# locks are reentrant, nesting
        /// is allowed.
        /// </summary>
        private void SetPage(byte address)
        {
            lock (this)
            {
                byte status;
                uint i = 0;

                // Wait until the host is no longer busy
                for (; i < MAX_TIME_WAITING_FOR_STATUS; i += DELAY_WAITING_FOR_STATUS)
                {
                    status = Ring0.ReadIoPort(statusRegister);

                    // An error bit is cleared, and the loop then sleeps and checks again. It exits
                    // only when neither error bit is set and the host is idle, so a busy host that
                    // shows an error has the error cleared first.
                    if ((status & STATUS_BUS_ERROR) == STATUS_BUS_ERROR)
                    {
                        ResetBusError();
                    }
                    else if ((status & STATUS_DEVICE_ERROR) == STATUS_DEVICE_ERROR)
                    {
                        ResetDeviceError();
                    }
                    else if ((status & STATUS_HOST_BUSY) == 0)
                    {
                        break;
                    }

                    Thread.Sleep(DELAY_WAITING_FOR_STATUS);
                }

                // i steps 0, 10, ..., 490 and then 500, so a wait that never broke leaves i at
                // exactly 500. This test depends on 500 being a multiple of 10.
                if (i == MAX_TIME_WAITING_FOR_STATUS)
                {
                    ResetBus();
                }

                // Sends command 0 with 108 or 110 as the target, which is the page-select transfer
                // the callers rely on.
                Ring0.WriteIoPort(statusRegister, STATUS_HOST_BUSY | STATUS_INTERRUPT | STATUS_DEVICE_ERROR | STATUS_BUS_ERROR | STATUS_FAILED);
                Ring0.WriteIoPort(data0Register, 0xFF);
                Ring0.WriteIoPort(commandRegister, 0x00);

                Ring0.WriteIoPort(smaddressRegister, address);
                Ring0.WriteIoPort(controlRegister, HOSTC_START_BYTE);

                // i is not reset, so the completion poll gets whatever the idle wait left; after a
                // full wait and ResetBus, the poll reads status only once.
                do
                {
                    i++;
                }
                while (i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_INTERRUPT) != STATUS_INTERRUPT);

                // Same closing write as the byte read.
                Ring0.WriteIoPort(statusRegister, STATUS_IN_USE_STS);
            }
        }

        /// <summary>
        /// The slot mapping and address byte are computed outside the lock because they touch only
        /// parameters.
        /// </summary>
        public byte ReadModuleByte(ushort slot, ModuleFunction moduleFunction, ushort address)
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

            byte status;
            uint i = 0;

            // The slot shifted left once plus the function value with bit 0 set; slot 2
            // contributes 4.
            byte SMAddress = (byte)((slot << 1) + ((int)moduleFunction | DATA_READ));

            lock (this)
            {
                // EEPROM e dispositivi che lo usano per funzionare correttamente necessitano di aver paginazione abilitata
                if (moduleFunction == ModuleFunction.EPROM)
                {
                    // Paging comes before the idle wait here. SetPage runs its own idle wait, and
                    // the wait below covers a page select still in progress.
                    if (address < 256)
                    {
                        if (lastPage != 0)
                        {
                            this.SetPage(108);
                            lastPage = 0;
                        }
                    }
                    else if (address > 255)
                    {
                        if (lastPage != 1)
                        {
                            this.SetPage(110);
                            lastPage = 1;
                        }
                        // Addresses from 256 up are rebased, so 300 becomes 44 on page 1.
                        address -= 256;
                    }
                }

                // Wait until the host is no longer busy
                for (; i < MAX_TIME_WAITING_FOR_STATUS; i += DELAY_WAITING_FOR_STATUS)
                {
                    status = Ring0.ReadIoPort(statusRegister);

                    if ((status & STATUS_BUS_ERROR) == STATUS_BUS_ERROR)
                    {
                        ResetBusError();
                    }
                    else if ((status & STATUS_DEVICE_ERROR) == STATUS_DEVICE_ERROR)
                    {
                        ResetDeviceError();
                    }
                    else if ((status & STATUS_HOST_BUSY) == 0)
                    {
                        break;
                    }

                    Thread.Sleep(DELAY_WAITING_FOR_STATUS);
                }

                // Same exact-500 check as in SetPage; after ResetBus, the transfer is started
                // without a further wait.
                if (i == MAX_TIME_WAITING_FOR_STATUS)
                {
                    ResetBus();
                }

                Ring0.WriteIoPort(statusRegister, STATUS_HOST_BUSY | STATUS_INTERRUPT | STATUS_DEVICE_ERROR | STATUS_BUS_ERROR | STATUS_FAILED);
                Ring0.WriteIoPort(data0Register, 0xFF);
                Ring0.WriteIoPort(commandRegister, (byte)address);

                Ring0.WriteIoPort(smaddressRegister, SMAddress);
                Ring0.WriteIoPort(controlRegister, HOSTC_START_BYTE);

                // Reset so that the completion poll has its full 500 status reads, taken without
                // sleeping.
                i = 0;
                do
                {
                    i++;
                }
                while (i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_INTERRUPT) != STATUS_INTERRUPT);

                // Read even if the poll timed out.
                byte result = Ring0.ReadIoPort(data0Register);

                // Releases the host semaphore, as the writes do.
                Ring0.WriteIoPort(statusRegister, STATUS_IN_USE_STS);

                return result;
            }
        }

        public ushort ReadModuleWord(ushort slot, ModuleFunction moduleFunction, ushort address)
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

            byte status;
            uint i = 0;

            byte SMAddress = (byte)((slot << 1) + ((int)moduleFunction | DATA_READ));

            lock (this)
            {
                // EEPROM e dispositivi che lo usano per funzionare correttamente necessitano di aver paginazione abilitata
                if (moduleFunction == ModuleFunction.EPROM)
                {
                    if (address < 256)
                    {
                        if (lastPage != 0)
                        {
                            this.SetPage(108);
                            lastPage = 0;
                        }
                    }
                    else if (address > 255)
                    {
                        if (lastPage != 1)
                        {
                            this.SetPage(110);
                            lastPage = 1;
                        }
                        address -= 256;
                    }
                }

                // Wait until the host is no longer busy
                for (; i < MAX_TIME_WAITING_FOR_STATUS; i += DELAY_WAITING_FOR_STATUS)
                {
                    status = Ring0.ReadIoPort(statusRegister);

                    if ((status & STATUS_BUS_ERROR) == STATUS_BUS_ERROR)
                    {
                        ResetBusError();
                    }
                    else if ((status & STATUS_DEVICE_ERROR) == STATUS_DEVICE_ERROR)
                    {
                        ResetDeviceError();
                    }
                    else if ((status & STATUS_HOST_BUSY) == 0)
                    {
                        break;
                    }

                    Thread.Sleep(DELAY_WAITING_FOR_STATUS);
                }

                if (i == MAX_TIME_WAITING_FOR_STATUS)
                {
                    ResetBus();
                }

                Ring0.WriteIoPort(statusRegister, STATUS_HOST_BUSY | STATUS_INTERRUPT | STATUS_DEVICE_ERROR | STATUS_BUS_ERROR | STATUS_FAILED);
                Ring0.WriteIoPort(data0Register, 0xFF);
                Ring0.WriteIoPort(commandRegister, (byte)address);

                Ring0.WriteIoPort(smaddressRegister, SMAddress);
                // Word control value; data0 and data1 come back as one 16-bit read, with the low
                // byte from data0.
                Ring0.WriteIoPort(controlRegister, HOSTC_START_WORD);

                i = 0;
                do
                {
                    i++;
                }
                while (i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_INTERRUPT) != STATUS_INTERRUPT);

                ushort result = Ring0.ReadIoPortWord(data0Register);

                // Clears the interrupt bit after a word read and releases the host semaphore; the
                // byte read leaves the interrupt bit set until the next transfer clears all status.
                Ring0.WriteIoPort(statusRegister, STATUS_INTERRUPT | STATUS_IN_USE_STS);

                return result;
            }
        }

        /// <summary>
        /// Sets the SMBus enable and soft-reset bits of the host configuration register at the PCI
        /// address 0xFB, then logs a timestamped line to the console. It is called with the lock
        /// held, after an idle wait has run out.
        /// </summary>
        private void ResetBus()
        {
            Ring0.WritePciConfig(0xFB, HOST_CONFIGURATION_REGISTER, HOST_CONFIGURATION_SMBUS_ENABLE | HOST_CONFIGURATION_SOFT_SMBUS_RESET);
            Console.WriteLine(DateTime.Now.ToString("G") + " Bus Reset");
        }

        /// <summary>
        /// Status bits clear when written with a one, so each of these resets writes back only its
        /// own bit and leaves the others as they are.
        /// </summary>
        private void ResetBusError()
        {
            Ring0.WriteIoPort(statusRegister, STATUS_BUS_ERROR);
        }

        private void ResetDeviceError()
        {
            Ring0.WriteIoPort(statusRegister, STATUS_DEVICE_ERROR);
        }

        /// <summary>
        /// Both write entry points go through WriteSmBus, which takes the lock; the access type
        /// picks both the data width and the control value.
        /// </summary>
        public void WriteModuleByte(ushort slot, ModuleFunction moduleFunction, ushort address, byte data)
        {
            this.WriteSmBus(slot, moduleFunction, address, data, AccessType.Byte);
        }

        public void WriteModuleWord(ushort slot, ModuleFunction moduleFunction, ushort address, ushort data)
        {
            this.WriteSmBus(slot, moduleFunction, address, data, AccessType.Word);
        }

        private void WriteSmBus(ushort slot, ModuleFunction moduleFunction, ushort address, ushort data, AccessType accessType)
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

                byte status;
                uint i = 0;

                // Bit 0 clear marks a write.
                byte SMAddress = (byte)((slot << 1) + ((int)moduleFunction | DATA_WRITE));

                // Addresses from 256 up select page 1 and are rebased, so 511 becomes 255.
                if (moduleFunction == ModuleFunction.EPROM)
                {
                    if (address < 256)
                    {
                        if (lastPage != 0)
                        {
                            this.SetPage(108);
                            lastPage = 0;
                        }
                    }
                    else
                    {
                        if (lastPage != 1)
                        {
                            this.SetPage(110);
                            lastPage = 1;
                        }
                        address -= 256;
                    }
                }

                // Wait until the host is no longer busy
                for (; i < MAX_TIME_WAITING_FOR_STATUS; i += DELAY_WAITING_FOR_STATUS)
                {
                    status = Ring0.ReadIoPort(statusRegister);

                    if ((status & STATUS_BUS_ERROR) == STATUS_BUS_ERROR)
                    {
                        ResetBusError();
                    }
                    else if ((status & STATUS_DEVICE_ERROR) == STATUS_DEVICE_ERROR)
                    {
                        ResetDeviceError();
                    }
                    else if ((status & STATUS_HOST_BUSY) == 0)
                    {
                        break;
                    }

                    Thread.Sleep(DELAY_WAITING_FOR_STATUS);
                }

                if (i == MAX_TIME_WAITING_FOR_STATUS)
                {
                    ResetBus();
                }

                Ring0.WriteIoPort(statusRegister, STATUS_HOST_BUSY | STATUS_INTERRUPT | STATUS_DEVICE_ERROR | STATUS_BUS_ERROR | STATUS_FAILED);

                // Byte writes keep the low 8 bits, so 0x1234 sends 0x34. Word writes fill data0
                // and data1 in one 16-bit port write.
                if (accessType == AccessType.Byte)
                {
                    Ring0.WriteIoPort(data0Register, (byte)(data));
                }
                else
                {
                    Ring0.WriteIoPortWord(data0Register, data);
                }
                Ring0.WriteIoPort(commandRegister, (byte)address);

                Ring0.WriteIoPort(smaddressRegister, SMAddress);
                Ring0.WriteIoPort(controlRegister, (byte)accessType);

                // i carries over from the idle wait: if that wait used 200 of the budget, 300
                // polls remain, each yielding with Sleep(0).
                do
                {
                    i++;
                    Thread.Sleep(0);
                }
                while (i < MAX_TIME_WAITING_FOR_STATUS && (Ring0.ReadIoPort(statusRegister) & STATUS_INTERRUPT) != STATUS_INTERRUPT);
                

                // Written whether or not the interrupt bit was seen.
                Ring0.WriteIoPort(statusRegister, STATUS_IN_USE_STS);
            }
        }

        /// <summary>
        /// Waits for the host with the same error clearing and reset as the transfers, then sets
        /// block mode in the auxiliary control register. It writes no data, address or command
        /// register.
        /// </summary>
        public void WriteModuleBlock(ushort slot, ModuleFunction moduleFunction, ushort address, byte[] data)
        {
            lock (this)
            {
                byte status;
                uint i = 0;

                // Wait until the host is no longer busy
                for (; i < MAX_TIME_WAITING_FOR_STATUS; i += DELAY_WAITING_FOR_STATUS)
                {
                    status = Ring0.ReadIoPort(statusRegister);

                    if ((status & STATUS_BUS_ERROR) == STATUS_BUS_ERROR)
                    {
                        ResetBusError();
                    }
                    else if ((status & STATUS_DEVICE_ERROR) == STATUS_DEVICE_ERROR)
                    {
                        ResetDeviceError();
                    }
                    else if ((status & STATUS_HOST_BUSY) == 0)
                    {
                        break;
                    }

                    Thread.Sleep(DELAY_WAITING_FOR_STATUS);
                }

                // Same exact-500 check as in SetPage.
                if (i == MAX_TIME_WAITING_FOR_STATUS)
                {
                    ResetBus();
                }

                Ring0.WriteIoPort(auxiliaryControlRegister, AUXILIARY_CONTROL_HOST_BLOCK_ENABLE);
            }
        }
    }
}
