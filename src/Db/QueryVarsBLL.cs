/*
 * Manages the query_vars table of scopc.db, where each row links a chosen device variable (dev_id,
 * var_id) to a tag text, a project and an optional tag group. Lookups and single-row writes build
 * SQL text with values passed through Esc and run it through SQLiteHelper. Bulk writes run inside
 * a transaction, either directly in QueryVarInsert or through SQLiteBatchHelper in BatchAdd.
 * Grouping is kept per device: UpdateTagGroup and UpdateIsGroup change every row of a device at
 * once, and the group readers look only at the first row they get for it. GetTagById builds a
 * dotted tag name from a row, and the GetQueryVarByTag overloads go from a tag back to its ids.
 */
using DorlaLio.Basic;
using DorlaLio.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace DorlaLio.Db
{
    public class QueryVarsBLL
    {
        /// <summary>
        /// Points at the same database with the same settings as the other data classes.
        /// </summary>
        public static string connectstring = string.Format("Data Source={0};Synchronous=FULL;Pooling=true", System.AppDomain.CurrentDomain.BaseDirectory + "\\scopc.db");
        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string Esc(string value)
        {
            // Doubles single quotes so values can sit inside '...' in the SQL text; null becomes
            // an empty string, so a null devid matches rows whose dev_id is empty.
            return value == null ? "" : value.Replace("'", "''");
        }
        /// <summary>
        /// 获得选中变量的列表
        /// </summary>
        public static DataTable GetQueryVarList()
        {
            // The 1=1 condition filters nothing, so all columns of every chosen variable are
            // returned.
            string sql = "select * from [query_vars] where 1=1 ";
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(QueryVarsBLL.connectstring, sql);
            return dt;
        }
        /// <summary>
        /// 获得设备下变量的列表
        /// </summary>
        public static DataTable GetQueryVarListDev(string devid)
        {
            string sql = "select * from [query_vars] where dev_id='" + Esc(devid) + "' ";
            return Helper.SQLiteHelper.ExecuteDataTable(QueryVarsBLL.connectstring, sql);
        }
        /// <summary>
        /// 获得设备下指定变量
        /// </summary>
        public static DataTable GetVarTagById(string devid,string varid)
        {
            // Returns a table rather than a single row. Add keeps one row per (dev_id, var_id)
            // pair, but QueryVarInsert makes no such check, so more than one row can come back.
            string sql = "select * from [query_vars] where dev_id = '" + Esc(devid) + "' and var_id = '" + Esc(varid) + "'";
            return Helper.SQLiteHelper.ExecuteDataTable(QueryVarsBLL.connectstring, sql);
        }
        /// <summary>
        /// 获得设备的分组名
        /// </summary>
        public static string GetTagGroupName(string devid)
        {
            string result = "";
            string sql = "select * from [query_vars] where  dev_id = '" + Esc(devid) + "'";
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(QueryVarsBLL.connectstring, sql);
            // Only the first row is read. It stands for the device because UpdateTagGroup writes
            // the same name to all of the device's rows. A device with no rows gives an empty
            // string, and so does a NULL group name.
            if (dt.Rows.Count > 0)
            {
                result = dt.Rows[0]["tag_groupname"].ToString();
            }
            return result;
        }
        /// <summary>
        /// 获得设备是否分组
        /// </summary>
        public static bool GetIsGroup(string devid)
        {
            bool result = false;
            string sql = "select * from [query_vars] where  dev_id = '" + Esc(devid) + "'";
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(QueryVarsBLL.connectstring, sql);
            if (dt.Rows.Count > 0)
            {
                // A NULL isgroup, such as on rows written by QueryVarInsert, reads as not grouped.
                result = dt.Rows[0]["isgroup"] as bool? == true;
            }
            return result;
        }
        /// <summary>
        /// 获得变量的标签
        /// </summary>
        public static string GetTagById(string devid,string varid)
        {
            string result = "";
            string sql = "select * from [query_vars] where dev_id='" + Esc(devid) + "' and var_id='" + Esc(varid) +"'";

            try
            {
                // Any database error here returns an empty string instead of throwing. A NULL
                // isgroup reads as not grouped.
                DataRow drV = Helper.SQLiteHelper.ExecuteDataRow(QueryVarsBLL.connectstring, sql);
                // A null row and a row whose table is empty both leave the result as an empty
                // string.
                if (drV != null)
                {
                    if (drV.Table.Rows.Count > 0)
                    {
                        string groupname = drV["tag_groupname"].ToString();
                        bool isgroup = drV["isgroup"] as bool? == true;
                        // Example: tag_groupname G1 and var_tag Temp give G1.Temp when isgroup is
                        // true, and 0.Temp otherwise.
                        if (isgroup)
                        {
                            result = groupname + "." + drV["var_tag"].ToString();
                        }
                        else
                        {
                            result = "0." + drV["var_tag"].ToString();
                        }
                    }
                }
            }
            catch
            {
                return result;
            }
            return result;
        }
        /// <summary>
        /// 设备下是否有选中变量
        /// </summary>
        public static bool IsExists(string devid)
        {
            // True when the device has at least one chosen variable.
            bool result=false;
            string sql = "select * from [query_vars] where  dev_id='" + Esc(devid) + "'";
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(QueryVarsBLL.connectstring, sql);
            result = dt.Rows.Count > 0;
            return result;
        }
        /// <summary>
        /// 变量是否已选中
        /// </summary>
        public static bool IsExists(string devid,string varid)
        {
            // Add uses this pair check to keep one row per device variable.
            bool result = false;
            string sql = "select * from [query_vars] where  dev_id='" + Esc(devid) + "' and var_id='" + Esc(varid) + "'";
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(QueryVarsBLL.connectstring, sql);
            result = dt.Rows.Count > 0;
            return result;
        }
        /// <summary>
        /// 获得设备下选中变量的标签
        /// </summary>
        public static DataTable GetQueryVarTag(string devid)
        {
            // Returns a one-column table of var_tag values; the query has no ORDER BY, so their
            // order is not fixed.
            string sql = "select var_tag from [query_vars] where dev_id='"+Esc(devid)+"' ";
            return Helper.SQLiteHelper.ExecuteDataTable(QueryVarsBLL.connectstring, sql);
        }
        /// <summary>
        /// 获得有选中变量的设备列表
        /// </summary>
        public static DataTable GetQueryVarDev()
        {
            // GROUP BY yields one row per distinct dev_id; rows with a NULL dev_id collapse into a
            // single NULL row.
            string sql = "select dev_id as dev_id from query_vars Group by dev_id ";
            return Helper.SQLiteHelper.ExecuteDataTable(QueryVarsBLL.connectstring, sql);
        }
        /// <summary>
        /// 获得选中变量的个数
        /// </summary>
        public static int GetQueryVarCount()
        {
            int result = 0;
            // Counts by loading every row and taking Rows.Count, so the work grows with the size
            // of the table.
            string sql = "select * from [query_vars] ";
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(QueryVarsBLL.connectstring, sql);
            result = dt.Rows.Count;
            return result;
        }
        /// <summary>
        /// 获得查询变量
        /// </summary>
        public static QueryVarVo GetQueryVarByTag(string tag)
        {
            // The returned object is never null. When no row matches, or the query throws and the
            // exception is swallowed below, it comes back with proj_id, dev_id and var_id
            // unassigned, so a database failure looks the same as a missing tag.
            QueryVarVo result = new QueryVarVo();
            try
            {
                // A tag stored under several devices or groups matches several rows, and only the
                // row ExecuteDataRow returns is used; the two-argument overload narrows the match
                // by group name.
                string sql = "select * from [query_vars] where var_tag = '" + Esc(tag) + "'";
                DataRow dr = Helper.SQLiteHelper.ExecuteDataRow(QueryVarsBLL.connectstring, sql);
                if (dr != null)
                {
                    if (dr.Table.Rows.Count > 0)
                    {
                        result.proj_id = dr["proj_id"].ToString();
                        result.dev_id = dr["dev_id"].ToString();
                        result.var_id = dr["var_id"].ToString();
                    }
                }
            }
            catch (Exception)
            { }
            return result;
        }
        /// <summary>
        /// 获得查询变量
        /// </summary>
        public static QueryVarVo GetQueryVarByTag(string tag,string groupname)
        {
            QueryVarVo result = new QueryVarVo();
            try
            {
                // Matches on both tag and group, so the same var_tag can be resolved separately in
                // each group. A row with a NULL tag_groupname never matches, because = with NULL
                // is not true.
                string sql = "select * from [query_vars] where var_tag = '" + Esc(tag) + "' and tag_groupname='" + Esc(groupname) + "'";
                DataRow dr = Helper.SQLiteHelper.ExecuteDataRow(QueryVarsBLL.connectstring, sql);
                if (dr != null)
                {
                    if (dr.Table.Rows.Count > 0)
                    {
                        result.proj_id = dr["proj_id"].ToString();
                        result.dev_id = dr["dev_id"].ToString();
                        result.var_id = dr["var_id"].ToString();
                    }
                }
            }
            catch(Exception)
            { }
            return result;
        }
        /// <summary>
        /// 获得分组名
        /// </summary>
        public static string GetGroupName(string devid)
        {
            string result = "";
            string sql = "select * from [query_vars] where  dev_id = '" + Esc(devid) + "'";
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(QueryVarsBLL.connectstring, sql);
            // Unlike GetTagGroupName, this reads Rows[0] without a check, so a device with no rows
            // throws IndexOutOfRangeException.
            result = dt.Rows[0]["tag_groupname"].ToString();
            return result;
        }
        /// <summary>
        /// 设置分组名
        /// </summary>
        public static void UpdateTagGroup(string groupname, string devid)
        {
            // Both values are required, and nothing is written if either is null or empty. Every
            // row of the device gets the group name and isgroup 1, which lets the first-row
            // readers above speak for the whole device.
            if (!string.IsNullOrEmpty(groupname) && !string.IsNullOrEmpty(devid))
            {
                string sql = "update  query_vars SET  tag_groupname='" + Esc(groupname) + "',isgroup=1  where dev_id='" + Esc(devid) +"'";
                SQLiteHelper.ExecuteNonQuery(QueryVarsBLL.connectstring, sql);
            }
        }
        /// <summary>
        /// 取消分组
        /// </summary>
        public static void UpdateIsGroup( string devid)
        {
            if (!string.IsNullOrEmpty(devid))
            {
                // Clears the flag on all of the device's rows but keeps tag_groupname, so
                // GetTagGroupName still returns the old name while GetTagById falls back to the 0.
                // prefix.
                string sql = "update  query_vars SET  isgroup=0  where dev_id='" + Esc(devid) + "' ";
                SQLiteHelper.ExecuteNonQuery(QueryVarsBLL.connectstring, sql);
            }
        }
        /// <summary>
        /// 新增1行
        /// </summary>
        public static void Add(string projid,string devid,string varid, string vartag, string groupname, bool isgroup)
        {
            // A device variable that is already present is skipped silently, and the tag and group
            // of the existing row are not updated.
            if (!IsExists(devid, varid))
            {
                // isgroup is formatted from a bool, so the SQL text holds the quoted words True or
                // False rather than 1 or 0.
                string sql = string.Format("insert into query_vars (proj_id,dev_id,var_id,var_tag,tag_groupname,isgroup) values ('{0}','{1}','{2}','{3}','{4}','{5}')", Esc(projid), Esc(devid), Esc(varid), Esc(vartag), Esc(groupname), isgroup);
                SQLiteHelper.ExecuteNonQuery(QueryVarsBLL.connectstring, sql);
            }
        }
        /// <summary>
        /// 批量新增
        /// </summary>
        public static int QueryVarInsert(DataTable dtData)
        {
            // Writes the rows of dtData in one transaction. Any failure, such as a missing dev_id,
            // var_id or var_tag column, rolls back everything already inserted and rethrows.
            int result = 0;
            using (System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection(connectstring))
            using (System.Data.SQLite.SQLiteCommand command = connection.CreateCommand())
            {
                connection.Open();
                using (System.Data.SQLite.SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        command.Prepare();
                        // Only three columns are filled; proj_id and tag_groupname stay NULL as
                        // well. Unlike Add, no duplicate check is made.
                        command.CommandText = "insert into query_vars(dev_id,var_id,var_tag) Values(@DevId,@VarId,@VarTag)";
                        System.Data.SQLite.SQLiteParameter[] param = new System.Data.SQLite.SQLiteParameter[3];

                        foreach (DataRow dr in dtData.Rows)
                        {
                            param[0] = new System.Data.SQLite.SQLiteParameter("@DevId", dr["dev_id"]);
                            param[1] = new System.Data.SQLite.SQLiteParameter("@VarId", dr["var_id"]);
                            param[2] = new System.Data.SQLite.SQLiteParameter("@VarTag", dr["var_tag"]);
                            // The previous row's parameters are cleared first, so each execution
                            // binds only this row's three values.
                            command.Parameters.Clear();
                            command.Parameters.AddRange(param);
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            return result;
        }
        //批量新增
        public static void BatchAdd(List<Dictionary<string, object>> data)
        {
            // Each dictionary in data goes to SQLiteBatchHelper.BatchInsert for query_vars inside
            // one transaction. On any failure the transaction is rolled back and the exception is
            // rethrown.
            SQLiteBatchHelper helper = new SQLiteBatchHelper(connectstring);
            try
            {
                helper.BeginTransaction();
                helper.BatchInsert("query_vars", data);
                helper.Commit();
            }
            catch
            {
                helper.Rollback();
                throw;
            }
        }
        /// <summary>
        /// 删除某设备下的所有
        /// </summary>
        /// <param name="devid"></param>
        public static int DelQVarByDev(string devid)
        {
            // Removes every chosen variable of the device; the count returned is what
            // SQLiteHelper.ExecuteNonQuery reports.
            string sql = "delete from query_vars where dev_id='" + Esc(devid) + "' ";
            return Helper.SQLiteHelper.ExecuteNonQuery(QueryVarsBLL.connectstring, sql);
        }
        /// <summary>
        /// 删除全部
        /// </summary>
        public static int DelQVarAll()
        {
            // Clears the chosen variables of every device at once.
            string sql = "delete from query_vars";
            return Helper.SQLiteHelper.ExecuteNonQuery(QueryVarsBLL.connectstring, sql);
        }
    }
}
