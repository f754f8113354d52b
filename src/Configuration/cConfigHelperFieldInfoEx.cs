/*
 * Holds extra state for each setting, keyed by the setting's full path: whether a user set it, and
 * its policy.
 */
using System;
using System.Collections.Generic;

namespace LORDALIX.Configuration
  {
  internal class cConfigHelperFieldInfoExItem
    {
    internal bool IsSetByUser = false;
    internal enumConfigPolicy Policy = enumConfigPolicy.Default;
    }
  internal class cConfigHelperFieldInfoEx : Dictionary<String, cConfigHelperFieldInfoExItem>
    {
    internal void SetPolicy(string FullName, enumConfigPolicy Policy)
      {
      cConfigHelperFieldInfoExItem fe;
      // Changes only entries that already exist and ignores unknown names; entries are created
      // when cPropertyInfo.FieldInfoEx is first read.
      if (TryGetValue(FullName, out fe)) fe.Policy = Policy;
      }
    }
  }
