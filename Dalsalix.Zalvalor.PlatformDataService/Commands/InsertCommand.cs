/*
 * Holds the insert request shapes: one entity with JSON and event data; a name with a string
 * dictionary; and a list that groups several single inserts.
 */
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class InsertCommand
    {
        public string EntityName { get; set; }
        public string JsonString { get; set; }
        public EventData EventData { get; set; }
    }

    public class InsertDictionaryCommand
    {
        public string Name { get; set; }
        public Dictionary<string, string> Data { get; set; }
    }

    public class InsertManyCommand
    {
        public List<InsertCommand> InsertCommands { get; set; }
    }
}
