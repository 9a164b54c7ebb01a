/*
 * Declares byte and word reads and writes, each addressed by slot, module function and address;
 * having no access modifier, the interface is internal to its assembly.
 */
namespace MODAPI.SmBus
{
    interface ISmBus
    {
        byte ReadModuleByte(ushort slot, ModuleFunction moduleFunction, ushort address);
        ushort ReadModuleWord(ushort slot, ModuleFunction moduleFunction, ushort address);

        void WriteModuleByte(ushort slot, ModuleFunction moduleFunction, ushort address, byte data);
        void WriteModuleWord(ushort slot, ModuleFunction moduleFunction, ushort address, ushort data);
    }
}
