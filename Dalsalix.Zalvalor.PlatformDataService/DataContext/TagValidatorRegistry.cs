/*
 * Builds an in-memory list of tag validator registrations from every registered tenant's database,
 * then resolves validator instances for a tenant, entity and set of tag names through the service
 * provider. The list is filled once, by the constructor, so registrations written to a database
 * afterwards are not seen by this instance. A lookup yields validator objects until it meets a
 * problem, then yields a single TagValidatorRegistrationError and ends the sequence.
 */
using MongoDB.Driver;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    public class TagValidatorRegistry: ITagValidatorRegistry
    {
        const string CollectionName = "TagValidators";
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Holds the registrations of all tenants in one flat list, told apart by the TenantId set
        /// during loading.
        /// </summary>
        private readonly List<TagValidatorEntity> tagValidators;

        public TagValidatorRegistry(
              ITenants tenants
             , IServiceProvider serviceProvider
             , MongodbDataContextProvider mongodbDataContextProvider
            )
        {
            tagValidators = new List<TagValidatorEntity>();
            this.serviceProvider = serviceProvider;
            LoadTagValidatorRegistrations(tenants, mongodbDataContextProvider);
        }

        private void LoadTagValidatorRegistrations(ITenants tenants, MongodbDataContextProvider mongodbDataContextProvider)
        {
            foreach (var tenant in tenants.GetAllRegisteredTenants())
            {
                List<TagValidatorEntity> result = mongodbDataContextProvider
                                                .GetTenantDataContext(tenant.ItemId)
                                                .GetCollection<TagValidatorEntity>(CollectionName)
                                                .Find(_ => true)
                                                .ToList();
                // Each loaded registration is stamped with the id of the tenant whose database it
                // came from, which is the value GetValidators filters on.
                result.ForEach(registration => registration.TenantId = tenant.ItemId);
                tagValidators.AddRange(result);
            }
        }

        /// <summary>
        /// This is an iterator, so nothing is looked up until the caller enumerates it, and the
        /// sequence mixes validator instances with a possible trailing error object. Matching uses
        /// ordinal, case-sensitive Equals on tag name, tenant id and entity name.
        /// </summary>
        public IEnumerable<object> GetValidators(string tenantId, string entityName, IEnumerable<string> tagNames)
        {
            foreach (var tagName in tagNames)
            {
                var validatorRegistrations = tagValidators
                                             .Where(r => r.TagName.Equals(tagName) &&
                                                    r.TenantId.Equals(tenantId) &&
                                                    r.AppliesToEntity.Equals(entityName));

                // A tag with no registration ends the whole lookup. For tags [A, B] where only A
                // is registered, A's validators are yielded first, then one error, and B is never
                // processed further.
                if (!validatorRegistrations.Any())
                {
                    string msg = $"No tag registration found for TagName: {tagName} that AppliesToEntity: {entityName} in tenant: {tenantId}. Are you missing tag validator entry in collection TagValidators?";
                    yield return new TagValidatorRegistrationError { ErrorMessage = msg };
                    yield break;
                }
                else
                {
                    foreach (var validatorRegistration in validatorRegistrations)
                    {
                        // Registrations whose ValidationRequire is false still count as found, but
                        // they contribute no validator.
                        if (validatorRegistration.ValidationRequire)
                        {
                            // Builds an assembly-qualified name in the assembly named
                            // TagValidators: a ValidatorType of "X.Y" becomes "X.Y,
                            // TagValidators". An unresolvable name gives null, which is handled
                            // the same way as an unregistered service.
                            var serviceType = Type.GetType($"{validatorRegistration.ValidatorType}, TagValidators");
                            var validatorInstance = serviceType == null ? null : serviceProvider.GetService(serviceType);
                            if (validatorInstance is null)
                            {
                                string msg = $"No tag validator instance of type: {serviceType} found for TagName: {tagName} that AppliesToEntity: {entityName} in tenant: {tenantId}.";
                                yield return new TagValidatorRegistrationError { ErrorMessage = msg };
                                yield break;
                            }
                            else
                            {
                                yield return validatorInstance;
                            }
                        }
                    }
                }
            }
        }
    }

}
