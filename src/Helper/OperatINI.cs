using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DorlaLio.Helper
{
    /// <summary>
    /// 读写INI配置文件（纯文本）
    /// </summary>
    public class OperatINI
    {
        /// <summary>
        /// 读取键值，没有时返回默认值
        /// </summary>
        public static string ReadIniData(string section, string key, string noText, string iniFilePath)
        {
            if (!File.Exists(iniFilePath))
            {
                return noText;
            }
            string current = null;
            foreach (string raw in File.ReadAllLines(iniFilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    if (string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(eq + 1).Trim();
                    }
                }
            }
            return noText;
        }

        /// <summary>
        /// 写入键值，没有节或键时添加
        /// </summary>
        public static void WriteIniData(string section, string key, string value, string iniFilePath)
        {
            List<string> lines = File.Exists(iniFilePath) ? new List<string>(File.ReadAllLines(iniFilePath, Encoding.UTF8)) : new List<string>();
            string current = null;
            int sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Contains("="))
                {
                    if (string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = key + "=" + value;
                        File.WriteAllLines(iniFilePath, lines.ToArray(), new UTF8Encoding(false));
                        return;
                    }
                }
                if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line != "")
                {
                    sectionEnd = i;
                }
            }
            if (sectionEnd < 0)
            {
                lines.Add("[" + section + "]");
                sectionEnd = lines.Count - 1;
            }
            lines.Insert(sectionEnd + 1, key + "=" + value);
            File.WriteAllLines(iniFilePath, lines.ToArray(), new UTF8Encoding(false));
        }

        /// <summary>
        /// 创建默认配置文件
        /// </summary>
        public static void CreateDefaultConfig(string iniFilePath)
        {
            string text = "[Server]\nHost=\nCycle=1\nCycConfigEn=0\n[Account]\nUname=\nIsAuto=0\n";
            File.WriteAllText(iniFilePath, text, new UTF8Encoding(false));
        }
    }
}
