    
/*
 * Pairs each chipset or platform name with a fixed value in a uint-backed enum. It holds only
 * these constants and no logic of its own.
 */
namespace MODAPI
{
    public enum ModelId : uint
    {
        NF980        = 0x754,
        SandyBridgeEx = 0x3c00,
        IvyBridgeE    = 0xe00,
        X99           = 0x2f00,
        X299          = 0x2020,
        Z170          = 0x191f,
        Z270          = 0x591f,
        X370X399      = 0x1450,
        Ryzen3000     = 0x1480,
        Z370          = 0x3e1f,
        Z370A         = 0x3ec2,
        Z390          = 0x3e30,
        SkylakeU      = 0x1904,
        RavenRidge    = 0x15d0,
    }
}
