/*
 * Keeps one special role name in a private static array.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class RowLevelSecurityConstants
    {
        public RowLevelSecurityConstants() { }

        private static readonly string[] SpecialRoles = new[]
        {
            "OWNER"
        };
    }
}
