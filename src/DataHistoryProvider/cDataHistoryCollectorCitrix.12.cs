using SysaRo.DataSources;

namespace LORDALIX.DataHistoryProvider {
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider {
    }
}
