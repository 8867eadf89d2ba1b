/*
 * These tests check the data and message rules the jobs rest on. Most of them build empty tables
 * and call the BLL classes directly. They check how a query variable turns into a tag name
 * (group.name when grouped, "0.name" otherwise), that a failing batch leaves no rows, that braced
 * ids work, and how search and lookups behave on missing ids. Other tests open the form and call
 * its private methods by name: they feed JSON messages, build request batches or write through the
 * callback, then check tag values, CLR types and qualities.
 */
using DorlaLio.Basic;
using DorlaLio.Db;
using DorlaLio.Helper;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static SCOpcSrv_da.Server.WtOPCInterface;

namespace DorlaLio.Tests
{
    /// <summary>The rules and branches that the jobs rest on.</summary>
    public class RuleTests : Session
    {
        /// <summary>
        /// Index i gives variable id 100 + i, so int32 at index 5 is id 105 and bool is id 100,
        /// which the bad-value message relies on.
        /// </summary>
        private static readonly string[] Types = { "bool", "int8", "uint8", "int16", "uint16", "int32", "uint32", "int64", "uint64", "float32", "double" };

        /// <summary>
        /// The five tables are created in scopc.db in App.Dir; dev_info is not among them.
        /// </summary>
        private static void Tables()
        {
            App.Fresh(null);
            string path = Path.Combine(App.Dir, "scopc.db");
            OpcSrvTable.CreateUserTable(path);
            OpcSrvTable.CreateVariantsTable(path);
            OpcSrvTable.CreateQueryVarsTable(path);
            OpcSrvTable.CreateProjListTable(path);
            OpcSrvTable.CreateSelectProjTable(path);
        }

        /// <summary>
        /// Builds one row for BatchAdd under the six column names the query vars table uses.
        /// </summary>
        private static Dictionary<string, object> QueryVar(string proj, string dev, string var, string tag, string group, bool isgroup) =>
            new Dictionary<string, object> { ["proj_id"] = proj, ["dev_id"] = dev, ["var_id"] = var, ["var_tag"] = tag, ["tag_groupname"] = group, ["isgroup"] = isgroup };

        [Fact]
        public void Query_vars_grouping_lookup_counts_and_deletes()
        {
            Tables();
            QueryVarsBLL.BatchAdd(new List<Dictionary<string, object>> {
                QueryVar("P1", "D1", "1", "T1", "P1.D1", true), QueryVar("P1", "D1", "2", "T2", "P1.D1", true), QueryVar("P1", "D2", "3", "T1", "G2", false) });
            // A grouped row gives group.tag, an ungrouped row gives "0." plus the tag, and an
            // unknown id gives an empty string.
            Assert.Equal("P1.D1.T1", QueryVarsBLL.GetTagById("D1", "1"));
            Assert.Equal("0.T1", QueryVarsBLL.GetTagById("D2", "3"));
            Assert.Equal("", QueryVarsBLL.GetTagById("D2", "9"));

            // UpdateIsGroup clears the flag for every row of the box but keeps the group name. T2
            // therefore reads as 0.T2 while the group still reads P1.D1.
            QueryVarsBLL.UpdateIsGroup("D1");
            Assert.False(QueryVarsBLL.GetIsGroup("D1"));
            Assert.Equal("0.T2", QueryVarsBLL.GetTagById("D1", "2"));
            Assert.Equal("P1.D1", QueryVarsBLL.GetTagGroupName("D1"));
            // UpdateTagGroup sets the new name and turns the flag back on.
            QueryVarsBLL.UpdateTagGroup("G9", "D1");
            Assert.True(QueryVarsBLL.GetIsGroup("D1"));
            Assert.Equal("G9.T1", QueryVarsBLL.GetTagById("D1", "1"));

            // With a group, the lookup picks D1's T1 even though D2 also has a T1. An unknown
            // group returns an object with a null var_id, not null itself.
            QueryVarVo byGroup = QueryVarsBLL.GetQueryVarByTag("T1", "G9");
            Assert.Equal("D1/1", byGroup.dev_id + "/" + byGroup.var_id);
            Assert.Equal("D1/2", QueryVarsBLL.GetQueryVarByTag("T2").dev_id + "/" + QueryVarsBLL.GetQueryVarByTag("T2").var_id);
            Assert.Null(QueryVarsBLL.GetQueryVarByTag("T1", "nope").var_id);

            // The count covers all three rows, the device query returns two devices, and deleting
            // reports the number of rows removed.
            Assert.Equal(3, QueryVarsBLL.GetQueryVarCount());
            Assert.Equal(2, QueryVarsBLL.GetQueryVarDev().Rows.Count);
            Assert.Equal(2, QueryVarsBLL.DelQVarByDev("D1"));
            Assert.False(QueryVarsBLL.IsExists("D1"));
            Assert.True(QueryVarsBLL.IsExists("D2", "3"));
        }

        [Fact]
        public void Query_vars_without_a_group_flag_a_failed_batch_and_braced_ids()
        {
            Tables();
            System.Data.DataTable rows = new System.Data.DataTable();
            // The table has no isgroup column, so the inserted row must read as ungrouped.
            foreach (string column in new[] { "dev_id", "var_id", "var_tag" }) rows.Columns.Add(column);
            rows.Rows.Add("D5", "5", "T5");
            QueryVarsBLL.QueryVarInsert(rows);
            Assert.False(QueryVarsBLL.GetIsGroup("D5"));
            Assert.Equal("0.T5", QueryVarsBLL.GetTagById("D5", "5"));

            Dictionary<string, object> misspelt = QueryVar("P1", "D6", "7", "T7", "", false);
            // The extra, misspelt key makes the batch throw. The first, valid row must not be kept
            // either.
            misspelt["var_tags"] = "T7";
            Assert.ThrowsAny<Exception>(() => QueryVarsBLL.BatchAdd(new List<Dictionary<string, object>> { QueryVar("P1", "D6", "6", "T6", "", false), misspelt }));
            Assert.False(QueryVarsBLL.IsExists("D6"));

            // Ids wrapped in braces must work in lookup, listing and deletion for query vars,
            // selected projects and projects.
            QueryVarsBLL.BatchAdd(new List<Dictionary<string, object>> { QueryVar("{P7}", "{D7}", "{7}", "T7", "", false) });
            Assert.Equal("0.T7", QueryVarsBLL.GetTagById("{D7}", "{7}"));
            Assert.Single(QueryVarsBLL.GetQueryVarListDev("{D7}").Rows);
            Assert.Equal(1, QueryVarsBLL.DelQVarByDev("{D7}"));
            SelectProjBLL.Add("{P7}");
            Assert.Equal(1, SelectProjBLL.DelSelProjById("{P7}"));
            ProjBLL.ProjAdd("{P7}", "Plant7", 1);
            Assert.Equal(1, ProjBLL.DelProjById("{P7}"));
        }

        [Fact]
        public void Variants_search_counts_and_a_missing_variable()
        {
            Tables();
            VariantsBLL.DevVarInsert(ConverHelper.ToDataTable(new List<VarVo> {
                new VarVo { id = "1", vbox_id = "D1", name = "Temp", date_type = "float32", iswriteable = true },
                new VarVo { id = "2", vbox_id = "D1", name = "Run", date_type = "bool" },
                new VarVo { id = "3", vbox_id = "D2", name = "Temp2", date_type = "int32" } }));
            // Only D1's two variables are counted. Searching "em" in D1 finds Temp, while Temp2
            // belongs to D2.
            Assert.Equal(2, VariantsBLL.GetVarCountByDev("D1"));
            Assert.Equal(new[] { "Temp" }, VariantsBLL.GetVarListByWhere("D1", "em").Rows.Cast<System.Data.DataRow>().Select(r => r["var_name"].ToString()));
            Assert.True(VariantsBLL.GetVarInfoById("D1", "1").iswriteable);
            // An id pair that does not exist returns an object with default fields rather than
            // null.
            VarVo none = VariantsBLL.GetVarInfoById("D2", "1");
            Assert.False(none.iswriteable);
            Assert.Null(none.name);
        }

        [Fact]
        public void User_data_is_stored_again_after_log_out()
        {
            Tables();
            UserBLL.SetUData("uname", "a");
            // After everything is deleted, setting a name must work again, and setting it twice
            // keeps one row with the last value.
            UserBLL.DelUserAll();
            Assert.Equal("", UserBLL.GetUData("uname"));
            UserBLL.SetUData("uname", "b");
            UserBLL.SetUData("uname", "c");
            Assert.Equal("c", UserBLL.GetUData("uname"));
            Assert.Single(Q("select * from [user] where name='uname'").Rows);
        }

        [Fact]
        public void Live_values_are_typed_by_data_type_and_bad_values_are_bad()
        {
            Open(null);
            VariantsBLL.DevVarInsert(ConverHelper.ToDataTable(Types.Select((t, i) => new VarVo { id = (100 + i).ToString(), vbox_id = "D1", name = "v" + t, date_type = t }).ToList()));
            QueryVarsBLL.BatchAdd(Types.Select((t, i) => QueryVar("P1", "D1", (100 + i).ToString(), "v" + t, "", false)).ToList());
            App.Call(f, "iniSubmitVar");
            // Bool gets "1" and every other type gets "7", all marked good, in the feed's vars,
            // device, id, value shape.
            string values = string.Join(",", Types.Select((t, i) => "\"" + (100 + i) + "\":{\"value\":\"" + (t == "bool" ? "1" : "7") + "\",\"time\":\"t\",\"good\":true}"));
            App.Call(f, "MessageReceived", "{\"vars\":{\"D1\":{" + values + "}}}");
            // Each value is converted to the CLR type of its data type; for example uint8 becomes
            // byte 7 and float32 becomes 7f.
            Assert.Equal(new object[] { true, (sbyte)7, (byte)7, (short)7, (ushort)7, 7, 7u, 7L, 7UL, 7f, 7d }, Types.Select(t => App.Tag(f, "0.v" + t).Value));
            Assert.All(Types, t => Assert.Equal(TagQuality.OPC_QUALITY_GOOD, App.Tag(f, "0.v" + t).Quality));

            // Id 105 (int32) arrives with an empty value and good false, so it reads 0 with bad
            // quality. Id 100 (bool) gets "0", which reads false.
            App.Call(f, "MessageReceived", "{\"vars\":{\"D1\":{\"105\":{\"value\":\"\",\"time\":\"t\",\"good\":false},\"100\":{\"value\":\"0\",\"time\":\"t\",\"good\":true}}}}");
            Assert.Equal(0, App.Tag(f, "0.vint32").Value);
            Assert.Equal(TagQuality.OPC_QUALITY_BAD, App.Tag(f, "0.vint32").Quality);
            Assert.Equal(false, App.Tag(f, "0.vbool").Value);
        }

        [Fact]
        public void Variables_are_asked_for_in_one_message_or_per_box_in_batches_of_500()
        {
            Open(null);
            QueryVarsBLL.BatchAdd(new List<Dictionary<string, object>> { QueryVar("P", "D1", "1", "a", "", false), QueryVar("P", "D2", "2", "b", "", false) });
            // Two small boxes fit in one message that maps each box to an array of ids.
            Assert.Equal(new[] { "{\"D1\":[1],\"D2\":[2]}" }, (List<string>)App.Call(f, "uTagVarList"));

            // Adding ids 10 to 1009 gives D1 1001 variables. The request then splits per box into
            // 500, 500 and 1 for D1, plus 1 for D2.
            QueryVarsBLL.BatchAdd(Enumerable.Range(10, 1000).Select(i => QueryVar("P", "D1", i.ToString(), "v" + i, "", false)).ToList());
            List<string> batches = (List<string>)App.Call(f, "uTagVarList");
            Assert.Equal(new[] { "D1:500", "D1:500", "D1:1", "D2:1" }, batches.Select(JObject.Parse)
                .Select(o => o.Properties().Single()).Select(p => p.Name + ":" + ((JArray)p.Value).Count));
        }

        [Fact]
        public void A_write_to_a_read_only_variable_is_refused_and_an_ungrouped_tag_is_found()
        {
            Open();
            App.LogIn(f);
            App.Submit(f, "Count", "T1");
            object value = 5;
            uint result = 9;
            // Count is not writable, so the callback must set result to 0 (it starts at 9 to show
            // it is written) and leave the tag's value unchanged.
            f.VarWriteCallback(App.Tag(f, "一号工厂.Box1.Count").Handle, ref value, ref result);
            Assert.Equal(0u, result);
            Assert.NotEqual(5, App.Tag(f, "一号工厂.Box1.Count").Value);

            // After the group is cancelled, a write addressed to 0.T1 must still find its variable
            // and come back through the feed.
            using (new Dialogs(DialogResult.Yes)) App.Click(Get<Button>("btn_CancelGroup"));
            try
            {
                Assert.Equal(1u, App.Server(f).WriteTag("0.T1", "22.5"));
                Assert.True(App.Until(() => App.Row(f, "T1").SubItems[3].Text == "22.5"));
            }
            finally
            {
                // T1 is set back to 21.5 even if an assert fails.
                App.Server(f).WriteTag("0.T1", "21.5");
            }
        }

        [Fact]
        public void Log_in_with_an_empty_field_or_a_wrong_password_is_refused()
        {
            Open();
            // An empty password and a wrong password each show their own message. The login link
            // stays enabled and no token is stored.
            Assert.Contains("请输入用户名和密码！", App.LogIn(f, "demo", "").Shown);
            Assert.Contains("用户名或密码错误", App.LogIn(f, "demo", "wrong").Shown);
            Assert.True(Get<LinkLabel>("lbLogon").Enabled);
            Assert.Equal("", UserBLL.GetUData("user-token"));
        }

        [Fact]
        public void Project_dialog_filters_and_needs_a_ticked_project()
        {
            Open();
            App.LogIn(f);
            // The dialog gets the current token and is shown on its own. The name filter "Plant"
            // leaves only Plant2.
            using (FrmSelBox box = new FrmSelBox { utoken = f.utoken })
            {
                box.Show();
                App.Get<TextBox>(box, "txt_projname").Text = "Plant";
                ListView list = App.Get<ListView>(box, "lv_proj");
                Assert.Equal(new[] { "Plant2" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                Dialogs d = new Dialogs(DialogResult.OK);
                // OK with no tick shows one message and leaves DialogResult at None. After
                // ticking, plist holds the project id 102.
                using (d) App.Click(App.Get<Button>(box, "btnOK"));
                Assert.Equal(new[] { "请选择项目" }, d.Shown);
                Assert.Equal(DialogResult.None, box.DialogResult);
                list.Items[0].Checked = true;
                App.Click(App.Get<Button>(box, "btnOK"));
                Assert.Equal("102", box.plist);
            }
        }

        [Fact]
        public void A_communication_error_with_an_expired_token_logs_in_again()
        {
            Open();
            App.LogIn(f);
            f.utoken = "expired";
            // With a token the platform rejects, a communication error must log in again for a
            // fresh 32-character token and show the error state in the label.
            App.Call(f, "OnError", new Exception("closed"));
            Assert.Equal(32, f.utoken.Length);
            Assert.Contains("通讯异常", Get<Label>("labcommstate").Text);
        }

        [Fact]
        public void Opc_server_restart_before_any_submit()
        {
            Open();
            App.Call(f, "resvrtimer_Tick", null, EventArgs.Empty);
            // A restart must stop and start the server even before any submit. The carriage
            // returns are removed so the two log lines compare regardless of line endings.
            Assert.EndsWith("OPC stop EdgeBox.OPC.DA\nOPC start EdgeBox.OPC.DA {AD5F2291-D45D-494C-8C08-62EA58512F9F}", App.Opc.ToString().TrimEnd().Replace("\r", ""));
        }
    }
}
