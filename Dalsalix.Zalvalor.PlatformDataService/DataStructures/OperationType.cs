/*
 * Two directions for an operation: Increase, the zero default, or Decrease.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public enum OperationType
    {
        Increase,
        Decrease
    }
}
