/*
 * Pairs an entity type with its name and the property list the builder checks update keys against.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;
using System;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class PrimaryEntityDefination
    {
        public Type PrimaryEntityType { get; set; }

        public string PrimaryEntityName { get; set; }

        public PrimaryDataItemDefination[] DataItems { get; set; }
    }
}
