/*
 * Holds one device row from the platform. Its property names match the columns that
 * DevInfoBLL.DevInfoInsert reads from a converted table.
 */
namespace DorlaLio.Basic
{
    /// <summary>
    /// 设备（盒子）
    /// </summary>
    public class DevVo
    {
        public string vbox_id { get; set; }
        public string name { get; set; }
        public string resource_id { get; set; }
        public string proj_name { get; set; }
        public int vcount { get; set; }
    }
}
