/*
 * Query extent that joins the parent table, aliased [ExtentN], where its first key column equals
 * the given foreign key column; it needs no primary table. For example, extent 2 with key ParentId
 * gives "JOIN <parent> [Extent2] ON [Extent2].<key> = [ParentId]".
 */
using System.Linq;

namespace SelteRo.Common.Orm.ActiveTable.Extents
{
    public class FilterByParent<TParent> : IExtent
    {
        private static readonly Table parentTable;
        private readonly string foreignKey;

        static FilterByParent()
        {
            parentTable = ActiveTableBase<TParent>.TableAccess;
        }

        public FilterByParent(string foreignKey)
        {
            this.foreignKey = foreignKey;
        }

        public void SetPrimaryTable(Table primaryTable)
        {
        }

        public string ToSql(int extentId, eSqlContext context)
        {
            return string.Format("JOIN {0} [Extent{1}] ", parentTable.TableName, extentId) +
                   string.Format("ON [Extent{0}].{1} = [{2}]", extentId,
                       parentTable.PrimaryKey.KeyFields.First().ColumnName, foreignKey);
        }
    }
}
