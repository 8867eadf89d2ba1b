/*
 * The login token returned by the platform, together with its integer expire value.
 */
namespace DorlaLio.Basic
{
    /// <summary>
    /// 登录令牌
    /// </summary>
    public class TokenVo
    {
        public string token { get; set; }
        public int expire { get; set; }
    }
}
