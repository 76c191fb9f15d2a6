/*
 * Operator kinds that SqlQueryParser.SelectOperator maps each where-clause __ token to.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public enum Operators
    {
        Eql,
        Gt,
        Gte,
        Lt,
        Lte,
        And,
        Or,
        Ne,
        Inc,
        In,
        Nin,
        Regex
    }
}
