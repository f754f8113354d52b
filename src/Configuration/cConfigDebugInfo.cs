/*
 * Holds a shared static attribute slot and a three-valued policy enum with fixed integer codes.
 */
namespace LORDALIX.Configuration
{
    public static class cConfigDebugInfo
    {
        public static RegConfigAttribute SmallViewPositionAttribute;
    }

    public enum enumConfigPolicy : int
    {
        Default = 0,
        Mandatory = 1,
        Hidden = 2
    }
}
