using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    /// <summary>
    /// One property compared by Operator against one or more values. Each value has its own
    /// FilterType.
    /// </summary>
    public class ParsedSQLFilter
    {
        public string PropertyName { get; set; }

        public ComplexValue[] Values { get; set; }

        public Operators Operator { get; set; }
    }

    public class ComplexValue
    {
        /// <summary>
        /// Values start as Simple, a plain value, unless the parser sets another FilterType.
        /// </summary>
        public ComplexValue()
        {
            FilterType = FilterType.Simple;
        }

        public string Value { get; set; }

        public FilterType FilterType { get; set; }
    }
}
