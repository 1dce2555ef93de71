// Stand-in for the data helpers DNN ships (PetaPoco's helper and Microsoft's data application
// block): plain ADO.NET over SQL Server.
using System.Data;
using System.Data.SqlClient;

namespace DotNetNuke.Data.PetaPoco
{
    public static class PetaPocoHelper
    {
        private static SqlCommand Command(string connectionString, CommandType type, string sql, object[] args)
        {
            var command = new SqlCommand(sql, new SqlConnection(connectionString)) { CommandType = type };
            for (var i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@" + i, args[i] ?? System.DBNull.Value);
            command.Connection.Open();
            return command;
        }

        public static IDataReader ExecuteReader(string connectionString, CommandType type, string sql, params object[] args)
            => Command(connectionString, type, sql, args).ExecuteReader(CommandBehavior.CloseConnection);

        public static T ExecuteScalar<T>(string connectionString, CommandType type, string sql, params object[] args)
        {
            using (var command = Command(connectionString, type, sql, args))
            using (command.Connection)
            {
                var value = command.ExecuteScalar();
                // This is a direct cast, so a value of another type than T, such as an int read as
                // long, throws InvalidCastException here; PetaPoco's ExecuteScalar, which DNN's
                // helper uses, converts with Convert.ChangeType first.
                return value == null || value == System.DBNull.Value ? default(T) : (T) value;
            }
        }
    }
}

namespace Microsoft.ApplicationBlocks.Data
{
    public static class SqlHelper
    {
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var adapter = new SqlDataAdapter(new SqlCommand(commandText, connection) { CommandType = commandType }))
            {
                var ret = new DataSet();
                adapter.Fill(ret);
                return ret;
            }
        }

        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(commandText, connection) { CommandType = commandType })
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
