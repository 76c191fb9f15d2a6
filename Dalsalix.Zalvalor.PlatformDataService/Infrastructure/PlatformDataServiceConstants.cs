/*
 * String constants naming data operations and the English language code, plus a query format
 * string.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class PlatformDataServiceConstants
    {
        public const string INSERT_FLAG = "Insert Operation";
        public const string UPDATE_FLAG = "Update Operation";
        public const string DELETE_FLAG = "Delete Operation";
        public const string CONNECT_FLAG = "Connection Operation";
        public const string DISCONNECT_FLAG = "Disconnection Operation";
        public const string VARYFLAG = "Vary Operation";
        public const string LANGUAGE_CODE_ENGLISH = "EN";

        /// <summary>
        /// A composite format string with seven placeholders, {0} to {6}, for select, from, where,
        /// order-by, page number, page size and skip.
        /// </summary>
        public const string SqlSchema = "select<{0}> from<{1}> where<{2}> Orderby <{3}> pageNumber = <{4}>  pageSize = <{5}>   skip = <{6}>";
    }
}
