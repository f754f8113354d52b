/*
 * Provider contract that reports which information classes it supports and asynchronously fetches,
 * with optional cancellation, the relations for a set of connector ids of one class within an age
 * given in days.
 */
using LORDALIX.DataHistoryProvider;
using LORDALIX.FASD.Base;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SysaRo.DataSources
{
    public interface ISearchResultRelationProvider
    {
        HashSet<enumFasdInformationClass> GetSupportedInformationClasses();

        Task<cF4sdStagedSearchResultRelations> GetRelationsAsync(IEnumerable<cF4sdConnectorIds> ids, enumFasdInformationClass informationClass, int ageInDays, CancellationToken token = default(CancellationToken));
    }
}
