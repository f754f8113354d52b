/*
 * Accumulates the values of one history column into fixed-size arrays with one slot per day, and
 * reads them back as one list entry per slot. The constructor picks which JSON sub-value to
 * extract, then allocates only the arrays that the column's aggregation type and value type need.
 * addValue unwraps a plain or JSON measure value, maps its event time to a slot through
 * cDataHistoryCollector.getDayIndex, and folds the value into that slot under a lock. getValuesRaw
 * reads the same arrays back through the same type switches, and getValues can fill empty slots.
 * Errors in either direction are logged, not thrown.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using LORDALIX.Logging;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// One instance serves one column. Every array it creates has exactly HistorySize entries,
    /// indexed by the slot that getDayIndex computes from an event time and a reference time. A
    /// null entry means no usable value has been folded into that slot yet.
    /// </summary>
    public class cHistoricAggregationEntry
    {
        /// <summary>
        /// Column configuration. Its AggregationType and ValueType decide which arrays the
        /// constructor allocates and which branch addValue and getValuesRaw take.
        /// </summary>
        internal cDataHistoryConfigColumn Column = null;
        /// <summary>
        /// Index into an object[] value that picks one sub-value; -1 means the value is used whole.
        /// </summary>
        internal int JsonSubValue = -1;
        /// <summary>
        /// Length of every per-slot array, fixed at construction.
        /// </summary>
        internal int HistorySize = 0;
        /// <summary>
        /// Guards every update in addValue, so concurrent calls cannot interleave read-modify-write
        /// steps such as count increments, sums or first/latest comparisons.
        /// </summary>
        object lockAggregation = new object();

        /// <summary>
        /// Newest value seen across all slots, kept apart from the per-slot arrays; LastestEvent
        /// holds its event time.
        /// </summary>
        internal object LatestValue = null;
        internal DateTime? LastestEvent = null;
        /// <summary>
        /// Per-slot accumulators; only the ones the constructor selects are allocated and the rest
        /// stay null. aggEvent holds the event time itself for latestTime, and for first and
        /// latestValue the event time of the value kept in the companion array.
        /// </summary>
        internal long?[] aggInt = null;
        internal double?[] aggDouble = null;
        /// <summary>
        /// Total EventDuration per slot for average; aggDouble then holds the duration-weighted sum
        /// rather than the mean.
        /// </summary>
        internal double?[] weightDouble = null;
        internal string[] aggString = null;
        /// <summary>
        /// Distinct texts per slot, used for sum over VERSION, STRING, IPV4 and the other text
        /// types.
        /// </summary>
        internal List<string>[] listString = null;
        internal bool?[] aggBoolean = null;
        internal DateTime?[] aggEvent = null;
        internal DateTime?[] aggTime = null;
        internal Version[] aggVersion = null;
        internal Guid?[] aggGuid = null;

        /// <summary>
        /// JsonSettings maps a source name to the ordered sub-field names of its JSON result. The
        /// position of Column.SourceJsonField in that list becomes JsonSubValue.
        /// </summary>
        internal cHistoricAggregationEntry(cDataHistoryConfigColumn Column, int HistorySize,
            Dictionary<string, string[]> JsonSettings)
        {
            this.Column = Column;
            this.HistorySize = HistorySize;

            // An explicit column index wins over a lookup by field name. If the source name or the
            // field is not found, JsonSubValue stays -1 and the value is taken whole.
            if (Column.SourceJsonColumn >= 0)
                this.JsonSubValue = Column.SourceJsonColumn;
            else if (Column.SourceJsonField != null && JsonSettings != null)
            {
                string[] subFields;
                if (JsonSettings.TryGetValue(Column.SourceName, out subFields))
                {
                    // Example: subFields ["a","b","c"] with SourceJsonField "b" gives JsonSubValue
                    // 1; if a name repeats, the first match wins.
                    for (int i = 0; i < subFields.Length; i++)
                        if (subFields[i] == Column.SourceJsonField)
                        {
                            this.JsonSubValue = i;
                            break;
                        }
                }
            }

            // These aggregation types do not depend on the value type, so they allocate their
            // arrays and return before the value-type switch. Unknown allocates nothing, and
            // addValue and getValuesRaw do nothing for it either.
            switch (Column.AggregationType)
            {
                // average needs a weighted sum and a total weight per slot; the mean is only
                // computed when the values are read.
                case eDataHistoryAggregationType.average:
                    this.aggDouble = new double?[HistorySize];
                    this.weightDouble = new double?[HistorySize];
                    return;

                case eDataHistoryAggregationType.latestTime:
                    this.aggEvent = new DateTime?[HistorySize];
                    return;

                case eDataHistoryAggregationType.count:
                case eDataHistoryAggregationType.valuecount:
                    this.aggInt = new long?[HistorySize];
                    return;

                case eDataHistoryAggregationType.Unknown:
                    return;
            }

            // first and latestValue also need the event time of the kept value, so that later
            // events can be compared against it.
            switch (Column.AggregationType)
            {
                case eDataHistoryAggregationType.first:
                case eDataHistoryAggregationType.latestValue:
                    this.aggEvent = new DateTime?[HistorySize];
                    break;
            }

            // The remaining aggregations (min, max, sum, first, latestValue) store the value
            // itself, in an array whose element type matches the value type.
            switch (Column.ValueType)
            {
                case LORDALIX.FASD.Base.enumFasdValueType.INT:
                case LORDALIX.FASD.Base.enumFasdValueType.BIGINT:
                    this.aggInt = new long?[HistorySize];
                    break;

                case LORDALIX.FASD.Base.enumFasdValueType.FLOAT:
                    this.aggDouble = new double?[HistorySize];
                    break;

                case LORDALIX.FASD.Base.enumFasdValueType.DATETIME:
                    this.aggTime = new DateTime?[HistorySize];
                    break;

                // A VERSION sum collects distinct version strings instead of adding numbers, so it
                // gets listString in place of aggVersion.
                case LORDALIX.FASD.Base.enumFasdValueType.VERSION:
                    switch (Column.AggregationType)
                    {
                        case eDataHistoryAggregationType.sum:
                            this.listString = new List<string>[HistorySize];
                            break;

                        default:
                            this.aggVersion = new Version[HistorySize];
                            break;
                    }
                    break;

                case LORDALIX.FASD.Base.enumFasdValueType.GUID:
                    this.aggGuid = new Guid?[HistorySize];
                    break;

                case LORDALIX.FASD.Base.enumFasdValueType.BOOLEAN:
                    this.aggBoolean = new bool?[HistorySize];
                    break;

                // A string, IPv4 or other text (such as a SID) sum is likewise a list of distinct
                // texts. Other aggregations keep a single string per day.
                case LORDALIX.FASD.Base.enumFasdValueType.STRING:
                case LORDALIX.FASD.Base.enumFasdValueType.IPV4:
                default:
                    switch (Column.AggregationType)
                    {
                        case eDataHistoryAggregationType.sum:
                            this.listString = new List<string>[HistorySize];
                            break;

                        default:
                            this.aggString = new string[HistorySize];
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Folds one event into the slot for EventTime relative to RefTime. EventDuration matters
        /// only for average, where it is the weight. Unusable values are dropped silently. Any
        /// exception, such as a failed conversion or a slot index outside the arrays, is caught and
        /// logged, so it never reaches the caller.
        /// </summary>
        internal void addValue(object Value, DateTime EventTime, DateTime RefTime, int EventDuration)
        {
            try
            {
                // The slot is computed before the value is examined and is shared by every
                // aggregation branch below.
                int id = cDataHistoryCollector.getDayIndex(EventTime, RefTime, this.HistorySize);

                // extract from JSON

                cDataHistoryCustomJsonMeasure msr = Value as cDataHistoryCustomJsonMeasure;
                // A JSON measure is unwrapped into a plain value: a JValue gives its raw value and
                // a JArray gives an object[] of raw element values. Any other token leaves Value
                // as the measure object itself.
                if (msr != null)
                {
                    // Measures without values, or with a nonzero error code, an error description
                    // or a nonzero result code, are dropped entirely. They do not update
                    // LatestValue and do not count.
                    if (msr.Values == null)
                        return;

                    if (msr.ErrorCode.HasValue && msr.ErrorCode != 0)
                        return;

                    if (!string.IsNullOrEmpty(msr.ErrorDescription))
                        return;

                    if (msr.ResultCode.HasValue && msr.ResultCode != 0)
                        return;

                    string strType = msr.Values.GetType().ToString();

                    JValue jv = msr.Values as JValue;
                    if (jv != null)
                        Value = jv.Value;
                    else
                    {
                        JArray ja = msr.Values as JArray;

                        if (ja != null)
                        {
                            // Elements that are themselves objects or arrays become null, so
                            // element positions still line up with JsonSubValue. Example: [5, an
                            // object, "x"] becomes {5, null, "x"}.
                            object[] pvalues = new object[ja.Count];
                            int i = 0;
                            foreach (var result in ja)
                            {
                                pvalues[i] = null;

                                JValue mres = result as JValue;
                                if (mres != null)
                                {
                                    pvalues[i] = mres.Value;
                                }

                                i++;
                            }

                            Value = pvalues;
                        }
                    }
                }

                // extract sub field for JSON
                object[] jsonValue;
                // Only an object[] is indexed; a scalar passes through unchanged even when
                // JsonSubValue is set. An index past the end of the array throws and ends in the
                // catch below.
                if (this.JsonSubValue >= 0 &&
                    (jsonValue = Value as object[]) != null)
                    Value = jsonValue[this.JsonSubValue];

                // Every accumulator update runs under this one lock. The early returns taken for
                // GUID, BOOLEAN and text values leave the lock, because the lock statement
                // releases it on any exit.
                lock (this.lockAggregation)
                {
                    // LatestValue follows the newest event across all slots. With >=, a later call
                    // with an equal time replaces the earlier one. An unsplit array is never
                    // stored, but null and empty values are.
                    if (!this.LastestEvent.HasValue || EventTime >= this.LastestEvent)
                    {
                        if (!(Value is object[]))
                        {
                            this.LatestValue = Value;
                            this.LastestEvent = EventTime;
                        }
                    }

                    // Each branch ignores values it cannot use, so a slot stays null until at
                    // least one usable value arrives.
                    switch (Column.AggregationType)
                    {
                        case eDataHistoryAggregationType.average:
                            // Average is weighted by duration. Example: 10 for 60 and 20 for 30
                            // give aggDouble 600+600=1200 and weightDouble 90, which reads back as
                            // 13.33. Non-numeric value types add nothing.
                            if (cDataHistoryCollector.CheckIfNotEmpty(Value))
                                switch (Column.ValueType)
                                {
                                    case LORDALIX.FASD.Base.enumFasdValueType.INT:
                                    case LORDALIX.FASD.Base.enumFasdValueType.FLOAT:
                                    case LORDALIX.FASD.Base.enumFasdValueType.BIGINT:
                                        double val = Convert.ToDouble(Value);

                                        if (!this.weightDouble[id].HasValue)
                                            this.weightDouble[id] = 0;
                                        this.weightDouble[id] += EventDuration;

                                        if (!this.aggDouble[id].HasValue)
                                            this.aggDouble[id] = 0;
                                        this.aggDouble[id] += (val * EventDuration);

                                        break;
                                }
                            break;

                        case eDataHistoryAggregationType.latestTime:
                            // Keeps the latest event time per slot whatever the value is, null
                            // included.
                            if (!this.aggEvent[id].HasValue || this.aggEvent[id] < EventTime)
                                this.aggEvent[id] = EventTime;
                            break;

                        // count counts every event that reaches this point, empty values included.
                        // valuecount below counts only values that CheckIfNotEmpty accepts.
                        case eDataHistoryAggregationType.count:
                            if (!this.aggInt[id].HasValue)
                                this.aggInt[id] = 1;
                            else
                                this.aggInt[id]++;
                            break;

                        case eDataHistoryAggregationType.valuecount:
                            if (cDataHistoryCollector.CheckIfNotEmpty(Value))
                            {
                                if (!this.aggInt[id].HasValue)
                                    this.aggInt[id] = 1;
                                else
                                    this.aggInt[id]++;
                            }
                            break;

                        case eDataHistoryAggregationType.Unknown:
                            break;

                        default:
                            // min, max, sum, first and latestValue, dispatched on the value type
                            // to the array the constructor allocated for it.
                            switch (Column.ValueType)
                            {
                                case LORDALIX.FASD.Base.enumFasdValueType.INT:
                                case LORDALIX.FASD.Base.enumFasdValueType.BIGINT:
                                    if (cDataHistoryCollector.CheckIfNotEmpty(Value))
                                    {
                                        // Convert.ToInt64 parses numeric strings and rounds
                                        // fractional numbers to the nearest integer, halves to
                                        // even, so 2.5 becomes 2 and 3.5 becomes 4. Text that is
                                        // not a number throws and is logged.
                                        long lval = Convert.ToInt64(Value);

                                        switch (Column.AggregationType)
                                        {
                                            case eDataHistoryAggregationType.min:
                                                if (!this.aggInt[id].HasValue)
                                                    this.aggInt[id] = lval;
                                                else
                                                    this.aggInt[id] = Math.Min(this.aggInt[id].Value, lval);
                                                break;

                                            case eDataHistoryAggregationType.max:
                                                if (!this.aggInt[id].HasValue)
                                                    this.aggInt[id] = lval;
                                                else
                                                    this.aggInt[id] = Math.Max(this.aggInt[id].Value, lval);
                                                break;

                                            case eDataHistoryAggregationType.sum:
                                                if (!this.aggInt[id].HasValue)
                                                    this.aggInt[id] = lval;
                                                else
                                                    this.aggInt[id] += lval;
                                                break;

                                            // first keeps the value with the earliest event time
                                            // in the slot. The strict < means an equal time keeps
                                            // the value already stored. The same pattern recurs
                                            // for every value type below.
                                            case eDataHistoryAggregationType.first:
                                                if (!this.aggEvent[id].HasValue)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggInt[id] = lval;
                                                }
                                                else if (EventTime < this.aggEvent[id].Value)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggInt[id] = lval;
                                                }

                                                break;

                                            // latestValue keeps the value with the latest event
                                            // time. The strict > means ties keep the value stored
                                            // first, unlike LatestValue above, where the later
                                            // call wins.
                                            case eDataHistoryAggregationType.latestValue:
                                                if (!this.aggEvent[id].HasValue)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggInt[id] = lval;
                                                }
                                                else if (EventTime > this.aggEvent[id].Value)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggInt[id] = lval;
                                                }

                                                break;
                                        }
                                    }
                                    break;

                                // Same min, max, sum, first and latestValue rules as for integers,
                                // applied to aggDouble.
                                case LORDALIX.FASD.Base.enumFasdValueType.FLOAT:
                                    if (cDataHistoryCollector.CheckIfNotEmpty(Value))
                                    {
                                        double msec = Convert.ToDouble(Value);

                                        switch (Column.AggregationType)
                                        {
                                            case eDataHistoryAggregationType.min:
                                                if (!this.aggDouble[id].HasValue)
                                                    this.aggDouble[id] = msec;
                                                else
                                                    this.aggDouble[id] = Math.Min(this.aggDouble[id].Value, msec);
                                                break;

                                            case eDataHistoryAggregationType.max:
                                                if (!this.aggDouble[id].HasValue)
                                                    this.aggDouble[id] = msec;
                                                else
                                                    this.aggDouble[id] = Math.Max(this.aggDouble[id].Value, msec);
                                                break;

                                            case eDataHistoryAggregationType.sum:
                                                if (!this.aggDouble[id].HasValue)
                                                    this.aggDouble[id] = msec;
                                                else
                                                    this.aggDouble[id] += msec;
                                                break;

                                            case eDataHistoryAggregationType.first:
                                                if (!this.aggEvent[id].HasValue)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggDouble[id] = msec;
                                                }
                                                else if (EventTime < this.aggEvent[id].Value)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggDouble[id] = msec;
                                                }

                                                break;

                                            case eDataHistoryAggregationType.latestValue:
                                                if (!this.aggEvent[id].HasValue)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggDouble[id] = msec;
                                                }
                                                else if (EventTime > this.aggEvent[id].Value)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggDouble[id] = msec;
                                                }

                                                break;
                                        }
                                    }
                                    break;

                                case LORDALIX.FASD.Base.enumFasdValueType.DATETIME:
                                    if (cDataHistoryCollector.CheckIfNotEmpty(Value))
                                    {
                                        // Convert.ToDateTime parses strings using the current
                                        // culture; unparseable text throws and is logged.
                                        DateTime dtval = Convert.ToDateTime(Value);

                                        switch (Column.AggregationType)
                                        {
                                            case eDataHistoryAggregationType.min:
                                                if (!this.aggTime[id].HasValue)
                                                    this.aggTime[id] = dtval;
                                                else if (dtval < this.aggTime[id].Value)
                                                    this.aggTime[id] = dtval;
                                                break;

                                            case eDataHistoryAggregationType.max:
                                                if (!this.aggTime[id].HasValue)
                                                    this.aggTime[id] = dtval;
                                                else if (dtval > this.aggTime[id].Value)
                                                    this.aggTime[id] = dtval;
                                                break;

                                            // sum leaves date slots untouched, and getValuesRaw
                                            // returns null for this combination.
                                            case eDataHistoryAggregationType.sum:
                                                break;

                                            case eDataHistoryAggregationType.first:
                                                if (!this.aggEvent[id].HasValue)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggTime[id] = dtval;
                                                }
                                                else if (EventTime < this.aggEvent[id].Value)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggTime[id] = dtval;
                                                }

                                                break;

                                            case eDataHistoryAggregationType.latestValue:
                                                if (!this.aggEvent[id].HasValue)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggTime[id] = dtval;
                                                }
                                                else if (EventTime > this.aggEvent[id].Value)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggTime[id] = dtval;
                                                }

                                                break;
                                        }
                                    }
                                    break;

                                case LORDALIX.FASD.Base.enumFasdValueType.VERSION:
                                    Version ver;
                                    // Any value is formatted as text and parsed. Text that
                                    // Version.TryParse rejects, such as a bare number without a
                                    // dot, is dropped without logging.
                                    if (Value != null &&
                                        Version.TryParse(Value.ToString(), out ver))
                                        switch (Column.AggregationType)
                                        {
                                            case eDataHistoryAggregationType.min:
                                                if (this.aggVersion[id] == null)
                                                    this.aggVersion[id] = ver;
                                                else if (ver < this.aggVersion[id])
                                                    this.aggVersion[id] = ver;
                                                break;

                                            case eDataHistoryAggregationType.max:
                                                if (this.aggVersion[id] == null)
                                                    this.aggVersion[id] = ver;
                                                else if (ver > this.aggVersion[id])
                                                    this.aggVersion[id] = ver;
                                                break;

                                            // Distinct version strings per slot, capped at 32;
                                            // once a slot holds 32, further new versions are
                                            // dropped. The strings come from the parsed Version,
                                            // so 1.02 and 1.2 collapse into the single entry 1.2.
                                            case eDataHistoryAggregationType.sum:
                                                string verstr = ver.ToString();
                                                if (this.listString[id] == null)
                                                    this.listString[id] = new List<string>(new string[] { verstr });
                                                else if (this.listString[id].Count < 32 && !this.listString[id].Contains(verstr))
                                                    this.listString[id].Add(verstr);
                                                break;

                                            case eDataHistoryAggregationType.first:
                                                if (!this.aggEvent[id].HasValue)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggVersion[id] = ver;
                                                }
                                                else if (EventTime < this.aggEvent[id].Value)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggVersion[id] = ver;
                                                }

                                                break;

                                            case eDataHistoryAggregationType.latestValue:
                                                if (!this.aggEvent[id].HasValue)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggVersion[id] = ver;
                                                }
                                                else if (EventTime > this.aggEvent[id].Value)
                                                {
                                                    this.aggEvent[id] = EventTime;
                                                    this.aggVersion[id] = ver;
                                                }

                                                break;
                                        }
                                    break;

                                case LORDALIX.FASD.Base.enumFasdValueType.GUID:
                                    // A null or unparseable GUID returns from the whole method. A
                                    // Guid value is used directly, and anything else goes through
                                    // its text form.
                                    if (Value == null)
                                        return;

                                    Guid guid = Guid.Empty;
                                    if (Value is Guid)
                                        guid = (Guid)Value;
                                    else
                                    {
                                        Guid uid;
                                        if (!Guid.TryParse(Value.ToString(), out uid))
                                            return;

                                        guid = uid;
                                    }

                                    // Only first and latestValue store GUIDs; other aggregation
                                    // types leave the slot untouched.
                                    switch (Column.AggregationType)
                                    {
                                        case eDataHistoryAggregationType.first:
                                            if (!this.aggEvent[id].HasValue)
                                            {
                                                this.aggEvent[id] = EventTime;
                                                this.aggGuid[id] = guid;
                                            }
                                            else if (EventTime < this.aggEvent[id].Value)
                                            {
                                                this.aggEvent[id] = EventTime;
                                                this.aggGuid[id] = guid;
                                            }

                                            break;

                                        case eDataHistoryAggregationType.latestValue:
                                            if (!this.aggEvent[id].HasValue)
                                            {
                                                this.aggEvent[id] = EventTime;
                                                this.aggGuid[id] = guid;
                                            }
                                            else if (EventTime > this.aggEvent[id].Value)
                                            {
                                                this.aggEvent[id] = EventTime;
                                                this.aggGuid[id] = guid;
                                            }

                                            break;
                                    }
                                    break;

                                case LORDALIX.FASD.Base.enumFasdValueType.BOOLEAN:
                                    // Empty values are dropped before any conversion is tried.
                                    if (!cDataHistoryCollector.CheckIfNotEmpty(Value))
                                        return;

                                    bool val = false;
                                    if (Value is bool)
                                        val = (bool)Value;
                                    else
                                    {
                                        string valstr = Value as string;
                                        if (valstr != null)
                                        {
                                            // After trimming and lower-casing, 1, true and yes
                                            // mean true and 0, false and no mean false. Any other
                                            // text drops the value.
                                            switch (valstr.Trim().ToLower())
                                            {
                                                case "1":
                                                case "true":
                                                case "yes":
                                                    val = true;
                                                    break;

                                                case "0":
                                                case "false":
                                                case "no":
                                                    break;

                                                default:
                                                    return;
                                            }
                                        }
                                        else if ((Value is sbyte || Value is byte || Value is short || Value is ushort || Value is int || Value is uint || Value is long || Value is ulong))
                                        {
                                            // Integral types must be exactly 0 or 1; 2 or -1 drops
                                            // the value.
                                            long lvalue = Convert.ToInt64(Value);
                                            if (lvalue == 0)
                                            {
                                            }
                                            else if (lvalue == 1)
                                                val = true;
                                            else
                                                return;
                                        }
                                        else if ((Value is float || Value is double || Value is decimal))
                                        {
                                            // Floating types must be exactly 0.0 or 1.0; 0.5 drops
                                            // the value. A type not handled by any branch is
                                            // dropped too.
                                            double dvalue = Convert.ToDouble(Value);
                                            if (dvalue == 0.0)
                                            {
                                            }
                                            else if (dvalue == 1.0)
                                                val = true;
                                            else
                                                return;
                                        }
                                        else
                                            return;
                                    }

                                    switch (Column.AggregationType)
                                    {
                                        // min works as AND over the slot: once false is seen, it
                                        // stays false. Example: true, true, false gives false. max
                                        // below works as OR, so a single true keeps the slot true.
                                        case eDataHistoryAggregationType.min:
                                            if (!this.aggBoolean[id].HasValue)
                                                this.aggBoolean[id] = val;
                                            else
                                                this.aggBoolean[id] = (val) ? this.aggBoolean[id] : false;
                                            break;

                                        case eDataHistoryAggregationType.max:
                                            if (!this.aggBoolean[id].HasValue)
                                                this.aggBoolean[id] = val;
                                            else
                                                this.aggBoolean[id] = (val) ? true : this.aggBoolean[id];
                                            break;

                                        // sum leaves boolean slots untouched.
                                        case eDataHistoryAggregationType.sum:
                                            break;

                                        case eDataHistoryAggregationType.first:
                                            if (!this.aggEvent[id].HasValue)
                                            {
                                                this.aggEvent[id] = EventTime;
                                                this.aggBoolean[id] = val;
                                            }
                                            else if (EventTime < this.aggEvent[id].Value)
                                            {
                                                this.aggEvent[id] = EventTime;
                                                this.aggBoolean[id] = val;
                                            }

                                            break;

                                        case eDataHistoryAggregationType.latestValue:
                                            if (!this.aggEvent[id].HasValue)
                                            {
                                                this.aggEvent[id] = EventTime;
                                                this.aggBoolean[id] = val;
                                            }
                                            else if (EventTime > this.aggEvent[id].Value)
                                            {
                                                this.aggEvent[id] = EventTime;
                                                this.aggBoolean[id] = val;
                                            }

                                            break;
                                    }
                                    break;

                                default:
                                    // Every other value type is handled as text; null and empty
                                    // text are dropped.
                                    if (Value == null)
                                        return;

                                    string txt = Value.ToString();
                                    if (txt == "")
                                        return;

                                    switch (Column.AggregationType)
                                    {
                                        // Same distinct list capped at 32 as for versions,
                                        // compared case-sensitively on the exact ToString text. So
                                        // "Host" and "host" are two entries.
                                        case eDataHistoryAggregationType.sum:
                                            if (this.listString[id] == null)
                                                this.listString[id] = new List<string>(new string[] { txt });
                                            else if (this.listString[id].Count < 32 && !this.listString[id].Contains(txt))
                                                this.listString[id].Add(txt);
                                            break;

                                        case eDataHistoryAggregationType.first:
                                            if (!this.aggEvent[id].HasValue)
                                            {
                                                this.aggEvent[id] = EventTime;
                                                this.aggString[id] = txt;
                                            }
                                            else if (EventTime < this.aggEvent[id].Value)
                                            {
                                                this.aggEvent[id] = EventTime;
                                                this.aggString[id] = txt;
                                            }

                                            break;

                                        case eDataHistoryAggregationType.latestValue:
                                            if (!this.aggEvent[id].HasValue)
                                            {
                                                this.aggEvent[id] = EventTime;
                                                this.aggString[id] = txt;
                                            }
                                            else if (EventTime > this.aggEvent[id].Value)
                                            {
                                                this.aggEvent[id] = EventTime;
                                                this.aggString[id] = txt;
                                            }

                                            break;
                                    }
                                    break;
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // The log line names the table, the column and the offending value so the source
                // can be found. Nothing is rethrown, so the event simply does not count.
                cLogManager.LogException(e, LogLevels.Error);
                cLogManager.LogEntry(string.Format("error while processing historical value from {0}/{1}: {2}",
                    this.Column.ParentTable.Name, this.Column.Name, Value), LogLevels.Error);
            }
        }

        /// <summary>
        /// Returns one entry per slot as getValuesRaw produces it, or null on error. With
        /// Column.FillEmptyEntries set, each empty slot takes the value of the nearest non-empty
        /// slot at a higher index.
        /// </summary>
        internal List<object> getValues()
        {
            try
            {
                List<object> res = getValuesRaw();
                // A null result, meaning an unsupported combination or an error, is passed through
                // unchanged.
                if (res == null || !Column.FillEmptyEntries)
                    return res;

                object knownValue = null;

                // Walks from the last index down and carries the last value seen. Example: [null,
                // 5, null, null, 7, null] becomes [5, 5, 7, 7, 7, null]. Nulls at the top end stay
                // null because no value precedes them in the walk.
                for (int i = res.Count - 1; i >= 0; i--)
                    if (res[i] == null)
                        res[i] = knownValue;
                    else
                        knownValue = res[i];

                return res;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e, LogLevels.Error);
            }

            return null;
        }

        /// <summary>
        /// Reads the accumulators back through the same type switches the constructor used, with
        /// one boxed entry per slot. A null nullable boxes to null, which getValues treats as
        /// empty. Combinations with nothing to read, and any exception, give null.
        /// </summary>
        internal List<object> getValuesRaw()
        {
            try
            {
                List<object> res;

                switch (Column.AggregationType)
                {
                    case eDataHistoryAggregationType.average:
                        switch (Column.ValueType)
                        {
                            case LORDALIX.FASD.Base.enumFasdValueType.INT:
                            case LORDALIX.FASD.Base.enumFasdValueType.FLOAT:
                            case LORDALIX.FASD.Base.enumFasdValueType.BIGINT:
                                // Only the numeric value types can have been averaged; for any
                                // other value type this returns null.
                                res = new List<object>(this.HistorySize);
                                for (int i = 0; i < this.HistorySize; i++)
                                {
                                    // A slot is null when nothing arrived (a null weight compares
                                    // unequal to 0, but aggDouble is null too) or when every
                                    // duration was 0. In the second case the division would give
                                    // NaN or infinity.
                                    if (this.weightDouble[i] == 0 || !this.aggDouble[i].HasValue)
                                        res.Add(null);
                                    else
                                        res.Add(this.aggDouble[i] / this.weightDouble[i]);
                                }
                                return res;
                        }
                        return null;

                    case eDataHistoryAggregationType.latestTime:
                        // The constructor allocates aggEvent for latestTime. The null-conditional
                        // turns a missing array into a null result instead of an exception.
                        res = this.aggEvent?.Select(x => (object)x).ToList();
                        return res;

                    case eDataHistoryAggregationType.count:
                    case eDataHistoryAggregationType.valuecount:
                        // count and valuecount both read the per-slot counters; a slot with no
                        // counted events is null, not 0.
                        res = this.aggInt.Select(x => (object)x).ToList();
                        return res;

                    case eDataHistoryAggregationType.Unknown:
                        return null;
                }

                // Value-carrying aggregations, read from the array that matches the value type,
                // the same one addValue writes.
                switch (Column.ValueType)
                {
                    case LORDALIX.FASD.Base.enumFasdValueType.INT:
                    case LORDALIX.FASD.Base.enumFasdValueType.BIGINT:
                        switch (Column.AggregationType)
                        {
                            case eDataHistoryAggregationType.min:
                            case eDataHistoryAggregationType.max:
                            case eDataHistoryAggregationType.sum:
                            case eDataHistoryAggregationType.first:
                            case eDataHistoryAggregationType.latestValue:
                                // first and latestValue store their values in aggInt like min, max
                                // and sum, so all five read the same array.
                                res = this.aggInt.Select(x => (object)x).ToList();
                                return res;
                        }
                        return null;

                    case LORDALIX.FASD.Base.enumFasdValueType.FLOAT:
                        switch (Column.AggregationType)
                        {
                            case eDataHistoryAggregationType.min:
                            case eDataHistoryAggregationType.max:
                            case eDataHistoryAggregationType.sum:
                            case eDataHistoryAggregationType.first:
                            case eDataHistoryAggregationType.latestValue:
                                res = this.aggDouble.Select(x => (object)x).ToList();
                                return res;
                        }
                        return null;

                    case LORDALIX.FASD.Base.enumFasdValueType.DATETIME:
                        switch (Column.AggregationType)
                        {
                            case eDataHistoryAggregationType.min:
                            case eDataHistoryAggregationType.max:
                            case eDataHistoryAggregationType.first:
                            case eDataHistoryAggregationType.latestValue:
                                // DATETIME has no sum branch, so that combination returns null.
                                res = this.aggTime.Select(x => (object)x).ToList();
                                return res;
                        }
                        return null;

                    case LORDALIX.FASD.Base.enumFasdValueType.VERSION:
                        switch (Column.AggregationType)
                        {
                            case eDataHistoryAggregationType.first:
                            case eDataHistoryAggregationType.min:
                            case eDataHistoryAggregationType.max:
                            case eDataHistoryAggregationType.latestValue:
                                res = this.aggVersion.Select(x => (object)x).ToList();
                                return res;

                            case eDataHistoryAggregationType.sum:
                                // Each slot's list of distinct strings, which may be null for an
                                // empty slot, is converted by cDataHistoryCollector.getStingList.
                                res = this.listString.Select(x => (object)cDataHistoryCollector.getStingList(x)).ToList();
                                return res;
                        }
                        return null;

                    case LORDALIX.FASD.Base.enumFasdValueType.GUID:
                        switch (Column.AggregationType)
                        {
                            case eDataHistoryAggregationType.first:
                            case eDataHistoryAggregationType.latestValue:
                                // GUID columns are read only for first and latestValue, the two
                                // aggregations addValue writes for them.
                                res = this.aggGuid.Select(x => (object)x).ToList();
                                return res;
                        }
                        return null;

                    case LORDALIX.FASD.Base.enumFasdValueType.BOOLEAN:
                        switch (Column.AggregationType)
                        {
                            case eDataHistoryAggregationType.min:
                            case eDataHistoryAggregationType.max:
                            case eDataHistoryAggregationType.first:
                            case eDataHistoryAggregationType.latestValue:
                                // min and max give AND and OR results; first and latestValue give
                                // the value chosen by event time.
                                res = this.aggBoolean.Select(x => (object)x).ToList();
                                return res;
                        }
                        return null;

                    default:
                        switch (Column.AggregationType)
                        {
                            case eDataHistoryAggregationType.first:
                            case eDataHistoryAggregationType.latestValue:
                                // Text columns are read for first, latestValue and sum only; any
                                // other aggregation returns null.
                                res = this.aggString.Select(x => (object)x).ToList();
                                return res;

                            case eDataHistoryAggregationType.sum:
                                res = this.listString.Select(x => (object)cDataHistoryCollector.getStingList(x)).ToList();
                                return res;
                        }
                        return null;
                }

            }
            catch (Exception e) 
                { cLogManager.LogException(e, LogLevels.Error); }

            // Reached only after an exception has been logged.
            return null;
        }
    }
}
