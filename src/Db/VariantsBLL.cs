/*
 * Caches each device's variable list in the variants table of the local SQLite file. It answers
 * lookups by device, by name keyword, or by device plus variable ID. DevVarInsert renames the
 * platform fields to table columns and inserts them in one transaction. GetVarCountByDev reuses
 * GetVarListByDev instead of a separate count query.
 */
using DorlaLio.Helper;
using DorlaLio.Basic;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SQLite;

namespace DorlaLio.Db
{
    public class VariantsBLL
    {
        public static string connectstring = string.Format("Data Source={0};Synchronous=FULL;Pooling=true", System.AppDomain.CurrentDomain.BaseDirectory + "\\scopc.db");
        /// <summary>
        /// 批量新增（平台的变量列表：id, vbox_id, name, date_type, iswriteable）
        /// </summary>
        public static int DevVarInsert(DataTable dtData)
        {
            // Maps id to var_id, vbox_id to dev_id, name to var_name, date_type to var_type and
            // iswriteable to iswrite. A missing source column throws before any insert.
            List<Dictionary<string, object>> rows = dtData.Rows.Cast<DataRow>().Select(dr => new Dictionary<string, object>
            {
                ["dev_id"] = dr["vbox_id"],
                ["var_id"] = dr["id"],
                ["var_name"] = dr["name"],
                ["var_type"] = dr["date_type"],
                ["iswrite"] = dr["iswriteable"]
            }).ToList();
            // If BatchInsert throws, Commit is skipped and the exception reaches the caller.
            SQLiteBatchHelper helper = new SQLiteBatchHelper(connectstring);
            helper.BeginTransaction();
            helper.BatchInsert("variants", rows);
            helper.Commit();
            return rows.Count;
        }
        /// <summary>
        /// 获得设备下的变量
        /// </summary>
        public static DataTable GetVarListByDev(string devid)
        {
            return Helper.SQLiteHelper.ExecuteDataTable(VariantsBLL.connectstring, "select * from [variants] where dev_id = @dev", new SQLiteParameter("@dev", devid));
        }
        /// <summary>
        /// 获得设备下名称含关键字的变量
        /// </summary>
        public static DataTable GetVarListByWhere(string devid, string keyword)
        {
            // instr gives the 1-based position of the keyword inside var_name, or 0 when it is
            // absent, so > 0 means a substring match. For example, "Temp" matches "Temp1" and
            // "MaxTemp".
            return Helper.SQLiteHelper.ExecuteDataTable(VariantsBLL.connectstring, "select * from [variants] where dev_id = @dev and instr(var_name, @key) > 0", new SQLiteParameter("@dev", devid), new SQLiteParameter("@key", keyword));
        }
        /// <summary>
        /// 获得设备下变量的个数
        /// </summary>
        public static int GetVarCountByDev(string devid)
        {
            // Counts by loading every variable row of the device into a DataTable and taking its
            // row count.
            return GetVarListByDev(devid).Rows.Count;
        }
        /// <summary>
        /// 获得变量信息，没有时返回空的VarVo
        /// </summary>
        public static VarVo GetVarInfoById(string devid, string varid)
        {
            // Starts from an empty VarVo, so a miss returns an object with null strings and false
            // iswriteable rather than null.
            VarVo result = new VarVo();
            DataTable dt = Helper.SQLiteHelper.ExecuteDataTable(VariantsBLL.connectstring, "select * from [variants] where dev_id = @dev and var_id = @var", new SQLiteParameter("@dev", devid), new SQLiteParameter("@var", varid));
            // Only the first matching row is read.
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                result.id = dr["var_id"].ToString();
                result.vbox_id = dr["dev_id"].ToString();
                result.name = dr["var_name"].ToString();
                result.date_type = dr["var_type"].ToString();
                // This is an unboxing cast. If the provider returns iswrite as anything other than
                // a bool, such as a long or DBNull, it throws InvalidCastException.
                result.iswriteable = (bool)dr["iswrite"];
            }
            return result;
        }
        /// <summary>
        /// 删除变量全部
        /// </summary>
        public static int DelVarAll()
        {
            return Helper.SQLiteHelper.ExecuteNonQuery(VariantsBLL.connectstring, "delete from variants");
        }
    }
}
