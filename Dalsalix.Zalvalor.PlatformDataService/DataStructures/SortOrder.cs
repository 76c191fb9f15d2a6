/*
 * Byte-backed sort direction; Ascending is zero and so the default value.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
  public enum SortOrder : byte
  {
    Ascending,
    Descending
  }
}
