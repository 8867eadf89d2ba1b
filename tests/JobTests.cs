/*
 * These tests drive the main form f through helpers from Session and App. Each test opens the form
 * and usually logs in and submits variables first. It then clicks menu items, buttons and tree
 * nodes, or calls private handlers by name, and checks the results in the controls, the ini file,
 * the SQLite tables queried with Q, the OPC tag list and the registry. A Dialogs scope answers
 * modal boxes with a fixed DialogResult or a callback, and its Shown list holds what appeared.
 * Inside a test, LogIn comes before Submit, and Submit comes before any read of tags or live
 * values.
 */
using DorlaLio.Db;
using DorlaLio.Helper;
using Microsoft.Win32;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static SCOpcSrv_da.Server.WtOPCInterface;

namespace DorlaLio.Tests
{
    /// <summary>One test for each job the program offers, through FrmOPC as Program starts it.</summary>
    public class JobTests : Session
    {
        [Fact]
        public void Start_makes_ini_and_db_and_starts_the_opc_server()
        {
            // Host is passed as null, and the ini check below then expects an empty Server/Host
            // entry.
            Open(host: null);
            // App.Opc collects the server start and stop lines, and later tests read it too. The
            // start line must carry both the ProgID and the class id.
            Assert.Contains("OPC start EdgeBox.OPC.DA {AD5F2291-D45D-494C-8C08-62EA58512F9F}", App.Opc.ToString());
            // Exactly these six tables, sorted by name, are expected after the first start, so
            // adding a table changes this list.
            Assert.Equal(new[] { "dev_info", "proj_list", "query_vars", "select_proj", "user", "variants" },
                Q("select name from sqlite_master where type='table' order by name").Rows.Cast<DataRow>().Select(r => r[0].ToString()));
            // Reading with the default "missing" separates an absent key from an empty one. The
            // expected defaults are an empty Host, Cycle 1, CycConfigEn 0, an empty Uname and
            // IsAuto 0.
            Assert.Equal(new[] { "", "1", "0", "", "0" }, new[] { ("Server", "Host"), ("Server", "Cycle"), ("Server", "CycConfigEn"), ("Account", "Uname"), ("Account", "IsAuto") }
                .Select(k => OperatINI.ReadIniData(k.Item1, k.Item2, "missing", App.Ini)));
            // The label text contains a full-width colon, so the comparison needs that exact
            // character.
            Assert.Equal("Ver：1.0.0", Get<Label>("labVer").Text);
        }

        [Fact]
        public void Start_with_a_saved_login_shows_the_tree_and_publishes_the_chosen_variables()
        {
            // The test logs in, submits Count, stops the form and starts a new one. The second
            // start must then rebuild the tree and the ticks from stored data, without LogIn being
            // called again.
            Open();
            App.LogIn(f);
            App.Submit(f, "Count");
            App.Stop(f);
            f = App.Start();
            // The top-level nodes are the selected projects, in stored order.
            Assert.Equal(new[] { "一号工厂", "Plant2" }, Get<TreeView>("tv_node").Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.True(App.Row(f, "Count").Checked);
            // Until polls the condition. The null-conditional keeps the poll from throwing while
            // the tag is not published yet, and 42 is the value the live feed delivers for Count.
            Assert.True(App.Until(() => Equals(App.Tag(f, "一号工厂.Box1.Count")?.Value, 42)));
        }

        [Fact]
        public void Configure_server_saves_the_host()
        {
            Open();
            string shown = null;
            // The callback gets the configuration dialog. It records the host the dialog shows
            // before replacing it, then closes the dialog with OK.
            Dialogs d = new Dialogs(DialogResult.OK, form =>
            {
                FrmSrvConfig dlg = (FrmSrvConfig)form;
                shown = dlg.txt_srvadr.Text;
                dlg.txt_srvadr.Text = "edge.example:9443";
                dlg.DialogResult = DialogResult.OK;
            });
            using (d) App.Click(Get<ToolStripMenuItem>("tsm_srvconfig"));
            // The dialog must come pre-filled with the host that Open wrote to the ini file.
            Assert.Equal(App.Host, shown);
            Assert.Equal("edge.example:9443", OperatINI.ReadIniData("Server", "Host", "", App.Ini));
            // The click must also show the restart notice after saving.
            Assert.Contains("配置成功，请关闭软件重启服务！", d.Shown);
        }

        [Fact]
        public void Log_in_stores_the_token_and_opens_the_project_dialog()
        {
            Open();
            // LogIn returns the Dialogs it used, so the test can see that the project dialog was
            // opened as part of logging in.
            Dialogs d = App.LogIn(f);
            Assert.Contains("FrmSelBox", d.Shown);
            // The token returned by the login is expected to be 32 characters long.
            Assert.Equal(32, f.utoken.Length);
            // The user table keeps four names: the token, the user name, the plain password and
            // its AES-ECB encryption. Each name is read back through GetUData in the same order.
            Assert.Equal(new[] { f.utoken, "demo", "demo123", Encryption.AESEncryptECB("demo123") },
                new[] { "user-token", "uname", "password", "userecret" }.Select(UserBLL.GetUData));
            // After a login, none of the three login inputs may remain enabled.
            Assert.False(Get<TextBox>("txb_uname").Enabled || Get<TextBox>("txb_password").Enabled || Get<LinkLabel>("lbLogon").Enabled);
            Assert.Equal("demo", OperatINI.ReadIniData("Account", "Uname", "", App.Ini));
        }

        [Fact]
        public void Select_projects_stores_them_and_builds_the_tree()
        {
            Open();
            App.LogIn(f);
            // Projects 101 and 102 are stored in that order as the selection made during LogIn.
            Assert.Equal("101,102", string.Join(",", SelectProjBLL.GetSelProjList().Rows.Cast<DataRow>().Select(r => r["proj_id"])));
            TreeView tree = Get<TreeView>("tv_node");
            // A box node reads as the box name with its variable count in brackets. The counts 5 +
            // 2 + 2 give the 9 rows expected in variants below.
            Assert.Equal(new[] { "Box1(5)", "Box2(2)" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal(new[] { "Box3(2)" }, tree.Nodes[1].Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal(9, Q("select * from variants").Rows.Count);
            // After login the list shows the first box's five variables; sub-item 2 holds the
            // variable name.
            Assert.Equal(new[] { "T1", "Run", "Count", "Alarm", "Level" }, Get<ListView>("lv_variate").Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
        }

        [Fact]
        public void Browse_a_box_lists_its_variables_and_group()
        {
            Open();
            App.LogIn(f);
            // This selects the first box of the second project, Plant2.
            App.Click(Get<TreeView>("tv_node").Nodes[1].Nodes[0]);
            // Sub-item 2 is the name and sub-item 4 the data type, and the group box shows
            // project.box for the selected box.
            Assert.Equal(new[] { "Flow|float32", "温度|int32" }, Get<ListView>("lv_variate").Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text + "|" + i.SubItems[4].Text));
            Assert.Equal("Plant2.Box3", Get<TextBox>("txt_taggroup").Text);
        }

        [Fact]
        public void Search_lists_the_matching_variables_in_six_columns()
        {
            Open();
            App.LogIn(f);
            // "un" matches Run and Count. Skipping the first two sub-items leaves name, value,
            // type and quality: "--" and "bad" appear because no live value has arrived yet.
            Get<TextBox>("txt_search").Text = "un";
            App.Click(Get<Button>("btnSearch"));
            Assert.Equal(new[] { "Run|--|bool|bad", "Count|--|int32|bad" }, Get<ListView>("lv_variate").Items.Cast<ListViewItem>()
                .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(2).Select(s => s.Text))));
            // An empty search brings back all five variables of the box.
            Get<TextBox>("txt_search").Text = "";
            App.Click(Get<Button>("btnSearch"));
            Assert.Equal(5, Get<ListView>("lv_variate").Items.Count);
        }

        [Fact]
        public void Select_all_ticks_all_and_untick_inverts()
        {
            Open();
            App.LogIn(f);
            CheckBox all = Get<CheckBox>("ckb_all");
            // Setting Checked raises the handler that ticks every row.
            all.Checked = true;
            ListView lv = Get<ListView>("lv_variate");
            Assert.All(lv.Items.Cast<ListViewItem>(), i => Assert.True(i.Checked));
            // Unticking "all" inverts each row instead of clearing it. Row 1, already unticked,
            // becomes ticked, and the four ticked rows become unticked.
            lv.Items[1].Checked = false;
            all.Checked = false;
            Assert.Equal(new[] { false, true, false, false, false }, lv.Items.Cast<ListViewItem>().Select(i => i.Checked));
        }

        [Fact]
        public void Submit_stores_the_variables_and_publishes_group_dot_name_tags()
        {
            Open();
            App.LogIn(f);
            // Submit ticks the named rows and confirms; the success message must be among the
            // dialogs it answered.
            Dialogs d = App.Submit(f, "T1", "Run");
            Assert.Contains("提交成功", d.Shown);
            DataTable qv = QueryVarsBLL.GetQueryVarList();
            // Each stored row keeps the bare variable name, the group project.box and isgroup
            // True.
            Assert.Equal(new[] { "T1|一号工厂.Box1|True", "Run|一号工厂.Box1|True" }, qv.Rows.Cast<DataRow>().Select(r => r["var_tag"] + "|" + r["tag_groupname"] + "|" + r["isgroup"]));
            // Published tag names are the group, a dot and the variable name, in submit order.
            Assert.Equal(new[] { "一号工厂.Box1.T1", "一号工厂.Box1.Run" }, App.Server(f).TagList.Select(t => t.TagName));
            TreeView tree = Get<TreeView>("tv_node");
            // Box1, which now has submitted variables, shows image 2, while Box2 keeps image 1.
            Assert.Equal(new[] { 2, 1 }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.ImageIndex));
        }

        [Fact]
        public void Live_values_fill_the_list_and_the_tags()
        {
            Open();
            App.LogIn(f);
            App.Submit(f);
            // This waits until the feed has delivered both a good value (T1) and a bad one
            // (Alarm), so the checks below see settled rows.
            Assert.True(App.Until(() => App.Row(f, "Alarm").SubItems[5].Text == "bad" && App.Row(f, "T1").SubItems[5].Text == "good"));
            ListViewItem t1 = App.Row(f, "T1");
            // Sub-item 3 is the live value and sub-item 5 the quality text.
            Assert.Equal(new[] { "21.5", "good" }, new[] { t1.SubItems[3].Text, t1.SubItems[5].Text });
            Assert.Equal(System.Drawing.Color.Green, t1.SubItems[5].ForeColor);
            Assert.Equal(System.Drawing.Color.Red, App.Row(f, "Alarm").SubItems[5].ForeColor);
            // T1's tag value is a float, not the string shown in the list.
            Assert.Equal(21.5f, App.Tag(f, "一号工厂.Box1.T1").Value);
            Assert.Equal(TagQuality.OPC_QUALITY_GOOD, App.Tag(f, "一号工厂.Box1.T1").Quality);
            Assert.Equal(TagQuality.OPC_QUALITY_BAD, App.Tag(f, "一号工厂.Box1.Alarm").Quality);
        }

        [Fact]
        public void An_opc_client_write_reaches_the_platform()
        {
            Open();
            App.LogIn(f);
            App.Submit(f, "Level");
            try
            {
                // WriteTag returns 1 when the write is accepted. The new value appears in the list
                // only after it comes back through the live feed, hence the poll.
                Assert.Equal(1u, App.Server(f).WriteTag("一号工厂.Box1.Level", "7.75"));
                Assert.True(App.Until(() => App.Row(f, "Level").SubItems[3].Text == "7.75"));
            }
            finally
            {
                // Level is set back to 3.25 even if an assert fails, so that other tests see the
                // starting value.
                App.Server(f).WriteTag("一号工厂.Box1.Level", "3.25");
            }
        }

        [Fact]
        public void Set_group_renames_the_tags_of_the_box()
        {
            Open();
            App.LogIn(f);
            App.Submit(f, "T1");
            TextBox group = Get<TextBox>("txt_taggroup");
            // The handler is called directly with key events to check the filter: '-' must be
            // swallowed, while '.' must pass because group names are dot-separated.
            KeyPressEventArgs dash = new KeyPressEventArgs('-'), dot = new KeyPressEventArgs('.');
            App.Call(f, "txt_taggroup_KeyPress", group, dash);
            App.Call(f, "txt_taggroup_KeyPress", group, dot);
            Assert.True(dash.Handled);
            Assert.False(dot.Handled);
            group.Text = "Line2.A";
            Dialogs d = new Dialogs(DialogResult.OK);
            // OK answers the completion message that follows the rename.
            using (d) App.Click(Get<Button>("btn_SetGroup"));
            Assert.Contains("设置分组完成", d.Shown);
            Assert.Equal(new[] { "Line2.A.T1" }, App.Server(f).TagList.Select(t => t.TagName));
        }

        [Fact]
        public void Cancel_group_after_yes_makes_the_tags_0_dot_name()
        {
            Open();
            App.LogIn(f);
            App.Submit(f, "T1");
            // Answering No must leave the tag names unchanged. Answering Yes drops the group, and
            // the tag becomes "0." plus the name.
            using (new Dialogs(DialogResult.No)) App.Click(Get<Button>("btn_CancelGroup"));
            Assert.Equal(new[] { "一号工厂.Box1.T1" }, App.Server(f).TagList.Select(t => t.TagName));
            using (new Dialogs(DialogResult.Yes)) App.Click(Get<Button>("btn_CancelGroup"));
            Assert.Equal(new[] { "0.T1" }, App.Server(f).TagList.Select(t => t.TagName));
        }

        [Fact]
        public void Query_cycle_shows_and_saves_the_cycle()
        {
            // CycConfigEn is set to 1 before Start, because the default of 0 leaves the cycle menu
            // item hidden.
            App.Fresh();
            OperatINI.WriteIniData("Server", "CycConfigEn", "1", App.Ini);
            f = App.Start();
            ToolStripMenuItem item = Get<ToolStripMenuItem>("tsm_setcycle");
            Assert.True(item.Available);
            string shown = null;
            using (new Dialogs(DialogResult.OK, form => { FrmSetCycle c = (FrmSetCycle)form; shown = c.txtCyc.Text; c.txtCyc.Text = "5"; c.DialogResult = DialogResult.OK; }))
                App.Click(item);
            // The cycle dialog must open with the stored default of 1, and the value typed into it
            // must be saved.
            Assert.Equal("1", shown);
            Assert.Equal("5", OperatINI.ReadIniData("Server", "Cycle", "", App.Ini));
        }

        [Fact]
        public void Clear_password_logs_out_and_clears_the_fields()
        {
            Open();
            App.LogIn(f);
            using (new Dialogs(DialogResult.Yes)) App.Click(Get<ToolStripMenuItem>("tsm_clearpwd"));
            // Both fields must end up empty after answering Yes, and the stored user name is
            // cleared in the ini file and in the user table.
            Assert.Equal("", Get<TextBox>("txb_uname").Text + Get<TextBox>("txb_password").Text);
            // The default "x" shows that the key still exists but is empty.
            Assert.Equal("", OperatINI.ReadIniData("Account", "Uname", "x", App.Ini));
            Assert.Equal("", UserBLL.GetUData("uname"));
            Assert.True(Get<LinkLabel>("lbLogon").Enabled);
        }

        [Fact]
        public void Auto_start_adds_and_removes_the_run_value()
        {
            const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            string name = System.IO.Path.GetFileName(Application.ExecutablePath);
            // the program's Run value; under the test runner the item names it by the runner's file name
            Registry.LocalMachine.CreateSubKey(run).SetValue("OPCDA Server.exe", "x");
            Registry.LocalMachine.CreateSubKey(run).SetValue(name, "x");
            Open();
            Assert.True(Get<ToolStripMenuItem>("tsm_autostart").Checked);
            // The Run key is deleted, so the click below must create it again.
            Registry.LocalMachine.DeleteSubKey(run);
            // Checked is cleared first, so the next click acts as switching auto start on.
            Get<ToolStripMenuItem>("tsm_autostart").Checked = false;
            using (new Dialogs(DialogResult.OK)) App.Click(Get<ToolStripMenuItem>("tsm_autostart"));
            // Switching on writes the full executable path under the executable's file name and
            // sets IsAuto to 1.
            Assert.Equal(Application.ExecutablePath, Registry.LocalMachine.OpenSubKey(run).GetValue(name));
            Assert.Equal("1", OperatINI.ReadIniData("Account", "IsAuto", "", App.Ini));
            // A second click switches it off and removes the value.
            using (new Dialogs(DialogResult.OK)) App.Click(Get<ToolStripMenuItem>("tsm_autostart"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(run).GetValue(name));
        }

        [Fact]
        public void Register_opc_server_writes_progid_and_clsid()
        {
            Open();
            Dialogs d = new Dialogs(DialogResult.OK);
            using (d) App.Click(Get<ToolStripMenuItem>("ts_regOPC"));
            // The ProgID key points to the class id, and the class id's LocalServer32 key points
            // to the executable.
            Assert.Equal("{AD5F2291-D45D-494C-8C08-62EA58512F9F}", Registry.ClassesRoot.OpenSubKey(@"EdgeBox.OPC.DA\CLSID").GetValue(""));
            Assert.Equal(Application.ExecutablePath, Registry.ClassesRoot.OpenSubKey(@"CLSID\{AD5F2291-D45D-494C-8C08-62EA58512F9F}\LocalServer32").GetValue(""));
            // Registration must show exactly one message.
            Assert.Single(d.Shown);
        }

        [Fact]
        public void Log_out_removes_tags_and_all_stored_data()
        {
            Open();
            App.LogIn(f);
            App.Submit(f, "T1");
            // Logging out must stop the publish timer, remove every tag, empty the tree, the list
            // and all six tables, and re-enable the login inputs.
            App.Click(Get<LinkLabel>("lbLogout"));
            Assert.Empty(App.Server(f).TagList);
            Assert.Equal(0, Get<TreeView>("tv_node").Nodes.Count + Get<ListView>("lv_variate").Items.Count);
            foreach (string table in new[] { "user", "proj_list", "select_proj", "dev_info", "variants", "query_vars" })
                Assert.Empty(Q("select * from [" + table + "]").Rows);
            Assert.True(Get<TextBox>("txb_uname").Enabled && Get<LinkLabel>("lbLogon").Enabled);
            Assert.False(Get<Timer>("rdtimer").Enabled);
        }

        [Fact]
        public void Token_timer_logs_in_again_with_the_saved_secret()
        {
            Open();
            App.LogIn(f);
            Timer check = Get<Timer>("rchecktimer");
            // Login starts the token check timer.
            Assert.True(check.Enabled);
            string first = f.utoken;
            // Calling the tick directly must fetch a new token from the saved secret and store it
            // in the user table.
            App.Call(f, "rchecktimer_Tick", check, EventArgs.Empty);
            Assert.NotEqual(first, f.utoken);
            Assert.Equal(f.utoken, UserBLL.GetUData("user-token"));
        }

        [Fact]
        public void Opc_server_restart_publishes_the_tags_again()
        {
            Open();
            App.LogIn(f);
            App.Submit(f, "T1");
            var before = App.Server(f);
            // A restart must replace the server object, leave the old one without tags and publish
            // the submitted tags again on the new one.
            App.Call(f, "resvrtimer_Tick", null, EventArgs.Empty);
            Assert.NotSame(before, App.Server(f));
            Assert.Empty(before.TagList);
            Assert.Equal(new[] { "一号工厂.Box1.T1" }, App.Server(f).TagList.Select(t => t.TagName));
        }

        [Fact]
        public void About_shows_name_and_version()
        {
            Open();
            string ver = null;
            // App.Get reads a control from the About form itself, and the version shown there must
            // match the main form's label.
            using (new Dialogs(DialogResult.OK, form => { ver = App.Get<Label>(form, "labVer").Text; form.DialogResult = DialogResult.OK; }))
                App.Click(Get<ToolStripMenuItem>("ts_about"));
            Assert.Equal(Get<Label>("labVer").Text, ver);
        }

        [Fact]
        public void Closing_hides_to_the_tray_and_show_brings_it_back()
        {
            Open();
            // Closing must hide the form, clear IsShow and keep the tray icon. Pump lets the close
            // messages run before the checks.
            f.Close();
            App.Pump(100);
            Assert.False(f.Visible || f.IsShow);
            Assert.True(Get<NotifyIcon>("opcnotify").Visible);
            App.Click(Get<ToolStripMenuItem>("tsm_show"));
            Assert.True(f.Visible && f.IsShow);
        }

        [Fact]
        public void Exit_cleans_up_and_ends_the_process()
        {
            Open();
            // The id of a started child process is put in FrmOPC.pid. The exit path must then end
            // that process within five seconds and log the server stop last.
            Process p = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
            FrmOPC.pid = p.Id;
            App.Click(Get<ToolStripMenuItem>("ts_exit"));
            Assert.True(p.WaitForExit(5000));
            Assert.EndsWith("OPC stop EdgeBox.OPC.DA", App.Opc.ToString().TrimEnd());
            f = null;
        }
    }
}
