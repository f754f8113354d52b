// Comparer for sorted collections that keep several entries with the same key (e.g. events with
// the same time stamp): equal keys never compare as equal, so the later one sorts behind.
using System;
using System.Collections.Generic;

namespace LORDALIX.DataHistoryProvider
{
    public class DuplicateKeyComparer<TKey> : IComparer<TKey> where TKey : IComparable
    {
        public int Compare(TKey x, TKey y)
        {
            int result = x.CompareTo(y);
            return result == 0 ? 1 : result;
        }
    }
}
