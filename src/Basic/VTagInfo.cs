/*
 * Describes one published tag by ID, name, untyped value type, description and write permission.
 * Its quality uses WtOPCInterface.TagQuality.
 */
using static SCOpcSrv_da.Server.WtOPCInterface;

namespace DorlaLio.Basic
{
    /// <summary>
    /// 已发布的OPC标签
    /// </summary>
    public class VTagInfo
    {
        public string tagid { get; set; }
        public string tagname { get; set; }
        public object vtype { get; set; }
        public string tagdescr { get; set; }
        public TagQuality quality { get; set; }
        public bool iswriteable { get; set; }
    }
}
