/*
 * Discovers entity types once and serves them by name. ScanPrimaryEntities loads classes
 * assignable to EntityBase through TypeLoader, registers a MongoDB class map for each, and records
 * their public properties as data items in a static dictionary keyed by the lowercased type name.
 * The getters lowercase the requested name the same way. The dictionary is static, so every
 * instance sees what any scan added, and lookups return null until a scan has run.
 */
using Microsoft.Extensions.Logging;
using MongoDB.Bson.Serialization;
using Dalsalix.Zalvalor.GraphQL.Entity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class PrimaryEntityCache : IPrimaryEntityCache
    {
        /// <summary>
        /// Keys are lowercased type names, which makes lookups ignore case.
        /// </summary>
        private static readonly IDictionary<string, PrimaryEntityDefination> primaryEntityDefinations = new SortedDictionary<string, PrimaryEntityDefination>();

        public static void ScanPrimaryEntities(string entityAssemblyRootDirectory, ILogger<TypeLoader> logger)
        {
            var entityBaseType = typeof(EntityBase);
            var loadedEntityTypes = TypeLoader.Load(entityAssemblyRootDirectory, "Entities", type =>
                type.IsClass && entityBaseType.IsAssignableFrom(type)
            );

            foreach (var entityType in loadedEntityTypes)
            {
                // A type whose name matches an existing key, ignoring case, is skipped, so a
                // same-named type from another namespace is dropped and a repeated scan adds
                // nothing.
                if (!primaryEntityDefinations.Any(t => t.Key.Equals(entityType.Name, System.StringComparison.InvariantCultureIgnoreCase)))
                {
                    LookupBsonClassMap(entityType);
                    // GetProperties returns public properties, inherited ones included, so
                    // EntityBase members such as ItemId count as data items.
                    var primaryEntityDefinaton = new PrimaryEntityDefination()
                    {
                        PrimaryEntityType = entityType,
                        PrimaryEntityName = entityType.Name,
                        DataItems = entityType.GetProperties().Select(p => new PrimaryDataItemDefination() { DataItemName = p.Name, DataType = p.PropertyType.Name.ToString() }).ToArray()
                    };

                    primaryEntityDefinations.Add(primaryEntityDefinaton.PrimaryEntityName.ToLower(), primaryEntityDefinaton);

                    logger.LogInformation("Entity " + primaryEntityDefinaton.PrimaryEntityName + " is loaded");
                }
            }
            
            logger.LogInformation(string.Format("Scanner found a total of {0} entities.", primaryEntityDefinations.Count()));
        }

        private static void LookupBsonClassMap(Type entityType)
        {
            if (!(BsonClassMap.IsClassMapRegistered(entityType)))
            {
                // LookupClassMap builds and registers an automatic map when none exists, so later
                // MongoDB serialization of the type finds it.
                BsonClassMap.LookupClassMap(entityType);
            }            
        }

        /// <summary>
        /// Returns null for an unknown name; a null name throws when lowercased.
        /// </summary>
        public Type GetPrimaryEntityType(string primaryEntityName)
        {
            var key = primaryEntityName.ToLower();
            if (!primaryEntityDefinations.ContainsKey(key))
            {
                return null;
            }

            return primaryEntityDefinations[key].PrimaryEntityType;
        }

        public PrimaryEntityDefination GetPrimaryEntityDefination(string primaryEntityName)
        {
            var key = primaryEntityName.ToLower();
            if (!primaryEntityDefinations.ContainsKey(key))
            {
                return null;
            }

            return primaryEntityDefinations[key];
        }
    }
}
