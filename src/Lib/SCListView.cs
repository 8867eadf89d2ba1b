/*
 * Turns on ListView's protected DoubleBuffered property, which the class does not expose publicly.
 */
namespace DorlaLio.Lib
{
    /// <summary>
    /// 变量列表（双缓冲，刷新时不闪烁）
    /// </summary>
    public class SCListView : System.Windows.Forms.ListView
    {
        public SCListView()
        {
            this.DoubleBuffered = true;
        }
    }
}
