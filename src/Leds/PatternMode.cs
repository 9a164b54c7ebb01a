/*
 * Defines two LED pattern choices, Standard and User, with no attached logic.
 */
namespace MODAPI.Leds
{
    public enum PatternMode
    {
        Standard,
        User
    }
}
