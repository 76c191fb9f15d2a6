/*
 * Carries an anonymization request: for each entity name, a list of property name and string value
 * pairs, plus event data. The entity query, root flags and ownership tree come from
 * DataModifierCommandBase.
 */
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using System.Collections.Generic;
using System.Dynamic;

namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class AnonymizeDataCommand : DataModifierCommandBase
    {
        public List<AnonymizationSetting> AnonymizationSettings { get; set; }

        public EventData EventData { get; set; }
    }

    public class AnonymizationSetting
    {
        public string EntityName { get; set; }

        public List<PropertyNameValue> PropertyNameValues { get; set; }
    }

    public class PropertyNameValue
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
