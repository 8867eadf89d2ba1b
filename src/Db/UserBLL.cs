/*
 * Keeps named text values in the user table of the local SQLite file. GetUData reads one by name,
 * SetUData writes it or adds it, and DelUserAll clears the table.
 */
using System.Data;
using System.Data.SQLite;

namespace DorlaLio.Db
{
    public class UserBLL
    {
        public static string connectstring = string.Format("Data Source={0};Synchronous=FULL;Pooling=true", System.AppDomain.CurrentDomain.BaseDirectory + "\\scopc.db");
        /// <summary>
        /// 获得用户数据，没有时返回""
        /// </summary>
        public static string GetUData(string name)
        {
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(UserBLL.connectstring, "select content from [user] where name = @name", new SQLiteParameter("@name", name));
            // Uses the first matching row. A NULL content comes back as an empty string, because
            // DBNull.ToString returns "".
            return dt.Rows.Count > 0 ? dt.Rows[0]["content"].ToString() : "";
        }
        /// <summary>
        /// 保存用户数据，没有该行时新增
        /// </summary>
        public static void SetUData(string name, string content)
        {
            // The update runs first, and the insert only when it touched zero rows. For example,
            // the first save of a name updates 0 rows and inserts it, while later saves change
            // that row in place.
            int rows = Helper.SQLiteHelper.ExecuteNonQuery(UserBLL.connectstring, "update [user] set content = @content where name = @name", new SQLiteParameter("@name", name), new SQLiteParameter("@content", content));
            if (rows == 0)
            {
                Helper.SQLiteHelper.ExecuteNonQuery(UserBLL.connectstring, "insert into [user] (name, content) values (@name, @content)", new SQLiteParameter("@name", name), new SQLiteParameter("@content", content));
            }
        }
        /// <summary>
        /// 删除用户数据全部
        /// </summary>
        public static int DelUserAll()
        {
            return Helper.SQLiteHelper.ExecuteNonQuery(UserBLL.connectstring, "delete from [user]");
        }
    }
}
