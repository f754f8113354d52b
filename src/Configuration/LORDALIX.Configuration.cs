/*
 * Plain data holders for configuration parameters: a list maps keys to entries and, through
 * SubItems, to nested lists, so parameters form a tree. Each entry carries either a single value
 * or a value list, plus a policy string.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Configuration;

namespace LORDALIX.Configuration
{
    public class cConfigHelperParameterList
    {
        public Dictionary<string, cConfigHelperParameterEntry> Items = new Dictionary<string, cConfigHelperParameterEntry>();
        /// <summary>
        /// Stays null until a nested level is created, so code walking the tree has to check it
        /// before descending.
        /// </summary>
        public Dictionary<string, cConfigHelperParameterList> SubItems = null;
    }

    public class cConfigHelperParameterEntry
    {
        public string Name { get; set; } = null;
        public string Value { get; set; } = null;
        public List<string> ValueList { get; set; } = null;
        public string Policy { get; set; } = string.Empty;
    }


}
