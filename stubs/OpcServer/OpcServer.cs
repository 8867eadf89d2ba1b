// Stand-in for the OPC DA toolkit: the real one wraps a Windows COM OPC DA server library, which
// cannot run here. This one keeps the tags in memory, each with a handle, and prints a line to
// standard output for each start, stop, add, update, delete and write, so a run shows what an OPC
// client would see. It stands in for an OPC client's write too: WriteTag, also reached by a line
// "write <tag> <value>" on standard input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SCOpcSrv_da.Server
{
    public class WtOPCInterface
    {
        public delegate void WriteNotificationDelegate(uint hItem, ref object Value, ref uint ResultCode);

        public enum TagQuality
        {
            OPC_QUALITY_BAD = 0x00,
            OPC_QUALITY_GOOD = 0xC0
        }
    }

    public class TagInfo
    {
        public uint Handle { get; internal set; }
        public string TagName { get; internal set; }
        public object Value { get; internal set; }
        public WtOPCInterface.TagQuality Quality { get; internal set; }
        public bool Writeable { get; internal set; }
    }

    public class TagCollection : IEnumerable<TagInfo>
    {
        internal readonly List<TagInfo> tags = new List<TagInfo>();

        public TagInfo FindTagByHandle(uint handle)
        {
            lock (tags) return tags.Find(t => t.Handle == handle);
        }

        public TagInfo FindTagByName(string name)
        {
            lock (tags) return tags.Find(t => t.TagName == name);
        }

        public IEnumerator<TagInfo> GetEnumerator()
        {
            lock (tags) return new List<TagInfo>(tags).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class OPCSvrWapper
    {
        private static OPCSvrWapper current;
        private static Thread console;
        private uint nextHandle = 1;
        private bool running;
        private WtOPCInterface.WriteNotificationDelegate writeCallback;

        public string CLSIDServer { get; set; }
        public string ServerName { get; set; }
        public TagCollection TagList { get; } = new TagCollection();

        public bool StartOPCServer()
        {
            running = true;
            current = this;
            Print("start " + ServerName + " {" + CLSIDServer + "}");
            if (console == null)
            {
                console = new Thread(ReadConsole) { IsBackground = true };
                console.Start();
            }
            return true;
        }

        public bool StopOPCServer()
        {
            running = false;
            if (current == this) current = null;
            Print("stop " + ServerName);
            return true;
        }

        public void EnableWriteNotification(WtOPCInterface.WriteNotificationDelegate callback, bool convertToNative)
        {
            writeCallback = callback;
        }

        public bool AddTag(string name, object value, string descr, WtOPCInterface.TagQuality quality, bool writeable)
        {
            lock (TagList.tags)
            {
                if (!running || TagList.FindTagByName(name) != null) return false;
                TagList.tags.Add(new TagInfo { Handle = nextHandle++, TagName = name, Value = value, Quality = quality, Writeable = writeable });
            }
            Print("add " + name + " = " + Text(value) + " (" + quality + ")" + (writeable ? " writeable" : ""));
            return true;
        }

        public bool UpdateTag(string name, object value, WtOPCInterface.TagQuality quality)
        {
            TagInfo tag = TagList.FindTagByName(name);
            if (tag == null) return false;
            tag.Value = value;
            tag.Quality = quality;
            Print("update " + name + " = " + Text(value) + " (" + quality + ")");
            return true;
        }

        public bool DeleteTag(string name)
        {
            bool removed;
            lock (TagList.tags) removed = TagList.tags.RemoveAll(t => t.TagName == name) > 0;
            if (removed) Print("delete " + name);
            return removed;
        }

        /// <summary>
        /// What an OPC client's write does: the write notification gets the tag's handle and the
        /// value converted to the type of the tag's current value. Returns the ResultCode.
        /// </summary>
        public uint WriteTag(string name, string value)
        {
            uint result = 0;
            TagInfo tag = TagList.FindTagByName(name);
            if (tag == null || !tag.Writeable || writeCallback == null)
            {
                Print("write " + name + " " + value + " refused");
                return result;
            }
            object converted;
            try
            {
                converted = Convert(value, tag.Value == null ? typeof(string) : tag.Value.GetType());
            }
            catch (Exception)
            {
                Print("write " + name + " " + value + " refused: not a " + tag.Value.GetType().Name);
                return result;
            }
            writeCallback(tag.Handle, ref converted, ref result);
            Print("write " + name + " = " + Text(converted) + " -> ResultCode " + result);
            return result;
        }

        private static object Convert(string value, Type type)
        {
            if (type == typeof(bool) && (value == "0" || value == "1")) return value == "1";
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static void ReadConsole()
        {
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 3 && parts[0] == "write" && current != null)
                {
                    current.WriteTag(parts[1], parts[2]);
                }
                else if (parts.Length > 0)
                {
                    Print("usage: write <tag> <value>");
                }
            }
        }

        private static string Text(object value)
        {
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static void Print(string line)
        {
            System.Console.WriteLine("OPC " + line);
        }
    }
}
