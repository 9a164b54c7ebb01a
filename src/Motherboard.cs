using System;
using System.Collections.Generic;
using MODAPI.SmBus;

namespace MODAPI
{
    /// <summary>
    /// The board's memory sticks, found on the SMBus of the chipset that the host bridge names.
    /// </summary>
    public class Motherboard
    {
        private static readonly Lazy<Motherboard> instance = new Lazy<Motherboard>(() => new Motherboard());

        public static Motherboard Instance
        {
            get
            {
                return instance.Value;
            }
        }

        public IList<Module> Modules { get; } = new List<Module>();

        internal Motherboard()
        {
            uint hostBridge;
            Ring0.ReadPciConfig(Ring0.GetPciAddress(0, 0, 0), 0, out hostBridge);

            ISmBus smBus;
            ushort slots = 8;
            switch ((ModelId)(hostBridge >> 16))
            {
                case ModelId.X370X399:
                case ModelId.Ryzen3000:
                case ModelId.RavenRidge:
                    smBus = new AmdSmBus(0x0B00);
                    break;
                case ModelId.Z170:
                case ModelId.Z270:
                case ModelId.Z370:
                case ModelId.Z370A:
                case ModelId.Z390:
                case ModelId.SkylakeU:
                    // The SMBus function's I/O base; bit 0 only marks it as I/O space.
                    uint smbase;
                    Ring0.ReadPciConfig(Ring0.GetPciAddress(0, 0x1F, 4), 0x20, out smbase);
                    smBus = new SkylakeSmBus((ushort)(smbase & 0xFFFE));
                    break;
                case ModelId.SandyBridgeEx:
                case ModelId.IvyBridgeE:
                case ModelId.X99:
                    // The memory controller's SMBus function; slots 8 and up are on its second bus.
                    smBus = new HaswellSmBus(Ring0.GetPciAddress(0xFF, 0x0F, 0));
                    slots = 16;
                    break;
                case ModelId.X299:
                    // The PCU's SMBus function; slots 8 and up are on its second bus.
                    smBus = new SkylakeEpExSmBus(0, 0x1E, 5);
                    slots = 16;
                    break;
                default:
                    return;
            }

            for (ushort slot = 0; slot < slots; slot++)
            {
                // A missing EEPROM leaves the bus's preset 0xFF.
                if (smBus.ReadModuleByte(slot, ModuleFunction.EPROM, 0) != 0xFF)
                {
                    this.Modules.Add(new Module(smBus, slot));
                }
            }
        }
    }
}
