/*
 * Exports entity rows that match a SQL-like filter query to a file and notifies the client of the
 * result. HandleAsync parses the query using the primary entity cache and the security context,
 * builds filters for the queried entity type, and reads the matching rows. It passes them to the
 * export service with the selected fields, the command's formatting options and the file id. Parse
 * and filter-build errors are logged and returned without any notification. An exception from the
 * export becomes an error on the response, and NotifyClientAsync then pushes the outcome keyed by
 * the file id, as it also does after a successful export. Handle is not supported.
 */
using Dalsalix.Zalvalor.Infrastructure;

using Microsoft.Extensions.Logging;

using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class ExportEntityDataCommandHandler : ICommandHandler<ExportEntityDataCommand, CommandResponse>
    {
        private readonly ICommandRepository commandRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly IEntityExportService entityExportService;
        private readonly ILogger<ExportEntityDataCommandHandler> logger;
        private readonly IPushNotificationService pushNotificationService;
        private readonly ISecurityContextProvider securityContextProvider;

        public ExportEntityDataCommandHandler(ICommandRepository commandRepository,
                                              IPrimaryEntityCache primaryEntityCache,
                                              IEntityExportService entityExportService,
                                              ILogger<ExportEntityDataCommandHandler> logger,
                                              IPushNotificationService pushNotificationService,
                                              ISecurityContextProvider securityContextProvider)
        {
            this.logger = logger;
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.entityExportService = entityExportService;
            this.pushNotificationService = pushNotificationService;
            this.securityContextProvider = securityContextProvider;
        }

        public async Task<CommandResponse> HandleAsync(ExportEntityDataCommand command)
        {
            var commandResponse = new CommandResponse();
            var securityContext = securityContextProvider.GetSecurityContext();
            var parsedSQLQuery = SqlQueryParser.GetParsedSQLQuery(command.FilterQuery, primaryEntityCache, securityContext);
            if (parsedSQLQuery.ParseErrors.Any())
            {
                // All parse errors are joined with CRLF, and the same text goes to both the
                // response and the log.
                commandResponse.SetError("Invalid filter query specified", string.Join("\r\n", parsedSQLQuery.ParseErrors));
                logger.LogError($"Error parsing query {command.FilterQuery}. Error detail: {string.Join("\r\n", parsedSQLQuery.ParseErrors)}");

                return commandResponse;
            }

            //Get filters
            var filterBuilt = FilterBuilder.TrySQLParsedFilterBuild(primaryEntityCache.GetPrimaryEntityType(parsedSQLQuery.EntityName), parsedSQLQuery, out var error, out var builtFilters);

            if (!filterBuilt)
            {
                commandResponse.SetError("Invalid filter query specified", error);
                logger.LogError($"Error in building filter for query: {command.FilterQuery}. Error detail: {error}");
                return commandResponse;
            }
            //get data
            var data = commandRepository.GetEntities(builtFilters, parsedSQLQuery);

            //create csv
            try
            {
                // The fields keep the order they had in the parsed query, which is passed along
                // with the command's column templates, timezone offset and separators.
                await entityExportService.ExportAsync(data, parsedSQLQuery.Fields.ToList(),
                                                              command.ColumnTemplates,
                                                              command.TimezoneOffset,
                                                              command.DataSeparator,
                                                              command.NewLineSeparator,
                                                              command.FileId,
                                                              command.FileNameWithExtension);
            }
            catch (System.Exception ex)
            {
                // Only export exceptions are caught. Their message becomes the response error, and
                // the handler goes on to notify instead of rethrowing.
                commandResponse.SetError("Export", ex.Message);
            }

            // Success is taken as StatusCode equal to 0. The payload carries the first error
            // message, or null when there is none.
            await NotifyClientAsync(command.FileId, commandResponse.StatusCode.Equals(0), commandResponse.ErrorMessages.FirstOrDefault());
            return commandResponse;
        }
        /// <summary>
        /// Builds a push notification whose single receiver pairs the file id with a fixed context
        /// and action name, sent with receiver type FilterSpecificReceiverType.
        /// </summary>
        private Task NotifyClientAsync(string fileId, bool success, string errorMessage)
        {
            var receivers = new[]
            {
                new
                {
                    context = "ExportEntityData",
                    actionName = "Export",
                    value = fileId
                }
            };
            var payload = JsonConvert.SerializeObject(new
            {
                FileId = fileId,
                ErrorMessage = errorMessage,
                Success = success
            });
            // The analytics payload carries only the file id and the success flag, not the error
            // message.
            var analytics = JsonConvert.SerializeObject(new
            {
                FileId = fileId,
                Success = success
            });
            var data = new
            {
                receiverType = "FilterSpecificReceiverType",
                receivers,
                eventType = "ExportEntityData",
                eventPayload = payload,
                analyticsPayload = analytics
            };

            // The service's task is returned without being awaited, so its failure surfaces where
            // HandleAsync awaits it.
            return pushNotificationService.NotifyAsync(data);
        }
        /// <summary>
        /// Only the asynchronous path is implemented; calling this always throws
        /// NotSupportedException.
        /// </summary>
        public CommandResponse Handle(ExportEntityDataCommand command)
        {
            throw new System.NotSupportedException();
        }
    }
}
