/*
 * Wraps a caller-written clause in parentheses, unchanged, whatever the context.
 */
namespace SelteRo.Common.Orm.ActiveTable
{
    public class Manual : IRestriction
    {
        public string Clause { get; private set; }

        public Manual(string clause)
        {
            Clause = clause;
        }

        public string ToSql(eSqlContext context)
        {
            return "(" + Clause + ")";
        }
    }
}
