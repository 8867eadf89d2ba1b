using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace DorlaLio.Db
{
    public class DevInfoBLL
    {
        public static string connectstring = string.Format("Data Source={0};Synchronous=FULL;Pooling=true", System.AppDomain.CurrentDomain.BaseDirectory + "\\scopc.db");
        /// <summary>
        /// 批量新增（平台的设备列表：resource_id, proj_name, vbox_id, name, vcount）
        /// </summary>
        public static int DevInfoInsert(DataTable dtData)
        {
            using (SQLiteConnection connection = new SQLiteConnection(connectstring))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                using (SQLiteCommand command = new SQLiteCommand("insert into dev_info(proj_id,proj_name,vbox_id,name,vcount) values(@ProjId,@ProjName,@VboxId,@Name,@VCount)", connection, transaction))
                {
                    foreach (DataRow dr in dtData.Rows)
                    {
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@ProjId", dr["resource_id"]);
                        command.Parameters.AddWithValue("@ProjName", dr["proj_name"]);
                        command.Parameters.AddWithValue("@VboxId", dr["vbox_id"]);
                        command.Parameters.AddWithValue("@Name", dr["name"]);
                        command.Parameters.AddWithValue("@VCount", dr["vcount"]);
                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
            return dtData.Rows.Count;
        }
        /// <summary>
        /// 获得所列项目的设备
        /// </summary>
        public static DataTable GetDevInfoListByList(List<string> projectIds)
        {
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
