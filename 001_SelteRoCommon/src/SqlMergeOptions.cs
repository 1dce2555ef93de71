/*
 * Bundles what a table merge step needs: either a connection string or an open DbConnection, the
 * target and source table names, the column lists and three flags for inserting, updating and
 * deleting rows. Public constructors pick the connection form and delegate to one private
 * constructor that fills the shared fields.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SelteRo.Common.Sql;

namespace SelteRo.Common
{
    public class SqlMergeOptions
    {
        public string ConnectionString { get; set; }
        public DbConnection Connection { get; set; }

        public string TargetTableName { get; set; }
        public string SourceTableName { get; set; }

        /// <summary>
        /// Never null after construction, because a null list is replaced by an empty one.
        /// </summary>
        public List<TableColumn> ColumnNames { get; set; }
        public List<TableColumn> ConditionColumnNames { get; set; }

        public bool InsertNewValues { get; set; }
        public bool UpdateExistingValues { get; set; }
        public bool DeleteValuesNotMentioned { get; set; }

        /// <summary>
        /// Wraps each plain column name in a TableColumn. A null name list throws
        /// ArgumentNullException from Select before the private constructor's null handling is
        /// reached.
        /// </summary>
        public SqlMergeOptions(string connectionString, string targetTableName, string sourceTableName,
                               List<string> columnsNames, List<string> conditionColumnsNames,
                               bool insertNewValues, bool updateExistingValues, bool deleteValuesNotMentioned)
            : this(connectionString, targetTableName, sourceTableName,
                   columnsNames.Select(c => new TableColumn(c)).ToList(),
                   conditionColumnsNames.Select(c => new TableColumn(c)).ToList(),
                   insertNewValues, updateExistingValues, deleteValuesNotMentioned)
        {
        }

        /// <summary>
        /// Leaves Connection null; only ConnectionString is set.
        /// </summary>
        public SqlMergeOptions(string connectionString, string targetTableName, string sourceTableName,
                               List<TableColumn> columnsNames, List<TableColumn> conditionColumnsNames,
                               bool insertNewValues, bool updateExistingValues, bool deleteValuesNotMentioned)
            : this(targetTableName, sourceTableName, columnsNames, conditionColumnsNames,
                   insertNewValues, updateExistingValues, deleteValuesNotMentioned)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Leaves ConnectionString null. The options do not open, close or dispose the connection
        /// they store.
        /// </summary>
        public SqlMergeOptions(DbConnection connection, string targetTableName, string sourceTableName,
                               List<TableColumn> columnsNames, List<TableColumn> conditionColumnsNames,
                               bool insertNewValues, bool updateExistingValues, bool deleteValuesNotMentioned)
            : this(targetTableName, sourceTableName, columnsNames, conditionColumnsNames,
                   insertNewValues, updateExistingValues, deleteValuesNotMentioned)
        {
            Connection = connection;
        }

        /// <summary>
        /// Shared initialization for every public constructor. It copies the names and flags as
        /// given and substitutes empty lists for null column lists.
        /// </summary>
        SqlMergeOptions(string targetTableName, string sourceTableName, List<TableColumn> columnsNames, List<TableColumn> conditionColumnsNames, bool insertNewValues, bool updateExistingValues, bool deleteValuesNotMentioned)
        {
            TargetTableName = targetTableName;
            SourceTableName = sourceTableName;

            ColumnNames = columnsNames ?? new List<TableColumn>();
            ConditionColumnNames = conditionColumnsNames ?? new List<TableColumn>();

            InsertNewValues = insertNewValues;
            UpdateExistingValues = updateExistingValues;
            DeleteValuesNotMentioned = deleteValuesNotMentioned;
        }
    }
}
