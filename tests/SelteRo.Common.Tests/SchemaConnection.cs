using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace SelteRo.Common.Tests
{
    /// <summary>
    /// A database that only knows its tables' schemas: what the SQL generators read of SQL
    /// Server (schema queries and a column's identity property). Other commands are recorded.
    /// </summary>
    public class SchemaConnection : DbConnection
    {
        /// <summary>
        /// Because the comparer ignores case, "target" and "Target" name one table. AddTable
        /// overwrites any entry with the same name.
        /// </summary>
        public Dictionary<string, DataTable> Tables { get; } = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Entries take the form "table.column", matching how ExecuteScalar joins the two quoted
        /// names.
        /// </summary>
        public HashSet<string> IdentityColumns { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Collects non-query texts in execution order, so tests can check the last statement run.
        /// </summary>
        public List<string> Executed { get; } = new List<string>();

        /// <summary>
        /// The key column is int and the others are string, and the key becomes the primary key so
        /// readers see it in the schema. Passing the key name again among the columns would add a
        /// duplicate column, which DataTable rejects.
        /// </summary>
        public void AddTable(string name, string key, params string[] columns)
        {
            var table = new DataTable(name);
            foreach (var column in new[] { key }.Concat(columns))
                table.Columns.Add(column, column == key ? typeof(int) : typeof(string));
            table.PrimaryKey = new[] { table.Columns[key] };
            Tables[name] = table;
        }

        public override string ConnectionString { get; set; }
        public override string Database => "schema";
        public override string DataSource => "schema";
        public override string ServerVersion => "1";
        /// <summary>
        /// Reports Open whatever was called. Open, Close and ChangeDatabase do nothing.
        /// </summary>
        public override ConnectionState State => ConnectionState.Open;
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() { }
        public override void Open() { }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
        protected override DbCommand CreateDbCommand() => new SchemaCommand(this);
        /// <summary>
        /// Code that asks the provider factory for a data adapter gets SchemaAdapter, which adds
        /// nothing to DbDataAdapter's default behaviour.
        /// </summary>
        protected override DbProviderFactory DbProviderFactory => SchemaFactory.Instance;

        private class SchemaFactory : DbProviderFactory
        {
            public static readonly SchemaFactory Instance = new SchemaFactory();
            public override DbDataAdapter CreateDataAdapter() => new SchemaAdapter();
        }

        private class SchemaAdapter : DbDataAdapter
        {
        }

        private class SchemaCommand : DbCommand
        {
            private readonly SchemaConnection connection;

            public SchemaCommand(SchemaConnection connection) => this.connection = connection;

            public override string CommandText { get; set; }
            public override int CommandTimeout { get; set; }
            public override CommandType CommandType { get; set; }
            public override bool DesignTimeVisible { get; set; }
            public override UpdateRowSource UpdatedRowSource { get; set; }
            /// <summary>
            /// The setter is ignored, so a command always stays bound to the connection that
            /// created it.
            /// </summary>
            protected override DbConnection DbConnection { get => connection; set { } }
            protected override DbParameterCollection DbParameterCollection => null;
            protected override DbTransaction DbTransaction { get; set; }
            public override void Cancel() { }
            public override void Prepare() { }
            protected override DbParameter CreateDbParameter() => throw new NotSupportedException();

            /// <summary>
            /// "SELECT ... FROM table ..." reads the table's schema.
            /// </summary>
            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
            {
                // Splits on single spaces and takes the word after the first FROM, in any case.
                // For example, "SELECT * FROM Target WHERE 1=0" gives "Target". With no FROM,
                // FindIndex returns -1, so the first word is used.
                var words = CommandText.Split(' ');
                var name = words[Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase)) + 1];
                // An unknown name throws DataException with a SQL Server–style invalid-object
                // message.
                return connection.Tables.TryGetValue(name, out var table) ? new DataTableReader(table) : throw new DataException("Invalid object name '" + name + "'.");
            }

            /// <summary>
            /// "select columnproperty(object_id(N'table'),N'column','IsIdentity')".
            /// </summary>
            public override object ExecuteScalar()
            {
                // Splits on apostrophes. For "select
                // columnproperty(object_id(N'Target'),N'Id','IsIdentity')", parts 1 and 3 are
                // "Target" and "Id", so the key "Target.Id" answers 1.
                var quoted = CommandText.Split('\'');
                return connection.IdentityColumns.Contains(quoted[1] + "." + quoted[3]) ? 1 : 0;
            }

            public override int ExecuteNonQuery()
            {
                connection.Executed.Add(CommandText);
                return 0;
            }
        }
    }
}
