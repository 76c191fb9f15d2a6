using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface ICommandHandler<TCommand, TResponse>
    {
        Task<TResponse> HandleAsync(TCommand command);
    }

    /// <summary>
    /// Some handlers do their work in Handle and throw NotSupportedException from HandleAsync;
    /// a handler that writes no Handle answers it through HandleAsync.
    /// </summary>
    public interface IQueryHandler<TQuery, TResult>
    {
        Task<TResult> HandleAsync(TQuery query);

        TResult Handle(TQuery query) => HandleAsync(query).GetAwaiter().GetResult();
    }

    public interface IEventHandler<TEvent, TResponse>
    {
        Task<TResponse> HandleAsync(TEvent @event);
    }
}
