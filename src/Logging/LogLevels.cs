/*
 * Logging levels numbered from None at 0 through Fatal at 5.
 */
namespace LORDALIX.Logging
{
    public enum LogLevels
    {
        None,
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }
}
