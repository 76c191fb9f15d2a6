/*
 * Links a child entity name to a parent entity name under a tag name.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public class Relation
    {
        public string TagName { get; set; }
        public string ChildEntityName { get; set; }
        public string ParentEntityName { get; set; }
    }
}
