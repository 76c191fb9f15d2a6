/*
 * Filter condition made of a property name, a string value and an operator; the constructor sets
 * FilterType to Simple, and InnerFilter is the other kind.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public class ComplexDataFilter 
    {
        public ComplexDataFilter()
        {
            FilterType = FilterType.Simple;
        }

        public string PropertyName { get; set; }
        public string Value { get; set; }
        public string Operator { get; set; }
        public FilterType FilterType { get; set; }
    }
}
