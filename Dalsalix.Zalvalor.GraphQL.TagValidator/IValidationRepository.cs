using System;
using System.Collections.Generic;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.GraphQL.TagValidator
{
    /// <summary>
    /// The record look-ups and permission checks that validation and the handlers ask of the
    /// store.
    /// </summary>
    public interface IValidationRepository
    {
        EntityBase GetItemById(string itemId, string entityName);
        object GetFullItemById(string itemId, string entityName, Type type);
        bool EntityExistsWithUpdatePermission(string entityname, string id, string userId, string[] roles);
        bool EntityExistsWithDeletePermission(string entityname, string id, string userId, string[] roles);
        bool IsExistsAndAllowedToDelete(string entityname, string id, string userId, IEnumerable<string> roles);
    }
}
