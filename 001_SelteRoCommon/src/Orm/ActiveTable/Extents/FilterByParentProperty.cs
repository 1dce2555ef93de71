/*
 * Query extent that joins the parent table as [ExtentN] and keeps the rows whose parent property
 * equals a given value. SetPrimaryTable must run before ToSql, or ToSql throws. The conditions tie
 * each parent key column to the child's foreign key column, compare the parent property with the
 * encoded value, and are joined with AND.
 */
using System.Collections.Generic;

namespace SelteRo.Common.Orm.ActiveTable.Extents
{
    public class FilterByParentProperty<TParent> : IExtent
    {
        private static Table parentTable;
        private Table childTable;

        public string ForeignKey { get; }
        public string ParentProperty { get; }
        public object Value { get; }

        static FilterByParentProperty()
        {
            parentTable = ActiveTableBase<TParent>.TableAccess;
        }

        public FilterByParentProperty(string foreignKey, string parentProperty, object value)
        {
            ForeignKey = foreignKey;
            ParentProperty = parentProperty;
            Value = value;
        }

        public void SetPrimaryTable(Table primaryTable)
        {
            this.childTable = primaryTable;
        }

        public string ToSql(int extentId, eSqlContext context)
        {
            var conditions = GetConditions(extentId, context);

            return string.Format("JOIN {0} [Extent{1}] ", parentTable.TableName, extentId) +
                   "ON " + string.Join(" AND ", conditions);
        }

        /// <summary>
        /// This is a lazy iterator, so the null check runs when string.Join enumerates it inside
        /// ToSql, not at this call.
        /// </summary>
        private IEnumerable<string> GetConditions(int extentId, eSqlContext context)
        {
            if (childTable == null)
            {
                throw new System.Exception("The PrimaryTable was not set prior to calling the method. Use SetPrimaryTable first.");
            }

            foreach (var p in parentTable.PrimaryKey.KeyFields)
            {
                yield return string.Format("[Extent{0}].{1} = {2}.{3}", extentId, p.ColumnName, childTable.TableName, this.ForeignKey);
            }

            yield return string.Format("[Extent{0}].{1} = {2}", extentId, this.ParentProperty, Table.EncodeSql(this.Value, true, context));
        }
    }
}
