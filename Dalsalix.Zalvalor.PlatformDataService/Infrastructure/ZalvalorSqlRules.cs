namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    /// <summary>
    /// The tokens the query parser splits on. Conditions read Property= __op(values) and are joined
    /// by __and / __or; __and and __or are also operators when they follow "=".
    /// </summary>
    public static class ZalvalorSqlRules
    {
        public static readonly string[] PageArgumentsTokens = { " ", "<", ">", "=" };

        public static readonly string[] FieldsParseTokens = { ",", " ", "*", "<", ">", "__count" };

        public static readonly string[] EntityNameParseTokens = { " ", "<", ">" };

        public static readonly string[] OrderByTokens = { " ", ",", "<", ">" };

        /// <summary>
        /// Splits the where clause into property / operator-and-values pairs.
        /// </summary>
        public static readonly string[] DatafilterParsingTokens = { "=", ")" };

        public static readonly string[] DatafilterValueParsingTokens = { "(", "," };

        /// <summary>
        /// Strips the joiners and opening brackets that stand before a property name.
        /// </summary>
        public static readonly string[] DatafilterPropertyParsingTokensStrings = { "__and", "__or", "(", " " };

        /// <summary>
        /// Every operator that takes values in brackets; BuildWhereSkeleton cuts each "operator(...)"
        /// out of the where clause.
        /// </summary>
        public static readonly string[] OpertorsList = { "__eql", "__gte", "__gt", "__lte", "__lt", "__ne", "__inc", "__in", "__nin", "__reg", "__and", "__or" };

        /// <summary>
        /// NormalizeOperators first turns these into OperatorSymbols: the spaces around "=" go, and
        /// __and / __or become one symbol each ...
        /// </summary>
        public static readonly string[] Operators = { "= ", " =", "__and", "__or" };

        public static readonly string[] OperatorSymbols = { "=", "=", "&", "|" };

        /// <summary>
        /// ... then a symbol right after "=" becomes the operator again, and any other becomes the
        /// joiner with a space on each side, so a joiner never reads as "__and(".
        /// </summary>
        public static readonly string[] OperatorSymbolExts = { "=&", "=|", "&", "|" };

        public static readonly string[] OperatorsExt = { "=__and", "=__or", " __and ", " __or " };
    }
}
