/*
 * Holds relative route strings as constants, each under an AppSuiteDataCore prefix and then a
 * DataManipulationCommand or DataManipulationQuery segment.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public class ServiceUriPaths
    {
        /// <summary>
        /// Const values are copied into calling assemblies at compile time, so editing a path means
        /// recompiling every caller.
        /// </summary>
        public const string DisconnectUri = "AppSuiteDataCore/DataManipulationCommand/Disconnect";
        public const string InsertUri = "AppSuiteDataCore/DataManipulationCommand/Insert";
        public const string UpdateUri = "AppSuiteDataCore/DataManipulationCommand/Update";
        public const string ConnectUri = "AppSuiteDataCore/DataManipulationCommand/Connect";
        /// <summary>
        /// GetBySQLFilter, GetConnections and GetRowLevelSecurity are the three routes under the
        /// DataManipulationQuery segment.
        /// </summary>
        public const string GetBySQLFilterUri = "AppSuiteDataCore/DataManipulationQuery/GetBySQLFilter";
        public const string GetConnectionsUri = "AppSuiteDataCore/DataManipulationQuery/GetConnections";
        public const string ChangeSecurityPermissionUri = "AppSuiteDataCore/DataManipulationCommand/ChangeSecurityPermission";
        public const string ChangeSecurityPermissionWithRowLevelSecuirityUri = "AppSuiteDataCore/DataManipulationCommand/ChangeSecurityPermissionWithRowLevelSecurity";
        public const string GetRowLevelSecurityUri = "AppSuiteDataCore/DataManipulationQuery/GetRowLevelSecurity";
        public const string DeleteByFilterUri = "AppSuiteDataCore/DataManipulationCommand/DeleteByFilter";
        public const string UpsertUri = "AppSuiteDataCore/DataManipulationCommand/Upsert";
        public const string UpdateWithFilterUri = "AppSuiteDataCore/DataManipulationCommand/UpdateWithFilter";
        /// <summary>
        /// No path has a leading slash, so each one is relative to whatever base address a caller
        /// joins it to.
        /// </summary>
        public const string AnonymizeDataUri = "AppSuiteDataCore/DataManipulationCommand/AnonymizeData";
    }
}
