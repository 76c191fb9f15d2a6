namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    /// <summary>
    /// Represents a column template for querying purpose.
    /// </summary>
    public class ColumnTemplate
    {
        /// <summary>
        /// Constructor defining a column template.
        /// </summary>
        public ColumnTemplate()
        {
            // Every string property starts empty rather than null, so a new template can be read
            // without null checks.
            ColumnName = string.Empty;
            AlliesName = string.Empty;
            // ColumnTypes.Default is also the enum's zero value, so an unset type and an explicit
            // default look the same.
            ColumnType = ColumnTypes.Default;
            Format = string.Empty;
        }

        /// <summary>
        /// Column name of the result.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Alias of the column name.
        /// </summary>
        public string AlliesName { get; set; }

        /// <summary>
        /// The column type of the result.
        /// </summary>
        public ColumnTypes ColumnType { get; set; }

        /// <summary>
        /// Format string to be applied to the result.
        /// </summary>
        public string Format { get; set; }
    }
}
