/*
 * The WebSocket reply keeps each device's entry as a JObject keyed by variable ID. Each entry can
 * then be read on its own into a DataItem holding a value, a time and a quality flag.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace DorlaLio.Basic
{
    /// <summary>
    /// WebSocket应答：设备ID → {变量ID → DataItem}
    /// </summary>
    public class RootObject
    {
        public Dictionary<string, JObject> Vars { get; set; }
    }

    /// <summary>
    /// 变量的实时值
    /// </summary>
    public class DataItem
    {
        public string Value { get; set; }
        public string Time { get; set; }
        public bool Good { get; set; }
    }
}
