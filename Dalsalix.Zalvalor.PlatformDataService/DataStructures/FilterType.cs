/*
 * Kinds of ComplexDataFilter; InnerFilter is zero, yet that class's constructor picks Simple.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public enum FilterType
    {
        InnerFilter,
        Simple
    }
}
