/*
 * Reads and writes key=value pairs in an INI-style text file by plain line handling. Both
 * operations load every line and locate the key through FindKey, matching section and key names
 * case-insensitively. WriteIniData rewrites the whole file as UTF-8 without a BOM.
 */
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
            List<string> lines = ReadLines(iniFilePath);
            int sectionEnd;
            int i = FindKey(lines, section, key, out sectionEnd);
            // The value is everything after the first '=', trimmed, so "Host = a=b" yields "a=b".
            // A missing file or key returns noText.
            return i < 0 ? noText : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// 写入键值，没有节或键时添加
        /// </summary>
        public static void WriteIniData(string section, string key, string value, string iniFilePath)
        {
            List<string> lines = ReadLines(iniFilePath);
            int sectionEnd;
            int i = FindKey(lines, section, key, out sectionEnd);
            if (i >= 0)
            {
                lines[i] = key + "=" + value;
            }
            else
            {
                if (sectionEnd < 0)
                {
                    lines.Add("[" + section + "]");
                    // A missing section is appended as a new header at the end of the file.
                    sectionEnd = lines.Count - 1;
                }
                // Inserting after the section's last non-blank line keeps the new key inside its
                // section, even when blank lines or another section follow.
                lines.Insert(sectionEnd + 1, key + "=" + value);
            }
            File.WriteAllLines(iniFilePath, lines.ToArray(), new UTF8Encoding(false));
        }

        private static List<string> ReadLines(string iniFilePath)
        {
            return File.Exists(iniFilePath) ? new List<string>(File.ReadAllLines(iniFilePath, Encoding.UTF8)) : new List<string>();
        }

        /// <summary>
        /// 键所在的行，没有时返回-1；sectionEnd为该节最后一个非空行，没有该节时为-1
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key, out int sectionEnd)
        {
            string current = null;
            sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                // A header line switches the current section. The header itself then passes the
                // test below and sets sectionEnd, which gives an empty section a position.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                // Lines before any header have a null current section and never match.
                if (!string.Equals(current, section, StringComparison.OrdinalIgnoreCase) || line == "")
                {
                    continue;
                }
                sectionEnd = i;
                // The key is the trimmed text before the first '=', so "Cycle = 1" matches the key
                // "cycle".
                if (line.Contains("=") && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 创建默认配置文件
        /// </summary>
        public static void CreateDefaultConfig(string iniFilePath)
        {
            // Overwrites any existing file with the default sections. Host and Uname start empty.
            string text = "[Server]\nHost=\nCycle=1\nCycConfigEn=0\n[Account]\nUname=\nIsAuto=0\n";
            File.WriteAllText(iniFilePath, text, new UTF8Encoding(false));
        }
    }
}
