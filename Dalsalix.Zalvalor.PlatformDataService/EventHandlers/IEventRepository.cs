/*
 * Declares the storage calls the EntityUpdated handler makes in order: child type names for a
 * parent type, distinct links to child records, tracking settings per type pair, then applying the
 * built updates, which returns the number of changed records.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.EventHandlers{
    public interface IEventRepository
    {
        Task<long> ApplyUpdatesToChildEntitiesAsync(IEnumerable<Update> childEntityUpdates);
        IEnumerable<string> GetChildEntityNamesForParentEntity(string tenantId, string sourceEntityName);
        IEnumerable<ChangeTrackingSetting> GetEntityChangeTrackingSettings(string tenantId, string parentEntityName, string childEntityName);
        IEnumerable<BriefConnection> GetDistinctParentAndChildEntityConnections(string sourceEntityName, string sourceEntityId, IEnumerable<string> nameOfChildEntitiesToBeUpdated);
    }
}
