/*
 * Ties a variable ID to the ListViewItem that displays it. It also holds string copies of the
 * variable's last value, reference time and quality.
 */
using System.Windows.Forms;

namespace DorlaLio.Basic
{
    /// <summary>
    /// 列表中一个变量的显示信息
    /// </summary>
    public class VInfo
    {
        public string Vid { get; set; }
        public ListViewItem Lvi { get; set; }
        public string value { get; set; }
        public string reftime { get; set; }
        public string quality { get; set; }
    }
}
