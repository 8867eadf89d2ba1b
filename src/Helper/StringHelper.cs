/*
 * Small string utilities: JSON from a dictionary through Newtonsoft.Json, splitting a dotted name
 * at its first or last '.', and "1"/"0" text for a bool.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DorlaLio.Helper
{
    /// <summary>
    /// 字符串处理
    /// </summary>
    public class StringHelper
    {
        /// <summary>
        /// 字典转JSON
        /// </summary>
        public static string DictionaryToJson<T>(Dictionary<string, T> dictionary)
        {
            return JsonConvert.SerializeObject(dictionary);
        }

        /// <summary>
        /// 第一个'.'之前的部分
        /// </summary>
        public static string GetFirstName(string name)
        {
            // For "a.b.c": GetFirstName gives "a", GetBeforeName gives "a.b" and GetLastName gives
            // "c". With no dot, GetBeforeName gives "" while the other two give the whole name.
            int i = name.IndexOf('.');
            return i < 0 ? name : name.Substring(0, i);
        }

        /// <summary>
        /// 最后一个'.'之前的部分
        /// </summary>
        public static string GetBeforeName(string name)
        {
            int i = name.LastIndexOf('.');
            return i < 0 ? "" : name.Substring(0, i);
        }

        /// <summary>
        /// 最后一个'.'之后的部分
        /// </summary>
        public static string GetLastName(string name)
        {
            // LastIndexOf gives -1 when there is no dot, so the +1 makes Substring(0) return the
            // whole string.
            return name.Substring(name.LastIndexOf('.') + 1);
        }

        public static string BoolToStr(bool value)
        {
            return value ? "1" : "0";
        }
    }
}
