/*
 * Contract for exporting BSON documents to a file given by id and name, using chosen columns,
 * column templates, a timezone offset and separators.
 */
using MongoDB.Bson;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface IEntityExportService
    {
        Task ExportAsync(IEnumerable<BsonDocument> exportableEntities, List<string> listOfColumns,
           IEnumerable<ColumnTemplate> columnTemplates, int timezoneOffset, string dataSeparator, string newLineSeparator, string fileId, string fileName);
    }
}
