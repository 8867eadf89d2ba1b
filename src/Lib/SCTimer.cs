namespace DorlaLio.Lib
{
    /// <summary>
    /// 在窗口线程上触发Tick的定时器
    /// </summary>
    public class SCTimer : System.Windows.Forms.Timer
    {
    }
}
