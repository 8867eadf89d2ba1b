/*
 * Inserts many rows into SQLite inside one transaction, on a single connection that the instance
 * holds. Call BeginTransaction first, since it opens that connection. Then call BatchInsert as
 * often as needed, and finish with Commit or Rollback, both of which close the connection.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace DorlaLio.Helper
{
    /// <summary>
    /// 在一个事务中批量插入
    /// </summary>
    public class SQLiteBatchHelper
    {
        private readonly SQLiteConnection connection;
        private SQLiteTransaction transaction;

        public SQLiteBatchHelper(string connectionString)
        {
            connection = new SQLiteConnection(connectionString);
        }

        public void BeginTransaction()
        {
            connection.Open();
            transaction = connection.BeginTransaction();
        }

        /// <summary>
        /// 每行的键作为列名，值作为参数
        /// </summary>
        public void BatchInsert(string table, List<Dictionary<string, object>> rows)
        {
            foreach (Dictionary<string, object> row in rows)
            {
                string columns = string.Join(",", row.Keys.Select(k => "[" + k + "]"));
                // Column names and parameter names follow the same key order, and a Dictionary
                // enumerates Values in the same order as Keys, so the i-th value binds to @pi. For
                // example, keys a,b give ([a],[b]) values (@p0,@p1).
                string values = string.Join(",", row.Keys.Select((k, i) => "@p" + i));
                using (SQLiteCommand command = new SQLiteCommand("insert into [" + table + "] (" + columns + ") values (" + values + ")", connection, transaction))
                {
                    int i = 0;
                    foreach (object value in row.Values)
                    {
                        command.Parameters.AddWithValue("@p" + i++, value);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Commit()
        {
            transaction.Commit();
            connection.Close();
        }

        public void Rollback()
        {
            // Rollback also works when BeginTransaction was never called, because transaction is
            // then null.
            transaction?.Rollback();
            connection.Close();
        }
    }
}
