/*
 * Runs one-off SQLite statements. Each call opens its own connection from the connection string
 * and releases it before returning. ExecuteDataRow builds on ExecuteDataTable and returns only the
 * first row, or null when the query gives no rows.
 */
using System.Data;
using System.Data.SQLite;

namespace DorlaLio.Helper
{
    /// <summary>
    /// SQLite访问
    /// </summary>
    public class SQLiteHelper
    {
        /// <summary>
        /// 第一行，没有时返回null
        /// </summary>
        public static DataRow ExecuteDataRow(string connectionString, string sql)
        {
            DataTable dt = ExecuteDataTable(connectionString, sql);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>
        /// 执行，返回受影响的行数
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, string sql, params SQLiteParameter[] parameters)
        {
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                // With no parameters passed, the array is empty and the SQL runs as written.
                command.Parameters.AddRange(parameters);
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 查询
        /// </summary>
        public static DataTable ExecuteDataTable(string connectionString, string sql, params SQLiteParameter[] parameters)
        {
            DataTable dt = new DataTable();
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, connection))
            {
                adapter.SelectCommand.Parameters.AddRange(parameters);
                // Fill opens the closed connection itself and closes it afterwards, so no explicit
                // Open is needed here, unlike in ExecuteNonQuery.
                adapter.Fill(dt);
            }
            return dt;
        }
    }
}
