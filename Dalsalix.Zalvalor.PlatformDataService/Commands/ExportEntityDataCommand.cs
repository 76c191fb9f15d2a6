/*
 * Describes an entity data export. It names the entity, the filter query, the target file and the
 * column templates, and sets how values and lines are separated. CSV is the only export format
 * defined.
 */
using System.Collections.Generic;
using System.Linq;
namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    using ColumnTemplates = IEnumerable<DataStructures.ColumnTemplate>;

    public class ExportEntityDataCommand
    {
        /// <summary>
        /// Sets defaults so callers can leave fields unset: CSV format, a comma between values,
        /// "\n" between lines, an empty file name and an empty column template sequence.
        /// TimezoneOffset keeps its default of 0.
        /// </summary>
        public ExportEntityDataCommand()
        {
            Format = ExportFormats.CSV;
            DataSeparator = ",";
            NewLineSeparator = "\n";
            FileNameWithExtension = "";
            ColumnTemplates = Enumerable.Empty<DataStructures.ColumnTemplate>();
        }

        public string FileId { get; set; }
        public string FileNameWithExtension { get; set; }
        public string EntityName { get; set; }
        public string FilterQuery { get; set; }
        public ExportFormats Format { get; set; }
        public ColumnTemplates ColumnTemplates { get; set; }
        public string DataSeparator { get; set; }
        public string NewLineSeparator { get; set; }
        public int TimezoneOffset { get; set; }
    }

    public enum ExportFormats
    {
        CSV
    }
}
