using System.Threading;

namespace MODAPI.SmBus {
    /// <summary>
    /// Drives two memory management buses through PCI configuration registers; slots 0-7 use the
    /// first bus, slots 8 and up the second. Each access takes a lock on this instance.
    /// </summary>
    internal class HaswellSmBus : ISmBus {

        private const int DELAY_WAITING_FOR_STATUS = 1;
        /// <summary>
        /// Both limits count polls, not milliseconds; SpinWait(1) and Sleep(0) make each poll's
        /// duration depend on the machine.
        /// </summary>
        private const int MAX_TIME_WAITING_FOR_STATUS = 5000;

        private const uint SMBUS0 = 0x180;
        private const uint SMBUS1 = 0x190;
        private const uint SMB_STATUS_OFFSET = 0x00;
        private const uint SMB_CMD_OFFSET = 0x04;
        private const uint SMB_CONTROL_OFFSET = 0x08;

        private const uint SMB_PERIOD_CFG = 0x1A0;
        private const uint MH_SENSE_500NS_CFG = 0x10C;

        private const uint SMB_STATUS_READ_DATA_VALID = 0x80000000;
        private const uint SMB_STATUS_WRITE_OPERATION_DONE = 0x40000000;
        private const uint SMB_STATUS_ERROR = 0x20000000;
        private const uint SMB_STATUS_BUSY = 0x10000000;

        private const uint SMB_CONTROL_SOFT_RST = 0x00000400;
        private const uint SMB_CONTROL_DTI_TSOD = 0x30000000;
        private const uint SMB_CONTROL_DTI_EPROM = 0xA0000000;
        private const uint SMB_CONTROL_DTI_EPROM_WRITE_PROTECT = 0x60000000;
        private const uint SMB_CONTROL_DTI_SMART_TRACER = 0x40000000;
        private const uint SMB_CONTROL_DTI_SMART_TRACER2 = 0x71FF0000;
        private const uint SMB_CONTROL_CLOCK_OVERRIDE = 0x08000000;

        private const uint SMB_CMD_TRIGGER = 0x80000000;
        private const uint SMB_CMD_WORD_ACCESS = 0x20000000;
        private const uint SMB_CMD_READ = 0x00000000;
        private const uint SMB_CMD_WRITE = 0x08000000;

        private uint smbase;

        /// <summary>
        /// Every Ring0 configuration read and write in this class targets this value.
        /// </summary>
        public HaswellSmBus(uint smbase) {
            this.smbase = smbase;
        }

        public byte ReadModuleByte(ushort slot, ModuleFunction moduleFunction, ushort address) {
            lock (this) {
                return (byte)(ReadSmBus(slot, moduleFunction, address, AccessType.Byte) & 0xFF);
            }
        }

        public ushort ReadModuleWord(ushort slot, ModuleFunction moduleFunction, ushort address) {
            lock (this) {
                return ReadSmBus(slot, moduleFunction, address, AccessType.Word);
            }
        }

        /// <summary>
        /// Reads from SMBUS
        /// </summary>
        private ushort ReadSmBus(ushort slot, ModuleFunction moduleFunction, ushort address, AccessType accessType) {
            uint addr = SMBUS0;
            uint data = 0;
            uint counter = 0;

            uint smControl;

            /* Translate the function into sensor type */
            if (moduleFunction == ModuleFunction.Temperature) {
                smControl = SMB_CONTROL_DTI_TSOD;
            }
            else if (moduleFunction == ModuleFunction.SmartTracer) {
                smControl = SMB_CONTROL_DTI_SMART_TRACER;
            }
            else if (moduleFunction == ModuleFunction.EPROM) {
                smControl = SMB_CONTROL_DTI_EPROM;
            } else {
                // Other functions put their enum value in the top byte, e.g. a value of 0x05 gives
                // 0x05000000.
                smControl = (uint)moduleFunction << 24;
            }

            /* Translate the slot number, updating the bus address if necessary */
            if (slot >= 8) {
                // Slot 10 becomes slot 2 on the bus at 0x190.
                slot -= 8;
                addr = SMBUS1;
            }

            /* We do not want to accidentally auto-detect additional devices */
            switch (moduleFunction) {
                case ModuleFunction.ENE:
                case ModuleFunction.EPROM:
                case ModuleFunction.SmartTracer:
                case ModuleFunction.Temperature:
                case ModuleFunction.WriteProtect:
                    break;
                default:
                    // Only the listed device types keep their slot; all others are always sent
                    // with slot 0.
                    slot = 0;
                    break;
            }

            /* Wait until the bus is no longer busy, subsequent writes to command cause corruption until this is done */
            while (counter < MAX_TIME_WAITING_FOR_STATUS) {
                Ring0.ReadPciConfig(smbase, addr + SMB_STATUS_OFFSET, out data);
                if ((data & SMB_STATUS_BUSY) == 0)
                    break;
                Thread.SpinWait(DELAY_WAITING_FOR_STATUS);
                counter++;
            }

            /* Set the address to read from, NOTE: EPROM has mux'd A8, which can be set by SPD address 0x37 */
            if (moduleFunction == ModuleFunction.EPROM) {
                // Addresses 256 and up select the upper page (a write to 0x37, else 0x36) and are
                // rebased, e.g. 0x105 is sent as 0x05.
                if (address < 256) {
                    Ring0.WritePciConfig(smbase, addr + SMB_CONTROL_OFFSET, 0x68000100 /*CP_ENABLE(RESET), CLOCK_OVERRIDE, DTI = EPROM_WRITE_PROTECT*/);
                    Ring0.WritePciConfig(smbase, addr + SMB_CMD_OFFSET, 0x8EB50000 /*TRIGGER, DATA(DEFAULT)*/);
                } else {
                    Ring0.WritePciConfig(smbase, addr + SMB_CONTROL_OFFSET, 0x68000100 /*CP_ENABLE(RESET), CLOCK_OVERRIDE, DTI = EPROM_WRITE_PROTECT*/);
                    Ring0.WritePciConfig(smbase, addr + SMB_CMD_OFFSET, 0x8FB50000 /*TRIGGER, DATA(SPECIAL)*/);
                    address = (ushort)(address - 256);
                }

                // Runs at least one poll, and keeps the counter from the earlier busy wait.
                do {
                    Thread.SpinWait(DELAY_WAITING_FOR_STATUS);
                    counter++;
                    Ring0.ReadPciConfig(smbase, addr + SMB_STATUS_OFFSET, out data);
                } while ((data & SMB_STATUS_BUSY) != 0 && counter < MAX_TIME_WAITING_FOR_STATUS);
            }

            // The read gets a fresh poll budget whatever the earlier waits used.
            counter = 0;

            /* Try to read the data on the bus once */
            bool tryOnce;
            do {
                tryOnce = false;

                // The command packs slot into bits 24 and up and address into bits 16 and up, e.g.
                // slot 2, address 0x10, byte access gives 0x82100000.
                Ring0.WritePciConfig(smbase, addr + SMB_CONTROL_OFFSET, smControl | SMB_CONTROL_CLOCK_OVERRIDE);

                /* Select the command to execute, include the slot*/
                Ring0.WritePciConfig(smbase, addr + SMB_CMD_OFFSET, SMB_CMD_TRIGGER | (((uint)slot << 24) | (uint)address << 16) | (uint)accessType);

                /* Wait for a response from the bus */
                while (counter < MAX_TIME_WAITING_FOR_STATUS) {
                    Thread.SpinWait(DELAY_WAITING_FOR_STATUS);
                    counter++;
                    Ring0.ReadPciConfig(smbase, addr + SMB_STATUS_OFFSET, out data);

                    // The read counts as done only when data is valid and busy is clear together.
                    if ((data & (SMB_STATUS_READ_DATA_VALID | SMB_STATUS_BUSY)) == SMB_STATUS_READ_DATA_VALID) {
                        break;
                    }
                }
            } while (tryOnce && counter < MAX_TIME_WAITING_FOR_STATUS);


            /* Check for errors and return, resetting first if necessary */
            if ((data & (SMB_STATUS_READ_DATA_VALID | SMB_STATUS_BUSY)) != SMB_STATUS_READ_DATA_VALID) {
                // A timed-out read returns 0xFF, or 0x00FF for a word, which callers cannot tell
                // from a real value.
                ResetBusError(addr);
                // fall back to 0xFF on error
                return 0xff;
            } else {
                // The read result is the low 16 bits of the status register.
                return (ushort)(data & 0xFFFF);
            }
        }

        /* SMBUS Errors can be cleared by power cycling, or writing to the status */
        private void ResetBusError(uint busAddress) {
            /* Clear the Bus Error */
            Ring0.WritePciConfig(smbase, busAddress + SMB_CMD_OFFSET, SMB_CMD_TRIGGER);

            /* JEDEC Fix, clear the SMB Error if necessary */
            uint smbData;
            Ring0.ReadPciConfig(smbase, busAddress + SMB_STATUS_OFFSET, out smbData);
            // A full bus reset runs only when the error bit is still set after the command write.
            if ((smbData & SMB_STATUS_ERROR) == SMB_STATUS_ERROR) {
                ResetBus(busAddress);
            }
        }

        private void ResetBus(uint busAddress) {
            /* Reset the bus (JEDEC Fix) */
            Ring0.WritePciConfig(smbase, busAddress + SMB_STATUS_OFFSET, 0);
            Ring0.WritePciConfig(smbase, busAddress + SMB_CONTROL_OFFSET, SMB_CONTROL_SOFT_RST);

            Thread.Sleep(35);

            /* Clear the Status */
            Ring0.WritePciConfig(smbase, busAddress + SMB_CONTROL_OFFSET, SMB_CONTROL_CLOCK_OVERRIDE);
            Ring0.WritePciConfig(smbase, busAddress + SMB_CMD_OFFSET, SMB_CMD_TRIGGER);
        }

        public void WriteModuleByte(ushort slot, ModuleFunction moduleFunction, ushort address, byte data) {
            lock (this) {
                WriteSmBus(slot, moduleFunction, address, data, AccessType.Byte);
            }
        }

        public void WriteModuleWord(ushort slot, ModuleFunction moduleFunction, ushort address, ushort data) {
            lock (this) {
                WriteSmBus(slot, moduleFunction, address, data, AccessType.Word);
            }
        }

        /// <summary>    
        /// Writes to SMBUS
        /// </summary>
        private void WriteSmBus(ushort slot, ModuleFunction moduleFunction, ushort address, ushort data, AccessType accessType) {
            uint addr = SMBUS0;
            uint status = 0;
            uint counter = 0;  // implement a counter so we can "bail out" in case of a failure and not freeze

            uint smControl;

            /* Translate the function into sensor type */
            if (moduleFunction == ModuleFunction.Temperature) {
                smControl = SMB_CONTROL_DTI_TSOD;
            } else if (moduleFunction == ModuleFunction.SmartTracer) {
                smControl = SMB_CONTROL_DTI_SMART_TRACER;
            } else if (moduleFunction == ModuleFunction.EPROM) {
                smControl = SMB_CONTROL_DTI_EPROM;
            } else {
                smControl = (uint)moduleFunction << 24;
            }

            /* Translate the slot number, updating the bus address if necessary */
            if (slot >= 8) {
                slot -= 8;
                addr = SMBUS1;
            }

            /* We do not want to accidentally auto-detect additional devices */
            switch (moduleFunction) {
                case ModuleFunction.ENE:
                case ModuleFunction.EPROM:
                case ModuleFunction.SmartTracer:
                case ModuleFunction.Temperature:
                case ModuleFunction.WriteProtect:
                    break;
                default:
                    slot = 0;
                    break;
            }

            /* Wait until the bus is no longer busy, subsequent writes to command cause corruption until this is done */
            while (counter < MAX_TIME_WAITING_FOR_STATUS) {
                Ring0.ReadPciConfig(smbase, addr + SMB_STATUS_OFFSET, out status);
                if ((status & SMB_STATUS_BUSY) == 0)
                    break;
                // Unlike the read path, the write yields the thread between polls.
                Thread.Sleep(0);
                counter++;
            }

            if (moduleFunction == ModuleFunction.EPROM) {
                Ring0.WritePciConfig(smbase, addr + SMB_CONTROL_OFFSET, 0x68000100 /*CP_ENABLE(RESET), CLOCK_OVERRIDE, DTI = EPROM_WRITE_PROTECT*/);
                if (address < 256) {
                    Ring0.WritePciConfig(smbase, addr + SMB_CMD_OFFSET, 0x8EB50000);
                } else {
                    Ring0.WritePciConfig(smbase, addr + SMB_CMD_OFFSET, 0x8FB50000);
                    address = (ushort)(address - 256);
                }
                do {
                    Thread.Sleep(0);
                    counter++;
                    Ring0.ReadPciConfig(smbase, addr + SMB_STATUS_OFFSET, out status);
                } while ((status & SMB_STATUS_BUSY) != 0 && counter < MAX_TIME_WAITING_FOR_STATUS);
            }

            /* Data is reversed for words, swap it here */
            if (accessType == AccessType.Word) {
                // The two bytes are exchanged, e.g. 0x1234 is sent as 0x3412.
                byte tmp = (byte)(data >> 8);
                data = (ushort)((byte)(data & 0xFF) << 8 | tmp);
            }

            /* Set the control settings */
            Ring0.WritePciConfig(smbase, addr + SMB_CONTROL_OFFSET, smControl | SMB_CONTROL_CLOCK_OVERRIDE);

            /* Set the command to execute */
            Ring0.WritePciConfig(smbase, addr + SMB_CMD_OFFSET, SMB_CMD_WRITE | SMB_CMD_TRIGGER | ((uint)slot << 24 | (uint)address << 16) | (uint)accessType | data);

            // The counter is not reset after the busy wait, so both waits share one budget of 5000
            // polls. The method returns the same way on completion or timeout.
            do {
                Thread.Sleep(0);
                counter++;
                Ring0.ReadPciConfig(smbase, addr + SMB_STATUS_OFFSET, out status);
            } while ((status & (SMB_STATUS_WRITE_OPERATION_DONE | SMB_STATUS_BUSY)) != SMB_STATUS_WRITE_OPERATION_DONE && counter < MAX_TIME_WAITING_FOR_STATUS);
        }

        /// <summary>
        /// These values are OR'd straight into the command; Word equals SMB_CMD_WORD_ACCESS.
        /// </summary>
        private enum AccessType : uint {
            Byte = 0x00000000,
            Word = SMB_CMD_WORD_ACCESS,
        }
    }
}
