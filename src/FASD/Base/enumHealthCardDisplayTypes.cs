/*
 * Names the formats in which a health-card value can be shown.
 */
namespace LORDALIX.FASD.Base
{
  public enum enumHealthCardDisplayTypes
  {
    /// <summary>
    /// These members have no explicit values, so they are numbered 0 to 19 in declaration order,
    /// and inserting one shifts every later code.
    /// </summary>
    STRING,
    INTEGER,
    PERCENT,
    PERCENT100,
    PERCENT1000,
    TIME,
    DATE,
    DATE_CALC,
    DATETIME,
    DURATION_DAY,
    DURATION_HOUR,
    DURATION_MINUTE,
    DURATION_SECOND,
    DURATION_MILLI,
    DURATION_MICRO,
    DURATION_DAY_SINCE_NOW,
    BITS_PERSECOND,
    BYTES,
    HERTZ,
    MEGA_HERTZ
  }
}
