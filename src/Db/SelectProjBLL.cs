/*
 * Keeps the list of chosen project ids in the select_proj table of scopc.db, with the same quote
 * escaping and connection string as ProjBLL. Ids can be listed, added one at a time, and deleted
 * either singly or all together.
 */
using System;
using System.Linq;
using System.Data;

namespace DorlaLio.Db
{
    public class SelectProjBLL
    {
        public static string connectstring = string.Format("Data Source={0};Synchronous=FULL;Pooling=true", System.AppDomain.CurrentDomain.BaseDirectory + "\\scopc.db");
        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string Esc(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
        /// <summary>
        /// 获得已选的项目列表
        /// </summary>
        public static DataTable GetSelProjList()
        {
            // The 1=1 condition filters nothing, so every stored id is returned.
            string sql = "select * from [select_proj] where 1=1 ";
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(SelectProjBLL.connectstring, sql);
            return dt;
        }
        /// <summary>
        /// 新增1行
        /// </summary>
        public static void Add(string projid)
        {
            // No existence check is made and select_proj declares no key, so adding the same id
            // twice stores two rows.
            string sql = string.Format("insert into select_proj (proj_id) values ('{0}')", Esc(projid));
            Helper.SQLiteHelper.ExecuteNonQuery(SelectProjBLL.connectstring, sql);
        }
        /// <summary>
        /// 删除已选项目全部
        /// </summary>
        public static int DelSelProjAll()
        {
            string sql = "delete from select_proj";
            return Helper.SQLiteHelper.ExecuteNonQuery(SelectProjBLL.connectstring, sql);
        }
        /// <summary>
        /// 删除指定的已选项目
        /// </summary>
        /// <param name="projid"></param>
        public static int DelSelProjById(string projid)
        {
            // Deletes every row that carries this id, so duplicate rows left by repeated Add calls
            // are removed together.
            string sql = "delete from select_proj where proj_id='" + Esc(projid) + "' ";
            return Helper.SQLiteHelper.ExecuteNonQuery(SelectProjBLL.connectstring, sql);
        }
    }
}
