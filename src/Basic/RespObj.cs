/*
 * The envelope of a platform reply. Callers check success, then deserialize the untyped data
 * payload again into the shape they expect.
 */
namespace DorlaLio.Basic
{
    /// <summary>
    /// 平台接口的应答
    /// </summary>
    public class RespObj
    {
        public bool success { get; set; }
        public object msg { get; set; }
        public object data { get; set; }
    }

    /// <summary>
    /// 分页应答的数据
    /// </summary>
    public class RespListDataObj
    {
        public object list { get; set; }
    }
}
