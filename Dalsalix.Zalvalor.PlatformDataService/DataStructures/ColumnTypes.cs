/*
 * Column kinds a ColumnTemplate can carry; its constructor starts with Default.
 */
using System;

namespace Dalsalix.Zalvalor.PlatformDataService.DataStructures
{
    public enum ColumnTypes
    {
        Default,
        DateTime
    }
}
