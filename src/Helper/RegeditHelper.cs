/*
 * Looks for a value with the given name under the machine-wide Run registry key. A missing key or
 * a missing value gives false.
 */
using Microsoft.Win32;

namespace DorlaLio.Helper
{
    /// <summary>
    /// 注册表
    /// </summary>
    public class RegeditHelper
    {
        /// <summary>
        /// 开机启动项中是否有该名称
        /// </summary>
        public static bool IsAutoStart(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            {
                return key != null && key.GetValue(name) != null;
            }
        }
    }
}
