/*
 * Reads and writes the proj_list table of scopc.db, which sits in the application's base
 * directory. The single-row methods build SQL text with every string value passed through Esc and
 * hand it to SQLiteHelper. ProjInsert instead opens its own connection and writes a whole
 * DataTable of projects inside one transaction. With proj_list as CreateProjListTable defines it,
 * proj_id is the primary key, so a lookup by id matches at most one row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace DorlaLio.Db
{
    public class ProjBLL
    {
        /// <summary>
        /// Every method here uses this string. Synchronous=FULL makes SQLite sync each commit to
        /// disk, and Pooling=true lets the provider reuse connections across the many short calls.
        /// </summary>
        public static string connectstring = string.Format("Data Source={0};Synchronous=FULL;Pooling=true", System.AppDomain.CurrentDomain.BaseDirectory + "\\scopc.db");
        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string Esc(string value)
        {
            // Doubles each single quote so a value can sit inside '...' in the SQL text: it's
            // becomes it''s. A null value becomes an empty string, so a null id matches rows whose
            // id is empty.
            return value == null ? "" : value.Replace("'", "''");
        }
        /// <summary>
        /// 获得项目列表
        /// </summary>
        public static DataTable GetProjList()
        {
            string sql = "select * from [proj_list] ";
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(ProjBLL.connectstring, sql);
            return dt;
        }
        /// <summary>
        /// 按项目名查询项目列表
        /// </summary>
        public static DataTable GetProjListByWhere(string condi)
        {
            // Matches names that contain condi anywhere. Esc handles quotes only, so % and _ in
            // condi still act as LIKE wildcards (a_c also matches abc). An empty condi gives '%%',
            // which matches every non-null name.
            string sql = "select * from [proj_list] where  proj_name like '%"+Esc(condi)+"%'";
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(ProjBLL.connectstring, sql);
            return dt;
        }
        /// <summary>
        /// 项目是否存在
        /// </summary>
        public static bool IsProjExists(string projid)
        {
            bool result = false;
            string sql = "select * from [proj_list] where  proj_id = '" + Esc(projid) + "'";
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(ProjBLL.connectstring, sql);
            // Any matching row counts, although the whole row set is loaded just to test for one.
            if (dt.Rows.Count > 0)
            {
                result = true;
            }
            return result;
        }
        /// <summary>
        /// 获得项目名
        /// </summary>
        public static string GetProjName(string projid)
        {
            string result = "";
            string sql = "select * from [proj_list] where  proj_id = '" + Esc(projid) + "'";
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(ProjBLL.connectstring, sql);
            // With no matching row, Rows[0] throws IndexOutOfRangeException. A NULL proj_name
            // comes back as an empty string, because DBNull.ToString() is empty.
            result = dt.Rows[0]["proj_name"].ToString();
            return result;
        }
        /// <summary>
        /// 新增1行
        /// </summary>
        public static void ProjAdd(string projid, string projname,int dcount)
        {
            // dcount is written inside quotes, but the int column's affinity stores text like '12'
            // as the integer 12. A proj_id already in the table makes the insert fail on the
            // primary key.
            string sql = string.Format("insert into proj_list (proj_id,proj_name,dcount) values ('{0}','{1}','{2}')", Esc(projid), Esc(projname), dcount);
            Helper.SQLiteHelper.ExecuteNonQuery(ProjBLL.connectstring, sql);
        }
        /// <summary>
        /// 批量新增
        /// </summary>
        public static int ProjInsert(DataTable dtData)
        {
            // Writes every row of dtData or none of them. Any failure, such as a missing id, name
            // or device_num column or a duplicate proj_id, rolls back the rows already inserted
            // and rethrows.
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
                        command.CommandText = "insert into proj_list(proj_id,proj_name,dcount) Values(@ProjId,@ProjName,@DCount)";
                        System.Data.SQLite.SQLiteParameter[] param = new System.Data.SQLite.SQLiteParameter[3];

                        // Source columns map id to proj_id, name to proj_name and device_num to
                        // dcount; the values are bound as parameters, so Esc is not needed here.
                        foreach (DataRow dr in dtData.Rows)
                        {
                            param[0] = new System.Data.SQLite.SQLiteParameter("@ProjId", dr["id"]);
                            param[1] = new System.Data.SQLite.SQLiteParameter("@ProjName", dr["name"]);
                            param[2] = new System.Data.SQLite.SQLiteParameter("@DCount", dr["device_num"]);
                            // The previous row's parameters are cleared first, so each execution
                            // binds only the current row's three values.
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
        /// <summary>
        /// 删除项目全部
        /// </summary>
        public static int DelProjAll()
        {
            // Empties proj_list only; rows in select_proj that name these projects stay as they
            // are.
            string sql = "delete from proj_list";
            return Helper.SQLiteHelper.ExecuteNonQuery(ProjBLL.connectstring, sql);
        }
        /// <summary>
        /// 删除指定项目
        /// </summary>
        /// <param name="projid"></param>
        public static int DelProjById(string projid)
        {
            // An unknown id deletes nothing; the count returned is what
            // SQLiteHelper.ExecuteNonQuery reports.
            string sql = "delete from proj_list where proj_id='"+Esc(projid)+"' ";
            return Helper.SQLiteHelper.ExecuteNonQuery(ProjBLL.connectstring, sql);
        }
    }
}
