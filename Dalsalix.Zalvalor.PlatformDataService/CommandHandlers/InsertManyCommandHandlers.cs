/*
 * Runs every contained insert through the single-insert handler concurrently and merges their
 * errors into one response. Inserts that succeed stay stored even when others fail.
 */
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class InsertManyCommandHandlers : ICommandHandler<InsertManyCommand,CommandResponse>
    {
        private readonly ICommandHandler<InsertCommand,DmlCommandResponse> insertCommandHandler;

        public InsertManyCommandHandlers(ICommandHandler<InsertCommand,DmlCommandResponse> insertCommandHandler)
        {
            this.insertCommandHandler = insertCommandHandler;
        }
        public async Task<CommandResponse> HandleAsync(InsertManyCommand command)
        {
            // Task.WhenAll starts all inserts together and waits for all of them. If any insert
            // throws, the exception propagates and no merged response is produced. Only each
            // response's Errors is kept.
            var responses = (await Task.WhenAll(command.InsertCommands.Select(ic => insertCommandHandler.HandleAsync(ic)))).Select(r => r.Errors);
            
            var commandResponse = new CommandResponse();

            foreach (var response in responses)
            {
                // Errors are appended in the order of the original commands. A successful insert
                // contributes none.
                foreach (var error in response.Errors)
                {
                    commandResponse.Errors.Errors.Add(error);
                }
            }

            return commandResponse;
        }

        /// <summary>
        /// The synchronous entry point returns an empty response without running any inserts.
        /// </summary>
        public CommandResponse Handle(InsertManyCommand command)
        {
            return new CommandResponse();
        }
    }
}
