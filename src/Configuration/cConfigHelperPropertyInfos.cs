/*
 * Maps setting names to their reflection info and carries the extra state shared by all of them.
 */
using System.Collections.Generic;

namespace LORDALIX.Configuration
  {
  internal class cConfigHelperPropertyInfos : Dictionary<string, cPropertyInfo>
    {
    internal cConfigHelperFieldInfoEx FieldInfosEx = new cConfigHelperFieldInfoEx();
    }
  }
