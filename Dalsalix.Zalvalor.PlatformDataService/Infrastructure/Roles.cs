/*
 * Holds the fixed role names in a static array; instances carry no state.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class Roles
    {
        public Roles()
        {

        }

        public static readonly string[] SystemDefinedRoles = new[]
        {
           "anonymous", "admin", "appuser", "nwp_user", "customer_user","nwp_manager"

        };
    }
}
