/*
 * Lists four module type values, DDR through DDR4.
 */
namespace MODAPI.SPD
{
    public enum ModuleType
    {
        DDR,
        DDR2,
        DDR3,
        DDR4
    }
}
