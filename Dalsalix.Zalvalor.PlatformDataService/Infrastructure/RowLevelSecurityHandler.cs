/*
 * Fills an entity's permission arrays from stored row-level security settings.
 * AddRowLevelSecurityAsync fetches the settings by the entity's runtime type name, then expands
 * each role and id list through the role interpreter, which can turn one entry into several
 * values. Readable-field lookups pass straight to the repository.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class RowLevelSecurityHandler : IRowLevelSecurityHandler
    {
        private readonly IRoleInterpretor roleInterpretor;
        private readonly IRowLevelSecurityRepository rowLevelSecurityRepository;

        public RowLevelSecurityHandler(IRoleInterpretor roleInterpretor, IRowLevelSecurityRepository rowLevelSecurityRepository)
        {
            this.roleInterpretor = roleInterpretor;
            this.rowLevelSecurityRepository = rowLevelSecurityRepository;
        }

        /// <summary>
        /// Overwrites all six read, update and delete arrays and returns the same instance; throws
        /// when the entity is null or no setting exists for its type name.
        /// </summary>
        public async Task<EntityBase> AddRowLevelSecurityAsync(EntityBase entity)
        {
            if(entity == null)
            {
                throw new Exception("No entiy found to add row level security");
            }

            // The runtime type's short name is used, so a subclass looks up settings under its own
            // name, not its base's.
            var entityName = entity.GetType().Name;
            var rowLevelSecuritySetting = await rowLevelSecurityRepository.GetRowLevelSecurityAsync(entityName);
            if(rowLevelSecuritySetting == null)
            {
                throw new Exception(string.Format("Row level security setting is missing for entity = {0}." +
                    " Please check you tenant's EntityDefaultPermissionSettingss document", entityName));
            }

            entity.RolesAllowedToRead = GetInterprettedRoles(rowLevelSecuritySetting.RolesAllowedToRead);
            entity.IdsAllowedToRead = GetInterprettedIds(rowLevelSecuritySetting.IdsAllowedToRead);

            entity.RolesAllowedToUpdate = GetInterprettedRoles(rowLevelSecuritySetting.RolesAllowedToUpdate);
            entity.IdsAllowedToUpdate = GetInterprettedIds(rowLevelSecuritySetting.IdsAllowedToUpdate);

            entity.RolesAllowedToDelete = GetInterprettedRoles(rowLevelSecuritySetting.RolesAllowedToDelete);
            entity.IdsAllowedToDelete = GetInterprettedIds(rowLevelSecuritySetting.IdsAllowedToDelete);

            return entity;
        }

        public Task<string[]> GetUserReadableFieldsAsync(string entityName)
        {
            return rowLevelSecurityRepository.GetUserReadableFieldsAsync(entityName);
        }

        /// <summary>
        /// A null list yields an empty array, so the entity never gets null here. Example: settings
        /// ["admin","OWNER"], where the interpreter returns one value for the first and two for the
        /// second, give a flat array of three.
        /// </summary>
        public string[] GetInterprettedRoles(string[] rolesInSettings)
        {
            if(rolesInSettings == null)
            {
                return new string[0];
            }

            return rolesInSettings.SelectMany(role => roleInterpretor.InterprateRoles(role)).ToArray();
        }

        /// <summary>
        /// Flattens ids the same way, through the interpreter's id mapping.
        /// </summary>
        public string[] GetInterprettedIds(string[] idsInSettings)
        {
            if (idsInSettings == null)
            {
                return new string[0];
            }

            return idsInSettings.SelectMany(id => roleInterpretor.InterprateIds(id)).ToArray();
        }
    }
}
