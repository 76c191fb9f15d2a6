/*
 * Export format choices; CSV is the only member and the default value.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public enum ExportFormats
    {
        CSV
    }
}
