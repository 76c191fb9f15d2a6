/*
 * Exports documents by building the whole text in memory, then asking the storage service for an
 * upload URL and sending the text there with an HTTP PUT. Columns are matched to templates once,
 * by position, and each cell is rendered on its own. A non-success status throws from
 * EnsureSuccessStatusCode, so the export fails instead of returning quietly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MongoDB.Bson;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    /// <summary>
    /// Writes documents as separated text: a header of the columns (or their templates'
    /// AlliesName), then one line per document; DateTime templates are shifted by the timezone
    /// offset in minutes and formatted with their Format. The text is uploaded to the storage's
    /// presigned URL for the file id and name.
    /// </summary>
    public class EntityExportService : IEntityExportService
    {
        /// <summary>
        /// One client serves all instances and calls, so uploads share its connections instead of
        /// creating a client each time.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        private readonly IStorageService storageService;

        public EntityExportService(IStorageService storageService)
        {
            this.storageService = storageService;
        }

        public async Task ExportAsync(IEnumerable<BsonDocument> exportableEntities, List<string> listOfColumns,
            IEnumerable<ColumnTemplate> columnTemplates, int timezoneOffset, string dataSeparator, string newLineSeparator, string fileId, string fileName)
        {
            // templates[i] belongs to listOfColumns[i]. It is null when no template names that
            // column or when no templates were given; the column's own name and plain rendering
            // are then used.
            var templates = listOfColumns.Select(column => columnTemplates?.FirstOrDefault(t => t.ColumnName == column)).ToArray();
            var text = new StringBuilder();
            text.Append(string.Join(dataSeparator, listOfColumns.Select((column, i) => string.IsNullOrEmpty(templates[i]?.AlliesName) ? column : templates[i].AlliesName)));
            text.Append(newLineSeparator);
            foreach (var document in exportableEntities)
            {
                text.Append(string.Join(dataSeparator, listOfColumns.Select((column, i) => Cell(document, column, templates[i], timezoneOffset))));
                text.Append(newLineSeparator);
            }

            var uploadUrl = await this.storageService.GetPresignUrlForUploadAsync(new FileInfo { ItemId = fileId, Name = fileName });
            var response = await httpClient.PutAsync(uploadUrl, new StringContent(text.ToString(), Encoding.UTF8, "text/csv"));
            response.EnsureSuccessStatusCode();
        }

        private static string Cell(BsonDocument document, string column, ColumnTemplate template, int timezoneOffset)
        {
            // A missing field and a stored null both give an empty cell, so every line keeps one
            // cell per column.
            if (!document.TryGetValue(column, out var value) || value.IsBsonNull)
            {
                return string.Empty;
            }

            // Only a DateTime template on a real date value is reformatted; with offset 60, a
            // stored 10:00 UTC is written as 11:00. Arrays are flattened into space-separated
            // values, and anything else uses the BSON value's own text.
            if (template?.ColumnType == ColumnTypes.DateTime && value.IsValidDateTime)
            {
                return value.ToUniversalTime().AddMinutes(timezoneOffset).ToString(template.Format);
            }

            return value.IsBsonArray ? string.Join(" ", value.AsBsonArray.Select(v => v.ToString())) : value.ToString();
        }
    }
}
