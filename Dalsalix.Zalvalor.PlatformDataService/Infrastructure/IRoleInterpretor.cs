/*
 * Declares mapping one role string to arrays of ids or roles.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface IRoleInterpretor
    {
        string[] InterprateIds(string role);
        string[] InterprateRoles(string role);
    }
}
