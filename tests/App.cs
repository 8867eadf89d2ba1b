using DorlaLio.Helper;
using SCOpcSrv_da.Server;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorlaLio.Tests
{
    /// <summary>
    /// Starts FrmOPC as Program does, against the platform stand-in that tests/run.sh starts, and
    /// reaches its parts as a user does.
    /// </summary>
    static class App
    {
        public const string Host = "localhost:18443";
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Ini = Path.Combine(Dir, "OPC Server.ini");
        public static readonly string Db = "Data Source=" + Path.Combine(Dir, "scopc.db");
        /// <summary>what the OPC stand-in printed</summary>
        public static readonly Tee Opc = new Tee(Console.Out);

        static App()
        {
            Console.SetOut(Opc);
        }

        /// <summary>No scopc.db; an ini pointing at the platform stand-in unless host is null.</summary>
        public static void Fresh(string host = Host)
        {
            // Pooled connections can keep scopc.db open and block its deletion, so the pools are
            // cleared first. File.Delete ignores a file that does not exist.
            SQLiteConnection.ClearAllPools();
            File.Delete(Path.Combine(Dir, "scopc.db"));
            File.Delete(Ini);
            if (host != null)
            {
                OperatINI.CreateDefaultConfig(Ini);
                OperatINI.WriteIniData("Server", "Host", host, Ini);
            }
        }

        public static FrmOPC Start()
        {
            FrmOPC f = new FrmOPC();
            // Any modal form opened during startup gets Cancel, and Pump(300) gives the form time
            // to load.
            using (new Dialogs(DialogResult.Cancel))
            {
                f.Show();
                Pump(300);
            }
            return f;
        }

        public static void Stop(FrmOPC f)
        {
            Call(f, "CleanupResources");
            f.Dispose();
        }

        public static void Pump(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                // DoEvents lets timers, UI-thread async continuations and dialogs run while the
                // test waits. The 10 ms sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Polls about every 50 ms while pumping. It returns false once ms (15 s by default) pass
        /// without success, so a test can assert on the result instead of hanging.
        /// </summary>
        public static bool Until(Func<bool> done, int ms = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.Now > end) return false;
                Pump(50);
            }
            return true;
        }

        public static T Get<T>(object o, string field)
        {
            // A Type selects a static field, read with a null target, and any other object selects
            // its own field. A missing field gives a NullReferenceException.
            Type t = o as Type ?? o.GetType();
            return (T)t.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).GetValue(o is Type ? null : o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            try
            {
                return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(o, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the called method's own exception rather than the reflection wrapper,
                // though its original stack trace is lost.
                throw ex.InnerException;
            }
        }

        /// <summary>A click on a button, link, menu item or tree node.</summary>
        public static void Click(object target)
        {
            switch (target)
            {
                case Button b: b.PerformClick(); break;
                case ToolStripItem item: item.PerformClick(); break;
                case LinkLabel link:
                    // LinkLabel has no public click method, so its protected OnLinkClicked is
                    // raised for the first link.
                    Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0], MouseButtons.Left));
                    break;
                case TreeNode node:
                    Call(node.TreeView, "OnNodeMouseClick", new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 1, 0, 0));
                    break;
            }
            // Pumping lets handlers that await, and any dialogs they open, run before the caller
            // continues.
            Pump(100);
        }

        public static OPCSvrWapper Server(FrmOPC f) => Get<OPCSvrWapper>(f, "opcServer");

        public static TagInfo Tag(FrmOPC f, string name) => Server(f).TagList.FindTagByName(name);

        /// <summary>
        /// Matches on the third column, and First throws when no row has that name.
        /// </summary>
        public static ListViewItem Row(FrmOPC f, string name) =>
            Get<ListView>(f, "lv_variate").Items.Cast<ListViewItem>().First(i => i.SubItems[2].Text == name);

        /// <summary>Logs in with the fields and ticks the named projects (all when none) in FrmSelBox.</summary>
        public static Dialogs LogIn(FrmOPC f, string user = "demo", string password = "demo123", params string[] projects)
        {
            Get<TextBox>(f, "txb_uname").Text = user;
            Get<TextBox>(f, "txb_password").Text = password;
            // The callback handles the modal form that has no msgbox_text field: it ticks projects
            // by item text and presses OK. Message boxes shown meanwhile get OK.
            Dialogs d = new Dialogs(DialogResult.OK, form =>
            {
                foreach (ListViewItem item in Get<ListView>(form, "lv_proj").Items)
                    item.Checked = projects.Length == 0 || projects.Contains(item.Text);
                Click(Get<Button>(form, "btnOK"));
            });
            // The Dialogs object is disposed once the click and its pumping finish, but Shown
            // stays readable on the returned object.
            using (d) Click(Get<LinkLabel>(f, "lbLogon"));
            return d;
        }

        /// <summary>Ticks the named variables of the current box (all when none) and submits them.</summary>
        public static Dialogs Submit(FrmOPC f, params string[] names)
        {
            foreach (ListViewItem item in Get<ListView>(f, "lv_variate").Items)
                item.Checked = names.Length == 0 || names.Contains(item.SubItems[2].Text);
            Dialogs d = new Dialogs(DialogResult.OK);
            using (d) Click(Get<Button>(f, "btnSubmitVars"));
            return d;
        }
    }

    /// <summary>A test's own FrmOPC, stopped after the test.</summary>
    public abstract class Session : IDisposable
    {
        protected FrmOPC f;

        protected FrmOPC Open(string host = App.Host)
        {
            App.Fresh(host);
            return f = App.Start();
        }

        public void Dispose()
        {
            if (f != null) App.Stop(f);
        }

        protected static System.Data.DataTable Q(string sql) => SQLiteHelper.ExecuteDataTable(App.Db, sql);

        protected T Get<T>(string field) => App.Get<T>(f, field);
    }

    /// <summary>Keeps what is written and passes it on.</summary>
    sealed class Tee : StringWriter
    {
        private readonly TextWriter through;
        public Tee(TextWriter through) { this.through = through; }
        /// <summary>
        /// Each write goes both to the StringWriter buffer and to the original console, so output
        /// stays visible while it is kept.
        /// </summary>
        public override void Write(char value) { base.Write(value); through.Write(value); }
        public override void Write(string value) { base.Write(value); through.Write(value); }
        public override void Write(char[] buffer, int index, int count) { base.Write(buffer, index, count); through.Write(buffer, index, count); }
    }

    /// <summary>
    /// Answers each modal form (message box or dialog) that opens while it lives: onForm handles a
    /// dialog, a message box gets the answer. Shown holds their texts.
    /// </summary>
    sealed class Dialogs : IDisposable
    {
        public readonly List<string> Shown = new List<string>();
        private readonly HashSet<Form> seen = new HashSet<Form>();
        /// <summary>
        /// A WinForms timer also ticks inside the nested message loop of a modal form, so it can
        /// answer forms that block the test thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

        public Dialogs(DialogResult answer, Action<Form> onForm = null)
        {
            timer.Tick += (s, e) =>
            {
                // seen.Add is false for a form already handled, so each modal form is answered
                // only once, even if it is still open on the next tick.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(x => x.Modal && seen.Add(x)).ToList())
                {
                    // A form with a msgbox_text field has that text recorded and gets answer. Any
                    // other modal form is recorded by type name and passed to onForm when one is
                    // given, otherwise it also gets answer.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    Shown.Add(text != null ? (string)text.GetValue(form) : form.GetType().Name);
                    if (text == null && onForm != null) onForm(form);
                    else form.DialogResult = answer;
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
