/*
 * Builds the SQLite schema that the data classes read and write. CreateDB opens a connection so
 * the database file exists, and six creator methods each make one table (user, proj_list,
 * select_proj, dev_info, variants, query_vars) on a connection of their own. Each creator turns
 * the given path into a "data source=" connection string and does nothing when the path is null or
 * empty. The creators use plain CREATE TABLE, so each must run against a database that lacks that
 * table, or ExecuteNonQuery throws. CreateUserTable also seeds the user table through
 * InsertIfNotExists, which works on the caller's already open connection.
 */
using DorlaLio.Helper;
using System.Data.SQLite;
using System.Data;

namespace DorlaLio.Db
{
    public class OpcSrvTable
    {
        public static void CreateDB(string path)
        {
            // A null or empty path returns at once, touches no file and raises no exception.
            if (!string.IsNullOrEmpty(path))
            {
                string sqliteDBPath = "data source=" + path;

                SQLiteConnection cn = new SQLiteConnection(sqliteDBPath);
                // Opening is enough for SQLite to create an empty database file at the path if
                // none exists; no command is run, so the connection is closed again straight away.
                cn.Open();
                cn.Close();
            }
        }
        /// <summary>
        /// 创建用户表
        /// </summary>
        public static void CreateUserTable(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                string sqliteDBPath = "data source=" + path;

                // The using block disposes the connection even when CREATE TABLE or one of the
                // seed inserts throws.
                using (SQLiteConnection cn = new SQLiteConnection(sqliteDBPath))
                {
                    if (cn.State != ConnectionState.Open)
                    {
                        cn.Open();
                        SQLiteCommand comm = new SQLiteCommand();
                        comm.Connection = cn;
                        // SQLite does not enforce the declared varchar lengths, so text longer
                        // than 32 or 64 characters is stored as given.
                        comm.CommandText = "CREATE TABLE [user] ([name] varchar(32),[content] varchar(64))";
                        comm.ExecuteNonQuery();
                        // Seeds four setting names with empty content on the same open connection;
                        // this must follow the CREATE, because inserting into a missing table
                        // fails.
                        InsertIfNotExists(cn, "user-token", "");
                        InsertIfNotExists(cn, "uname", "");
                        InsertIfNotExists(cn, "password", "");
                        InsertIfNotExists(cn, "userecret", "");
                    }
                    cn.Close();
                }
            }
        }
        /// <summary>
        /// Inserts one name/content row on a connection the caller has opened and still owns. The
        /// values are bound as parameters, so quotes in them need no escaping. OR IGNORE turns a
        /// row that would break a table constraint into a no-op instead of an error.
        /// </summary>
        public static void InsertIfNotExists(SQLiteConnection cn, string name, string content)
        {
            using (SQLiteCommand checkCmd = new SQLiteCommand("INSERT OR IGNORE INTO user (name, content) VALUES (@name, @content)", cn))
            {
                checkCmd.Parameters.AddWithValue("@name", name);
                checkCmd.Parameters.AddWithValue("@content", content);
                checkCmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// 创建项目列表
        /// </summary>
        public static void CreateProjListTable(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                string sqliteDBPath = "data source=" + path;

                using (SQLiteConnection cn = new SQLiteConnection(sqliteDBPath))
                {
                    if (cn.State != ConnectionState.Open)
                    {
                        cn.Open();
                        SQLiteCommand comm = new SQLiteCommand();
                        comm.Connection = cn;
                        // proj_id is the primary key, so a second row with the same id is
                        // rejected; in ProjBLL.ProjInsert such an error rolls back the whole
                        // batch.
                        comm.CommandText = "CREATE TABLE [proj_list] ([proj_id] varchar(32) PRIMARY KEY,[proj_name] varchar(64),[dcount] int)";
                        comm.ExecuteNonQuery();
                    }
                    cn.Close();
                }
            }
        }
        /// <summary>
        /// 创建选中的项目表
        /// </summary>
        public static void CreateSelectProjTable(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                string sqliteDBPath = "data source=" + path;

                using (SQLiteConnection cn = new SQLiteConnection(sqliteDBPath))
                {
                    if (cn.State != ConnectionState.Open)
                    {
                        cn.Open();
                        SQLiteCommand comm = new SQLiteCommand();
                        comm.Connection = cn;
                        // Holds only project ids and declares no key constraint on them.
                        comm.CommandText = "CREATE TABLE [select_proj] ([proj_id] varchar(32))";
                        comm.ExecuteNonQuery();
                    }
                    cn.Close();
                }
            }
        }
        /// <summary>
        /// 创建设备信息表
        /// </summary>
        public static void CreateDevInfoTable(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                string sqliteDBPath = "data source=" + path;

                using (SQLiteConnection cn = new SQLiteConnection(sqliteDBPath))
                {
                    if (cn.State != ConnectionState.Open)
                    {
                        cn.Open();
                        SQLiteCommand comm = new SQLiteCommand();
                        comm.Connection = cn;
                        // vcount has integer affinity, so numeric text written to it is stored as
                        // an integer.
                        comm.CommandText = "CREATE TABLE [dev_info] ([proj_id] varchar(32),[proj_name] varchar(32),[vbox_id] varchar(32),name varchar(32),vcount int) ";
                        comm.ExecuteNonQuery();
                    }
                    cn.Close();
                }
            }
        }
        /// <summary>
        /// 创建设备变量表
        /// </summary>
        public static void CreateVariantsTable(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                string sqliteDBPath = "data source=" + path;

                using (SQLiteConnection cn = new SQLiteConnection(sqliteDBPath))
                {
                    if (cn.State != ConnectionState.Open)
                    {
                        cn.Open();
                        SQLiteCommand comm = new SQLiteCommand();
                        comm.Connection = cn;
                        // BOOLEAN gets NUMERIC affinity in SQLite, which has no separate boolean
                        // storage type.
                        comm.CommandText = "CREATE TABLE [variants] ([dev_id] varchar(32),[var_id] varchar(32),[var_name] varchar(32),[var_type] varchar(32),iswrite BOOLEAN)";
                        comm.ExecuteNonQuery();
                    }
                    cn.Close();
                }
            }
        }
        /// <summary>
        /// 创建选中变量表
        /// </summary>
        public static void CreateQueryVarsTable(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                string sqliteDBPath = "data source=" + path;

                using (SQLiteConnection cn = new SQLiteConnection(sqliteDBPath))
                {
                    if (cn.State != ConnectionState.Open)
                    {
                        cn.Open();
                        SQLiteCommand comm = new SQLiteCommand();
                        comm.Connection = cn;
                        // isgroup is read back as a .NET bool by QueryVarsBLL: 0 or 1, and NULL as 0.
                        comm.CommandText = "CREATE TABLE [query_vars] ([proj_id] varchar(32),[dev_id] varchar(32),[var_id] varchar(32),[var_tag] varchar(64),[tag_groupname] varchar(64),[isgroup] BOOLEAN)";
                        comm.ExecuteNonQuery();
                    }
                    cn.Close();
                }
            }
        }
    }
}
