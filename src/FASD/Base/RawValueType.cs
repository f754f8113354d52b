namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// How a raw value is shown (the Display attributes of the health card and quick action
    /// configuration); cHealthCardStateBase.GetDisplayValue formats by it.
    /// </summary>
    public enum RawValueType
    {
        raw,
        NONE,
        Default,
        String,
        Integer,
        Percent,
        RoundedPercent,
        PercentFrom0To1,
        Time,
        Date,
        DateSinceDays,
        DateTime,
        MiliSeconds,
        Seconds,
        Minutes,
        Microseconds,
        BytesPerSecond,
        Bytes,
        RemainingDays,
        MegaHertz,
        Hertz,
        Hour
    }
}
