/*
 * Identifies one selected variable by its project, device and variable IDs together.
 */
namespace DorlaLio.Basic
{
    /// <summary>
    /// 选中的变量
    /// </summary>
    public class QueryVarVo
    {
        public string proj_id { get; set; }
        public string dev_id { get; set; }
        public string var_id { get; set; }
    }
}
