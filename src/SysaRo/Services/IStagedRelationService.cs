/*
 * Staged gathering of related objects: a start call returns a task id, and results are then read,
 * and gathering stopped, by Guid.
 */
using LORDALIX.FASD.Base;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SysaRo.Services
{
    public interface IStagedRelationService
    {
        Task<cF4sdStagedSearchResultRelationTaskId> StartGatheringRelatedObjects(IEnumerable<cFasdApiSearchResultEntry> relatedTo, int ageInDays);

        Task<cF4sdStagedSearchResultRelations> GetRelatedObjectsAsync(Guid id, CancellationToken token);

        void StopGatheringRelatedObjects(Guid id);
    }
}
