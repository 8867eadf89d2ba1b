/*
 * Stores the platform's device list in the dev_info table of the local SQLite file and queries it
 * by project or by device. DevInfoInsert renames the incoming columns, so resource_id becomes
 * proj_id, then inserts every row in one transaction. The read and delete methods go through
 * SQLiteHelper, and the reads pass their values as named parameters.
 */
using DorlaLio.Helper;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace DorlaLio.Db
{
    public class DevInfoBLL
    {
        /// <summary>
        /// Points at scopc.db beside the executable. UserBLL and VariantsBLL build the same string,
        /// so all three classes work on one database file.
        /// </summary>
        public static string connectstring = string.Format("Data Source={0};Synchronous=FULL;Pooling=true", System.AppDomain.CurrentDomain.BaseDirectory + "\\scopc.db");
        /// <summary>
        /// 批量新增（平台的设备列表：resource_id, proj_name, vbox_id, name, vcount）
        /// </summary>
        public static int DevInfoInsert(DataTable dtData)
        {
            // Each source row becomes a map from dev_info column name to value. If a source column
            // is missing, DataRow's indexer throws an ArgumentException before anything is
            // written.
            List<Dictionary<string, object>> rows = dtData.Rows.Cast<DataRow>().Select(dr => new Dictionary<string, object>
            {
                ["proj_id"] = dr["resource_id"],
                ["proj_name"] = dr["proj_name"],
                ["vbox_id"] = dr["vbox_id"],
                ["name"] = dr["name"],
                ["vcount"] = dr["vcount"]
            }).ToList();
            SQLiteBatchHelper helper = new SQLiteBatchHelper(connectstring);
            // If BatchInsert throws, Commit is never reached and the exception goes to the caller.
            helper.BeginTransaction();
            helper.BatchInsert("dev_info", rows);
            helper.Commit();
            // Returns the number of rows handed to the batch, not a count reported by the
            // database.
            return rows.Count;
        }
        /// <summary>
        /// 获得所列项目的设备
        /// </summary>
        public static DataTable GetDevInfoListByList(List<string> projectIds)
        {
            // Builds one parameter per ID, so the IDs never enter the SQL text. For example,
            // ["a","b"] gives @p0,@p1 and the clause in (@p0,@p1).
            SQLiteParameter[] param = projectIds.Select((id, i) => new SQLiteParameter("@p" + i, id)).ToArray();
            string names = string.Join(",", param.Select(p => p.ParameterName));
            return Helper.SQLiteHelper.ExecuteDataTable(DevInfoBLL.connectstring, "select * from [dev_info] where proj_id in (" + names + ")", param);
        }
        /// <summary>
        /// 获得设备所属的项目ID
        /// </summary>
        public static string GetProjID(string vboxId)
        {
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(DevInfoBLL.connectstring, "select proj_id from [dev_info] where vbox_id = @id", new SQLiteParameter("@id", vboxId));
            // Reads only the first match and returns an empty string when the device is not
            // stored.
            return dt.Rows.Count > 0 ? dt.Rows[0]["proj_id"].ToString() : "";
        }
        /// <summary>
        /// 删除设备全部
        /// </summary>
        public static int DelDevInfoAll()
        {
            return Helper.SQLiteHelper.ExecuteNonQuery(DevInfoBLL.connectstring, "delete from dev_info");
        }
    }
}
