/*
 * A project record parsed from the platform's project list, with its device count.
 */
namespace DorlaLio.Basic
{
    /// <summary>
    /// 项目
    /// </summary>
    public class ProjVo
    {
        public string id { get; set; }
        public string name { get; set; }
        public int device_num { get; set; }
    }
}
