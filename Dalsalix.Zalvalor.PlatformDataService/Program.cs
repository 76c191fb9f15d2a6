/*
 * Builds and runs the web service, wiring command and query handlers to POST routes. Services are
 * registered on the builder first, and the Command and Query helpers register each handler
 * together with its route. Routes need the built application, so they are queued as actions and
 * mapped only after Build, once primary entity types are scanned and the change-queue listener is
 * subscribed. Each request flows the same way: the JSON body is deserialized into the command or
 * query, a command may pass through an optional validator, the handler runs, and Reply writes the
 * outcome as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FluentValidation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.CommandHandlers;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.DataContext;
using Dalsalix.Zalvalor.PlatformDataService.EventHandlers;
using Dalsalix.Zalvalor.PlatformDataService.Events;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using Dalsalix.Zalvalor.PlatformDataService.QueryHandlers;
using Dalsalix.Zalvalor.PlatformDataService.Stubs;

namespace Dalsalix.Zalvalor.PlatformDataService
{
    /// <summary>
    /// The web service: every command and query handler behind a POST route, the JSON body being
    /// the command or query.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Each route name is appended to its prefix, so "Insert" answers POST
        /// AppSuiteDataCore/DataManipulationCommand/Insert, and "GetBySQLFilter" is appended to
        /// QueryRoute in the same way.
        /// </summary>
        private const string CommandRoute = "AppSuiteDataCore/DataManipulationCommand/";
        private const string QueryRoute = "AppSuiteDataCore/DataManipulationQuery/";

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            // The content root is the binaries' directory, so configuration files and the
            // EntityRoot folder resolve from there rather than from the process working directory.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var services = builder.Services;
            // MapPost needs the WebApplication that Build returns, while services must be added
            // before Build; each route is therefore stored here and applied after the application
            // exists.
            var routes = new List<Action<WebApplication>>();

            // The repositories serialize entities typed as object; the driver allows only the types
            // it is told to.
            BsonSerializer.TryRegisterSerializer(typeof(object), new ObjectSerializer(type => ObjectSerializer.DefaultAllowedTypes(type) || typeof(EntityBase).IsAssignableFrom(type)));

            #region Registrations

            services.AddHttpContextAccessor();
            services.AddSingleton<IAppSettings, AppSettings>();
            services.AddSingleton<ISecurityContextProvider, HeaderSecurityContextProvider>();
            // The concrete client is registered once and the interface forwards to it, so
            // Subscribe below and every IServiceClient consumer share one instance instead of two
            // singletons.
            services.AddSingleton<InProcessServiceClient>();
            services.AddSingleton<IServiceClient>(sp => sp.GetRequiredService<InProcessServiceClient>());
            // One LogPublishers instance serves all three publisher interfaces, following the same
            // forwarding pattern.
            services.AddSingleton<LogPublishers>();
            services.AddSingleton<IPlatformActivityPublisher>(sp => sp.GetRequiredService<LogPublishers>());
            services.AddSingleton<IGenericEventPublisher>(sp => sp.GetRequiredService<LogPublishers>());
            services.AddSingleton<IPushNotificationService>(sp => sp.GetRequiredService<LogPublishers>());
            services.AddSingleton<IStorageService, LocalStorageService>();

            services.AddSingleton<ITenants, Tenants>();
            services.AddSingleton<MongodbDataContextProvider>();
            services.AddSingleton<IEventRepository, EventRepository>();
            services.AddSingleton<ITagValidatorRegistry, TagValidatorRegistry>();
            services.AddSingleton<IPrimaryEntityCache, PrimaryEntityCache>();
            services.AddTransient<ICommandRepository, CommandRepository>();
            services.AddTransient<IQueryRepository, QueryRepository>();
            services.AddTransient<IValidationRepository, ValidationRepository>();
            services.AddTransient<IRowLevelSecurityRepository, RowLevelSecurityRepository>();
            services.AddTransient<IAggregatePipeline, AggregatePipeline>();

            services.AddTransient<IRoleInterpretor, RoleInterpretor>();
            services.AddTransient<IRowLevelSecurityHandler, RowLevelSecurityHandler>();
            services.AddTransient<IPrimaryEntityBuilder, PrimaryEntityBuilder>();
            services.AddTransient<IEntityExportService, EntityExportService>();
            services.AddTransient<TagValidator>();
            services.AddTransient<ITagBasedValidationEngine, TagBasedValidationEngine>();
            services.AddTransient<IBaseEntityValidator, BaseEntityValidator>();
            services.AddTransient<UpdateWithFilterValidator>();
            services.AddTransient<IValidator<ExportEntityDataCommand>, ExportEntityDataCommandValidator>();
            services.AddTransient<OwnedEntityFinder>();
            services.AddTransient<DeepDeleteEntityFinder>();
            services.AddTransient<ConnectionValidator>();
            services.AddTransient<IEventHandler<EntityUpdated, CommandResponse>, EntityUpdatedEventHandler>();
            services.AddTransient<GenericGetBySqlFilterQueryHandler>();
            services.AddTransient<GetTypedConnectionsQueryHandler>();

            #endregion

            #region Routes

            // Registers THandler for the command and queues its route; a handler registered
            // elsewhere for the same command type is still served by this route.
            void Command<TCommand, TResponse, THandler>(string name) where THandler : class, ICommandHandler<TCommand, TResponse>
            {
                services.AddTransient<ICommandHandler<TCommand, TResponse>, THandler>();
                routes.Add(app => app.MapPost(CommandRoute + name, async Task<IResult> (HttpContext http) =>
                {
                    var command = await ReadAsync<TCommand>(http);
                    // GetService returns null when no validator is registered for TCommand, and
                    // then validation is skipped; among the registrations above, only
                    // ExportEntityDataCommand has a validator.
                    var validation = http.RequestServices.GetService<IValidator<TCommand>>()?.Validate(command);
                    if (validation != null && !validation.IsValid)
                    {
                        // A failed validation never reaches the handler; the CommandResponse built
                        // from it goes out through Results.Content with the default status 200.
                        return Reply(new CommandResponse(validation));
                    }

                    // The handler is resolved from the request's services, so as a transient it is
                    // new for each request.
                    return Reply(await http.RequestServices.GetRequiredService<ICommandHandler<TCommand, TResponse>>().HandleAsync(command));
                }));
            }

            void Query<TQuery, TResult, THandler>(string name) where THandler : class, IQueryHandler<TQuery, TResult>
            {
                services.AddTransient<IQueryHandler<TQuery, TResult>, THandler>();
                // Queries have no validation step: the body goes straight to the handler through
                // RunQueryAsync.
                routes.Add(app => app.MapPost(QueryRoute + name, async Task<IResult> (HttpContext http) =>
                    Reply(await RunQueryAsync<TQuery, TResult>(http.RequestServices, await ReadAsync<TQuery>(http)))));
            }

            Command<InsertCommand, DmlCommandResponse, InsertCommandHandlers>("Insert");
            Command<InsertManyCommand, CommandResponse, InsertManyCommandHandlers>("InsertMany");
            Command<InsertDictionaryCommand, CommandResponse, InsertDictionaryCommandHandlers>("InsertDictionary");
            Command<UpdateCommand, DmlCommandResponse, UpdateCommandHandlers>("Update");
            Command<UpdateWithFilterCommand, CommandResponse, UpdateWithFilterCommandHandler>("UpdateWithFilter");
            Command<UpsertCommand, CommandResponse, UpsertCommandHandler>("Upsert");
            Command<DeleteCommand, CommandResponse, DeleteCommandHandlers>("Delete");
            Command<DeleteByFilterCommand, CommandResponse, DeleteByFilterCommandHandler>("DeleteByFilter");
            Command<DeepDeleteCommand, CommandResponse, DeepDeleteCommandHandler>("DeepDelete");
            Command<MarkedToDeleteCommand, DmlCommandResponse, MarkedToDeleteCommandHandler>("MarkedToDelete");
            Command<ConnectCommand, DmlCommandResponse, ConnectCommandHandler>("Connect");
            Command<DisconnectCommand, CommandResponse, DisconnectCommandHandler>("Disconnect");
            Command<ChangeSecurityPermissionCommand, CommandResponse, ChangeSecurityPermissionCommandHandler>("ChangeSecurityPermission");
            Command<ChangeSecurityPermissionBySqlQueryCommand, CommandResponse, ChangeSecurityPermissionBySqlQueryCommandHandler>("ChangeSecurityPermissionBySqlQuery");
            Command<ChangeSecurityPermissionWithRowLevelSecurityCommand, CommandResponse, ChangeSecurityPermissionWithRowLevelSecurityCommandHandler>("ChangeSecurityPermissionWithRowLevelSecurity");
            Command<ChangeOwnershipCommand, CommandResponse, ChangeOwnershipCommandHandler>("ChangeOwnership");
            Command<AnonymizeDataCommand, CommandResponse, AnonymizeDataCommandHandler>("AnonymizeData");
            Command<VaryCommand, CommandResponse, VaryCommandHandler>("Vary");
            Command<ExportEntityDataCommand, CommandResponse, ExportEntityDataCommandHandler>("ExportEntityData");

            Query<GetBySqlFilterQuery, StringResult, GetBySqlFilterQueryHandler>("GetBySQLFilter");
            Query<FullTextSearchQuery, StringResult, FullTextSearchQueryHandler>("FullTextSearch");
            Query<GetConnectionsQuery, StringResult, GetConnectionsQueryHandler>("GetConnections");
            Query<GetConnectionsBySqlFilterQuery, StringResult, GetConnectionsBySqlFilterQueryHandler>("GetConnectionsBySqlFilter");
            Query<GetRowLevelSecurityQuery, GetRowLevelSecurityQueryResult, GetRowLevelSecurityQueryHandler>("GetRowLevelSecurity");
            Query<GetAggregateSumQuery, StringResult, GetAggregateSumQueryHandler>("GetAggregateSum");
            Query<GetAverageQuery, StringResult, GetAverageQueryHandler>("GetAverage");
            Query<GetAverageAgeQuery, GetAverageAgeQueryResult, GetAverageAgeQueryHandler>("GetAverageAge");
            Query<GetChangeLogsQuery, IEnumerable<IDictionary<string, object>>, GetChangeLogsQueryHandler>("GetChangeLogs");
            Query<GetDistinctQuery, object, GetDistinctQueryHandler>("GetDistinct");
            Query<GetDistinctCountQuery, StringResult, GetDistinctCountQueryHandler>("GetDistinctCount");
            Query<GetResourceQuery, object, GetResourceQueryHandler>("GetResource");
            // GetFilteredComplex has no handler of its own; its body is read as a
            // GetFilteredComplexQuery, converted, and run by the GetBySqlFilterQuery handler
            // registered above.
            routes.Add(app => app.MapPost(QueryRoute + "GetFilteredComplex", async Task<IResult> (HttpContext http) =>
                Reply(await RunQueryAsync<GetBySqlFilterQuery, StringResult>(http.RequestServices, (await ReadAsync<GetFilteredComplexQuery>(http)).ToGetBySqlFilterQuery()))));

            #endregion

            var webApplication = builder.Build();
            // When EntityRoot is not configured, combining with an empty string leaves the base
            // directory itself as the folder to scan.
            PrimaryEntityCache.ScanPrimaryEntities(
                Path.Combine(AppContext.BaseDirectory, webApplication.Configuration["EntityRoot"] ?? string.Empty),
                webApplication.Services.GetRequiredService<ILogger<TypeLoader>>());

            // The listener of the data change queue.
            var appSettings = webApplication.Services.GetRequiredService<IAppSettings>();
            // The event handler is resolved from the root provider for each message, and GetResult
            // blocks until it finishes, so the callback returns only after the update is handled;
            // a message that is not EntityUpdated fails the cast.
            webApplication.Services.GetRequiredService<InProcessServiceClient>().Subscribe(appSettings.ZalvalorDataChangeOvserverQueueName, message =>
                webApplication.Services.GetRequiredService<IEventHandler<EntityUpdated, CommandResponse>>().HandleAsync((EntityUpdated)message).GetAwaiter().GetResult());

            // Mapping happens only here, after Build, scanning and subscription, so no route is
            // live before the entity cache is filled.
            routes.ForEach(route => route(webApplication));
            LocalStorageService.MapRoutes(webApplication);
            return webApplication;
        }

        private static async Task<T> ReadAsync<T>(HttpContext http)
        {
            // Disposing the StreamReader also disposes the request body stream, so the body can be
            // read only once per request; malformed JSON makes DeserializeObject throw and fails
            // the request.
            using (var reader = new StreamReader(http.Request.Body))
            {
                return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync());
            }
        }

        /// <summary>
        /// Some query handlers do their work in Handle and refuse HandleAsync.
        /// </summary>
        private static async Task<TResult> RunQueryAsync<TQuery, TResult>(IServiceProvider services, TQuery query)
        {
            // The handler is resolved once, so the fallback call below runs on the same instance.
            var handler = services.GetRequiredService<IQueryHandler<TQuery, TResult>>();
            try
            {
                // Only NotSupportedException leads to the synchronous call; a
                // NotSupportedException raised anywhere inside HandleAsync also triggers Handle,
                // and any other exception propagates to the caller.
                return await handler.HandleAsync(query);
            }
            catch (NotSupportedException)
            {
                return handler.Handle(query);
            }
        }

        /// <summary>
        /// A StringResult answers with its response, and a string in it is JSON already.
        /// </summary>
        private static IResult Reply(object result)
        {
            // For a StringResult whose response is the text [{"Name":"a"}], that text goes out
            // unchanged; any other object, such as a CommandResponse, is serialized with
            // Newtonsoft, and a null result becomes the text null.
            var response = result is StringResult stringResult ? stringResult.GetResponse() : result;
            return Results.Content(response as string ?? JsonConvert.SerializeObject(response), "application/json");
        }
    }
}
