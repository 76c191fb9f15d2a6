/*
 * Declares lookups, keyed by primary entity name, of its runtime Type and its definition.
 */
using System;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface IPrimaryEntityCache
    {
        Type GetPrimaryEntityType(string primaryEntityName);
        PrimaryEntityDefination GetPrimaryEntityDefination(string primaryEntityName);
    }
}
