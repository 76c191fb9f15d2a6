/*
 * Targets one field of one item by entity name and item id, with an operation type and an optional
 * integer value that may be null.
 */
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class VaryCommand
    {
        public string EntityName { get; set; }

        public string Field { get; set; }

        public int? Value { get; set; }

        public string ItemId { get; set; }

        public OperationType Operation { get; set; }
    }
}
