/*
 * Recursive selection node: a property name with nested Select children in Value.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public class Select
    {
        public Select[] Value { get; set; }
        public string PropName { get; set; }      
    }
}
