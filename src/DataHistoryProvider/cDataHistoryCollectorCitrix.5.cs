/*
 * Holds a small message type with style, title and text, and a helper that appends one value to a
 * named column of a health card table, creating the column with that value when the table has no
 * column of that name.
 */
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Citrix.API;
using LORDALIX.FASD.Citrix.API.DmiProxy;
using static LORDALIX.FASD.Citrix.API.DmiProxy.cResponseMetadata;
using static LORDALIX.FASD.Citrix.API.DmiProxy.cResponseViews;
using SysaRo.DataSources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using static LORDALIX.FASD.DesktopProvider.CitrixAPIHelper;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Carries the three text parts of a message; each stays null until set.
        /// </summary>
        public class SessionMessage
        {
            public string Style { get; set; } = null;
            public string Title { get; set; } = null;
            public string Text { get; set; } = null;
        }

        /// <summary>
        /// Each call appends exactly one value, so a column first created here starts with one
        /// entry and its count can differ from columns filled earlier.
        /// </summary>
        internal static void xw(cHealthCardTable table, string columnName, object value)
        {
            // Looking the name up first means Add is reached only for a name not yet present,
            // never for one already in the table.
            if (table.Columns.TryGetValue(columnName, out var column))
                column.Values.Add(value);
            else
                table.Columns.Add(columnName, new cHealthCardTableColumn(table)
                {
                    ColumnName = columnName,
                    Values = new List<object> { value }
                });
        }
    }
}
