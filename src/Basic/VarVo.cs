/*
 * A device variable from the platform. VariantsBLL.DevVarInsert reads these property names as
 * table columns, and GetVarInfoById fills one back from a stored row.
 */
namespace DorlaLio.Basic
{
    /// <summary>
    /// 设备变量
    /// </summary>
    public class VarVo
    {
        public string id { get; set; }
        public string vbox_id { get; set; }
        public string name { get; set; }
        public string date_type { get; set; }
        public bool iswriteable { get; set; }
    }
}
