/*
 * Recursive grouping node: a property name plus nested GroupBy children in Value.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public class GroupBy
    {
        public GroupBy[] Value { get; set; }
        public string PropName { get; set; }
    }
}
