/*
 * Runs a local OPC DA server whose tags mirror variables read from a remote web service, and a
 * WinForms window for choosing which variables to publish. At load the form reads the INI file and
 * SQLite database, creates the timers and starts the OPC server; logging in stores a token, lets
 * the user pick projects, and LoadBox caches their devices and variables locally and draws the
 * device tree. Submitting checked variables writes them to the query table, and iniSubmitVar turns
 * every stored row into an OPC tag and into the JSON request strings held in rtvarlist. rdtimer
 * starts rdsubtimer, which sends one request per second over the WebSocket; MessageReceived writes
 * each returned value to the list view and to the matching OPC tag, while VarWriteCallback
 * forwards OPC client writes back to the service. uTaglist, TagInfolist, rtvarlist, v_info,
 * currentdev and utoken are shared by all these paths, so every change of subscription first stops
 * the timers and deletes the registered tags.
 */
using MetroFramework.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaLio.Basic;
using DorlaLio.Db;
using DorlaLio.Helper;
using SCOpcSrv_da.Server;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using static SCOpcSrv_da.Server.WtOPCInterface;

namespace DorlaLio
{
    /// <summary>
    /// Owns the OPC server, the timers and the WebSocket helper for the life of the process; the
    /// list and label setters below marshal calls that arrive from another thread back onto the
    /// control's thread.
    /// </summary>
    public class FrmOPC : MetroFramework.Forms.MetroForm
    {
        /// <summary>
        /// Created by iniserver at load and created again on every resvrtimer tick after the old
        /// instance is stopped.
        /// </summary>
        private OPCSvrWapper opcServer;
        /// <summary>
        /// Names of the tags currently registered with opcServer; every re-registration path walks
        /// this list to call DeleteTag before clearing it.
        /// </summary>
        private List<string> uTaglist;
        /// <summary>
        /// One entry per registered tag, keyed in practice by tagid "devid:varid"; MessageReceived
        /// finds the tag name and data type for an incoming value through this list.
        /// </summary>
        private List<VTagInfo> TagInfolist;
        /// <summary>
        /// JSON request messages built by uTagVarList; rdsubtimer sends them in order, using
        /// SendIndex as the position.
        /// </summary>
        private static List<string> rtvarlist;
        /// <summary>
        /// var_id to VInfo for the rows currently shown in lv_variate, so updates can reach the
        /// right ListViewItem; it only covers the device in currentdev.
        /// </summary>
        private Dictionary<string, VInfo> v_info;
        /// <summary>
        /// Kept in a field so the delegate handed to EnableWriteNotification stays referenced by
        /// the form rather than only by a local.
        /// </summary>
        private WriteNotificationDelegate WriteCallback;
        /// <summary>
        /// Server host read from the INI file; ApiUrl prefixes it with https and rdsubtimer_Tick
        /// builds the WebSocket URL from it.
        /// </summary>
        public static string Host;
        public static string ApiUrl;
        /// <summary>
        /// Own process id, set in FrmOPC_Shown and used by FrmOPC_FormClosing to end the process.
        /// </summary>
        public static int pid;
        private string SoftPath = System.Windows.Forms.Application.ExecutablePath;
        /// <summary>
        /// Class id given to opcServer and written to the registry by ts_regOPC_Click, both without
        /// braces; braces are added where the registry needs them.
        /// </summary>
        private string CLSId = "AD5F2291-D45D-494C-8C08-62EA58512F9F";
        public string ukey = "";
        public string utoken = "";
        public bool IsLogin = false;
        private string ConfigFilePath = System.Windows.Forms.Application.StartupPath + "\\OPC Server.ini";
        private string dbpath = System.Windows.Forms.Application.StartupPath + "\\scopc.db";
        /// <summary>
        /// Static connection string for the same database file as dbpath, so other classes can open
        /// it without the form instance.
        /// </summary>
        public static string dbconnect = string.Format("Data Source={0};Synchronous=FULL;Pooling=true", System.Windows.Forms.Application.StartupPath + "\\scopc.db");
        /// <summary>
        /// Default group name "project.device", built when a device node is clicked.
        /// </summary>
        private string strgroup = "";
        /// <summary>
        /// vbox_id of the device whose variables fill lv_variate; an empty string means no device
        /// is selected and btnSubmitVars then does nothing.
        /// </summary>
        private string currentdev = "";
        private WebSocketHelper _webSocket;
        /// <summary>
        /// Query cycle timer; its interval comes from the INI Cycle value in seconds, and each tick
        /// only starts rdsubtimer.
        /// </summary>
        private Lib.SCTimer rdtimer;
        private Lib.SCTimer rdsubtimer;
        /// <summary>
        /// Token check every 10 seconds, started once a token exists.
        /// </summary>
        private Lib.SCTimer rchecktimer;
        /// <summary>
        /// Server restart timer, 1000 * 1680 ms, that is every 28 minutes.
        /// </summary>
        private System.Windows.Forms.Timer resvrtimer;
        public bool IsAutoLogin;
        public string cUserName;
        public string cUserPwd;
        /// <summary>
        /// Original bounds of each top-level control, filled at load and used by FrmOPC_Resize to
        /// scale them.
        /// </summary>
        private Dictionary<System.Windows.Forms.Control, System.Drawing.Rectangle> controlsInfo = new Dictionary<System.Windows.Forms.Control, System.Drawing.Rectangle>();
        /// <summary>
        /// False while the window is hidden to the tray or minimized; MessageReceived then skips
        /// list view updates but still updates OPC tags.
        /// </summary>
        public bool IsShow = true;
        public bool IsTokenExp = false;
        /// <summary>
        /// Set only by the two exit menu items, so FrmOPC_FormClosing can tell a real exit from a
        /// close-to-tray.
        /// </summary>
        private bool formexit = false;
        /// <summary>
        /// Static position in rtvarlist of the next message rdsubtimer_Tick will send.
        /// </summary>
        private static int SendIndex = 0;
        /// <summary>
        /// Used both as the threshold for splitting requests per device and as the number of
        /// variable ids per split message.
        /// </summary>
        private const int BatchSize = 500;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.ToolStripMenuItem ts_help;
        private System.Windows.Forms.ToolStripMenuItem ts_about;
        private System.Windows.Forms.ToolStripMenuItem tsm_srvconfig;
        private System.Windows.Forms.ToolStripMenuItem ts_set;
        private System.Windows.Forms.ToolStripMenuItem ts_exit;
        private System.Windows.Forms.ToolStripMenuItem ts_file;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private MetroButton btnSearch;
        private MetroButton btnSubmitVars;
        private Lib.SCListView lv_variate;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txt_taggroup;
        private System.Windows.Forms.TextBox txt_search;
        private System.Windows.Forms.CheckBox ckb_all;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.ImageList imglist;
        private System.Windows.Forms.TreeView tv_node;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label labUserName;
        private System.Windows.Forms.LinkLabel lbLogon;
        private MetroPanel metroPanel2;
        private System.Windows.Forms.ContextMenuStrip rbar_menu;
        private System.Windows.Forms.ToolStripMenuItem tsm_show;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem tsm_about;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem tsm_exit;
        private System.Windows.Forms.NotifyIcon opcnotify;
        private System.Windows.Forms.ToolStripMenuItem ts_regOPC;
        private System.Windows.Forms.Label labcommstate;
        private System.Windows.Forms.ToolStripTextBox toolStripTextBox1;
        private System.Windows.Forms.ToolStripTextBox toolStripTextBox2;
        private System.Windows.Forms.Label labVer;
        private System.Windows.Forms.LinkLabel lbLogout;
        private System.Windows.Forms.TextBox txb_password;
        private System.Windows.Forms.TextBox txb_uname;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private MetroButton btn_CancelGroup;
        private MetroButton btn_SetGroup;
        private System.Windows.Forms.Label labtime;
        private System.Windows.Forms.ToolStripMenuItem tsm_clearpwd;
        private System.Windows.Forms.ToolStripMenuItem tsm_autostart;
        private System.Windows.Forms.ToolStripMenuItem tsm_setcycle;

        /// <summary>
        /// The WebSocket handlers are attached once here, so each reconnect through the same helper
        /// keeps delivering to MessageReceived and OnError.
        /// </summary>
        public FrmOPC()
        {
            InitializeComponent();

            _webSocket = new WebSocketHelper();
            _webSocket.OnMessageReceived += MessageReceived;
            _webSocket.OnError += OnError;
            // SizeChanged is wired here in code while Resize is wired in InitializeComponent; one
            // tracks visibility and the other does the scaling.
            this.SizeChanged += new System.EventHandler(this.Form_SizeChanged);
        }

        /// <summary>
        /// Form size at load; FrmOPC_Resize divides the current size by these values.
        /// </summary>
        private float initialWidth;
        private float initialHeight;

        /// <summary>
        /// Load handler: sets up the version label and resize data, then runs the initialisation
        /// steps and, when a saved login and selected projects exist, restores the tree.
        /// </summary>
        private void FrmOPC_Load(object sender, System.EventArgs e)
        {
            string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            labVer.Text = "Ver：" + appVersion.Substring(0, appVersion.Length - 2);

            initialWidth = this.Width;
            initialHeight = this.Height;

            // Only direct children of the form are recorded, so nested controls move with their
            // parents rather than being scaled on their own.
            foreach (System.Windows.Forms.Control control in this.Controls)
            {
                controlsInfo.Add(control, new System.Drawing.Rectangle(control.Left, control.Top, control.Width, control.Height));
            }

            // Order matters: ini creates the collections, inidb creates the timers that
            // iniSubmitVar starts, and iniserver creates opcServer that iniSubmitVar registers
            // tags on; initree below reaches iniSubmitVar through iniVarList.
            ini();
            inidb();
            iniserver();

            string uname = OperatINI.ReadIniData("Account", "Uname", "", ConfigFilePath);
            // This local shadows the utoken field; the field is only filled later in FrmOPC_Shown.
            string utoken = UserBLL.GetUData("user-token");
            if (!string.IsNullOrEmpty(uname) && !string.IsNullOrEmpty(utoken))
            {
                // The tree is rebuilt from the local tables only when both a saved user name in
                // the INI file and a stored token exist and at least one project was selected
                // earlier.
                DataTable dt = SelectProjBLL.GetSelProjList();
                if (dt.Rows.Count > 0)
                {
                    initree();
                }
            }
        }

        /// <summary>
        /// Shown handler: restores the saved login from the user table and, when a token is stored,
        /// acts as if already logged in.
        /// </summary>
        private void FrmOPC_Shown(object sender, System.EventArgs e)
        {
            pid = Process.GetCurrentProcess().Id;
            string uname = UserBLL.GetUData("uname");
            if (uname != "")
            {
                txb_uname.Text = uname;
                txb_password.Text = UserBLL.GetUData("password");
                utoken = UserBLL.GetUData("user-token");
                if (!string.IsNullOrEmpty(utoken))
                {
                    // Locking the login fields and ts_regOPC mirrors the state lbLogon_LinkClicked
                    // leaves after a successful login.
                    txb_uname.Enabled = false;
                    txb_password.Enabled = false;
                    lbLogon.Enabled = false;
                    ts_regOPC.Enabled = false;
                    rchecktimer.Start();
                    DataTable proj_dt = SelectProjBLL.GetSelProjList();
                    // A token without selected projects means the earlier session ended before
                    // project selection, so the selection dialog is opened again.
                    if (proj_dt.Rows.Count == 0)
                    {
                        CommstateText("请选择项目");
                        SelectBox(utoken);
                    }
                }
            }
        }

        /// <summary>
        /// Each 10 second tick checks the token; when the check reports it valid, RestartLogin
        /// requests a new token, and when it reports expired nothing more happens on this tick.
        /// </summary>
        private void rchecktimer_Tick(object sender, System.EventArgs e)
        {
            CheckTokenState();
            if (!IsTokenExp)
            {
                RestartLogin();
            }
        }

        /// <summary>
        /// Marks the token as valid or expired by making an authorised project-list request with
        /// ptype 97 and reading only the success flag; an empty utoken leaves IsTokenExp unchanged.
        /// </summary>
        public void CheckTokenState()
        {
            if (!string.IsNullOrEmpty(utoken))
            {
                Dictionary<string, int> rqdict = new Dictionary<string, int>();
                rqdict.Add("ptype", 97);
                string jsonrq = StringHelper.DictionaryToJson(rqdict);
                Hashtable header = new Hashtable();
                header.Add("Authorization", "Bearer " + utoken);
                string apiurl = ApiUrl + "/origin-api/organization/project/getVisibleProjectList";
                string result = XHttpRequest.Post(apiurl, jsonrq, header);
                if (!string.IsNullOrEmpty(result))
                {
                    // The response arrives as a JSON string wrapped in quotes with escaped
                    // characters; removing escaped CR LF pairs, all backslashes and the outer
                    // quotes turns "\"{\\\"success\\\":true}\"" into {"success":true} for
                    // JsonConvert.
                    result = result.Replace("\\u000d\\u000a", "");
                    string res_info = result.Replace("\\", "").Trim(new char[] { '"' });
                    RespObj resp = JsonConvert.DeserializeObject<RespObj>(res_info);
                    if (resp.success)
                    {
                        IsTokenExp = false;
                    }
                    else
                    {
                        // Any reply without success counts as an expired token, whatever the
                        // message says.
                        IsTokenExp = true;
                    }
                }
                else
                {
                    // An empty reply, e.g. no network, is also treated as expired, so OnError and
                    // later ticks try to log in again.
                    IsTokenExp = true;
                    CommstateText(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 通讯异常");
                }
            }
        }

        /// <summary>
        /// Logs in again with the user name in txb_uname and the encrypted secret stored by
        /// lbLogon_LinkClicked, and on success replaces utoken in the field, the user table and the
        /// cache.
        /// </summary>
        public void RestartLogin()
        {
            string username = txb_uname.Text;
            // "userecret" holds the AES form of the password, which matches the password_encrypt
            // grant type used below.
            string key_secret = UserBLL.GetUData("userecret");
            string str_url = ApiUrl + "/origin-api/oauth/token/login";
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("key_id", username);
            dict.Add("key_secret", key_secret);
            dict.Add("grant_type", "password_encrypt");
            dict.Add("client_id", "YOUR_CLIENT_ID");
            dict.Add("client_secret", "YOUR_CLIENT_SECRET");
            string strjson = StringHelper.DictionaryToJson(dict);
            string result = XHttpRequest.Post(str_url, strjson);
            if (!string.IsNullOrEmpty(result))
            {
                result = result.Replace("\\u000d\\u000a", "");
                string res_info = result.Replace("\\", "").Trim(new char[] { '"' });
                RespObj resp = JsonConvert.DeserializeObject<RespObj>(res_info);
                if (resp.success)
                {
                    TokenVo data = JsonConvert.DeserializeObject<TokenVo>(resp.data.ToString());
                    utoken = data.token;
                    ts_regOPC.Enabled = false;
                    IsTokenExp = false;
                    CacheHelper.Add("opc-uname", username);
                    CacheHelper.Add("opc-usecret", key_secret);
                    UserBLL.SetUData("user-token", utoken);
                    // The token is cached with the expiry value returned by the service.
                    CacheHelper.Add("opc-token", utoken, data.expire);
                }
                else
                {
                    // Login failures are reported with a message box, which blocks the caller;
                    // from a timer tick this waits until the user closes it.
                    MessageBox.Show(resp.msg.ToString(), "提示");
                }
            }
        }

        /// <summary>
        /// Creates the shared collections and sets up the variable list columns; it runs before
        /// inidb, so the collections exist when any timer fires.
        /// </summary>
        public void ini()
        {
            v_info = new Dictionary<string, VInfo>();
            uTaglist = new List<string>();
            TagInfolist = new List<VTagInfo>();
            rtvarlist = new List<string>();

            // Pre-checks the autostart menu item when the Run key already holds the entry;
            // tsm_autostart_CheckedChanged then finds it present and writes nothing.
            if (RegeditHelper.IsAutoStart("OPCDA Server.exe"))
            {
                tsm_autostart.Checked = true;
            }
            // The query cycle menu item is shown only when the INI Server section has CycConfigEn
            // set to "1"; any other value or a missing key keeps it hidden.
            string monitorEnable = OperatINI.ReadIniData("Server", "CycConfigEn", "", ConfigFilePath);
            if (!string.IsNullOrEmpty(monitorEnable))
            {
                if (monitorEnable == "1")
                {
                    tsm_setcycle.Visible = true;
                }
            }
            lv_variate.View = System.Windows.Forms.View.Details;
            lv_variate.GridLines = true;
            lv_variate.Scrollable = true;
            lv_variate.Columns.Add("序号", 50, System.Windows.Forms.HorizontalAlignment.Center);
            // Column 1 holds var_id with width 0, so it is invisible but btnSubmitVars_Click reads
            // it through SubItems[1]; columns 3 and 5 are the value and quality cells written by
            // MessageReceived.
            lv_variate.Columns.Add("变量ID", 0, System.Windows.Forms.HorizontalAlignment.Center);
            lv_variate.Columns.Add("变量名称", 180, System.Windows.Forms.HorizontalAlignment.Center);
            lv_variate.Columns.Add("变量值", 120, System.Windows.Forms.HorizontalAlignment.Center);
            lv_variate.Columns.Add("变量类型", 120, System.Windows.Forms.HorizontalAlignment.Center);
            lv_variate.Columns.Add("变量状态", 120, System.Windows.Forms.HorizontalAlignment.Center);
        }

        /// <summary>
        /// Prepares the configuration file, the database and the timers; the database tables are
        /// only created when the file itself is missing.
        /// </summary>
        public void inidb()
        {
            if (!System.IO.File.Exists(ConfigFilePath))
            {
                // A missing INI file is recreated with defaults before any value is read from it.
                OperatINI.CreateDefaultConfig(ConfigFilePath);
            }

            // ApiUrl is set only when Host is non-empty; otherwise it stays null and the request
            // URLs start with the bare path.
            if (!string.IsNullOrEmpty(OperatINI.ReadIniData("Server", "Host", "", ConfigFilePath)))
            {
                Host = OperatINI.ReadIniData("Server", "Host", "", ConfigFilePath);
                ApiUrl = "https://" + Host;
            }

            if (!System.IO.File.Exists(dbpath))
            {
                // All tables are created together the first time, so a database file that exists
                // but lacks a table is not repaired here.
                OpcSrvTable.CreateDB(dbpath);
                OpcSrvTable.CreateUserTable(dbpath);
                OpcSrvTable.CreateProjListTable(dbpath);
                OpcSrvTable.CreateSelectProjTable(dbpath);
                OpcSrvTable.CreateDevInfoTable(dbpath);
                OpcSrvTable.CreateVariantsTable(dbpath);
                OpcSrvTable.CreateQueryVarsTable(dbpath);
            }
            string strcycle = OperatINI.ReadIniData("Server", "Cycle", "", ConfigFilePath);
            int rdcycle;
            // Cycle in seconds: a missing value or 0 becomes 1, e.g. "5" gives 5000 ms below; text
            // that is not an integer makes int.Parse throw and stops the load.
            if (string.IsNullOrEmpty(strcycle))
            {
                rdcycle = 1;
            }
            else
            {
                rdcycle = int.Parse(strcycle);
                if (rdcycle == 0)
                {
                    rdcycle = 1;
                }
            }
            rdtimer = new Lib.SCTimer();
            rdtimer.Interval = rdcycle * 1000;
            rdtimer.Tick += new System.EventHandler(rdtimer_Tick);
            rdsubtimer = new Lib.SCTimer();
            // rdsubtimer sends one request per second regardless of the cycle setting.
            rdsubtimer.Interval = 1000;
            rdsubtimer.Tick += new System.EventHandler(rdsubtimer_Tick);
            rchecktimer = new Lib.SCTimer();
            rchecktimer.Interval = 1000 * 10;
            rchecktimer.Tick += new System.EventHandler(rchecktimer_Tick);
            resvrtimer = new Timer();
            resvrtimer.Interval = 1000 * 1680;
            resvrtimer.Tick += new EventHandler(resvrtimer_Tick);
            // Only resvrtimer starts here; rdtimer starts in iniSubmitVar and rchecktimer after
            // login.
            resvrtimer.Start();
        }

        /// <summary>
        /// Starts the OPC server under the fixed class id and name and registers VarWriteCallback
        /// for client writes; resvrtimer_Tick calls it again after stopping the server.
        /// </summary>
        public void iniserver()
        {
            opcServer = new OPCSvrWapper();
            opcServer.CLSIDServer = CLSId;
            opcServer.ServerName = "EdgeBox.OPC.DA";
            opcServer.StartOPCServer();
            WriteCallback = new WriteNotificationDelegate(VarWriteCallback);
            opcServer.EnableWriteNotification(WriteCallback, false);
        }

        /// <summary>
        /// Builds the project and device tree from the locally selected projects and shows the
        /// variables of the first device row, which also becomes currentdev.
        /// </summary>
        private void initree()
        {
            tv_node.FullRowSelect = true;
            tv_node.Indent = 20;
            tv_node.ItemHeight = 20;
            tv_node.LabelEdit = false;
            tv_node.Scrollable = true;
            tv_node.ShowPlusMinus = true;
            tv_node.ShowRootLines = true;
            DataTable proj_dt = SelectProjBLL.GetSelProjList();
            List<string> projs = new List<string>();
            foreach (DataRow pdr in proj_dt.Rows)
            {
                string projid = pdr["proj_id"].ToString();
                projs.Add(projid);
            }
            DataTable dt = DevInfoBLL.GetDevInfoListByList(projs);
            List<string> proj_names = new List<string>();
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                txt_taggroup.Text = dr["proj_name"].ToString() + "." + dr["name"].ToString();
                // The first row of the device table decides which device is shown initially and
                // which group text is pre-filled.
                string dev_id = dt.Rows[0]["vbox_id"].ToString();
                currentdev = dev_id;

                // Collects distinct project names in order of first appearance; each becomes one
                // parent node.
                foreach (DataRow pdr in dt.Rows)
                {
                    string projname = pdr["proj_name"].ToString();
                    if (!proj_names.Contains(projname))
                    {
                        proj_names.Add(projname);
                    }
                }
                for (int i = 0; i < proj_names.Count; i++)
                {
                    TreeNode tn_parent = new TreeNode();
                    string projname = proj_names[i];
                    tn_parent.Name = projname;
                    tn_parent.Text = projname;
                    // tn_parent is new and has no children, so the else branch always runs and
                    // BindTreeData fills it.
                    if (tn_parent.Nodes.Count > 0)
                    {
                        if (!tn_parent.Nodes.ContainsKey(projname))
                        {
                            BindTreeData(tn_parent, dt, projname);
                        }
                    }
                    else
                    {
                        BindTreeData(tn_parent, dt, projname);
                    }
                    tv_node.Nodes.Add(tn_parent);
                }
                // iniVarList also calls iniSubmitVar, so loading the tree registers every
                // submitted tag and starts rdtimer.
                iniVarList(dev_id);
            }
            tv_node.ExpandAll();
        }

        /// <summary>
        /// Same tree building as initree but leaves currentdev, the group text and the list alone;
        /// btnSubmitVars_Click uses it to refresh the device icons after a submit.
        /// </summary>
        private void iniSubtree()
        {
            tv_node.FullRowSelect = true;
            tv_node.Indent = 20;
            tv_node.ItemHeight = 20;
            tv_node.LabelEdit = false;
            tv_node.Scrollable = true;
            tv_node.ShowPlusMinus = true;
            tv_node.ShowRootLines = true;
            DataTable proj_dt = SelectProjBLL.GetSelProjList();
            List<string> projs = new List<string>();
            foreach (DataRow pdr in proj_dt.Rows)
            {
                string projid = pdr["proj_id"].ToString();
                projs.Add(projid);
            }
            DataTable dt = DevInfoBLL.GetDevInfoListByList(projs);
            List<string> proj_names = new List<string>();
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow pdr in dt.Rows)
                {
                    string projname = pdr["proj_name"].ToString();
                    if (!proj_names.Contains(projname))
                    {
                        proj_names.Add(projname);
                    }
                }
                for (int i = 0; i < proj_names.Count; i++)
                {
                    TreeNode tn_parent = new TreeNode();
                    string projname = proj_names[i];
                    tn_parent.Name = projname;
                    tn_parent.Text = projname;
                    if (tn_parent.Nodes.Count > 0)
                    {
                        if (!tn_parent.Nodes.ContainsKey(projname))
                        {
                            BindTreeData(tn_parent, dt, projname);
                        }
                    }
                    else
                    {
                        BindTreeData(tn_parent, dt, projname);
                    }
                    tv_node.Nodes.Add(tn_parent);
                }
            }
            tv_node.ExpandAll();
        }

        /// <summary>
        /// Fills lv_variate with every variable of the device, records each row in v_info and
        /// re-checks the ones already submitted, then registers the OPC tags through iniSubmitVar.
        /// </summary>
        private void iniVarList(string devid)
        {
            if (devid != "")
            {
                DataTable dt = VariantsBLL.GetVarListByDev(devid);
                lv_variate.Items.Clear();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string var_id = dt.Rows[i]["var_id"].ToString();
                    string var_name = dt.Rows[i]["var_name"].ToString();
                    string var_type = dt.Rows[i]["var_type"].ToString();
                    ListViewItem Alvi = new ListViewItem(new string[] { (i + 1).ToString(), var_id, var_name, "--", var_type, "bad" })
                    {
                        UseItemStyleForSubItems = false
                    };
                    VLAdditem(Alvi);
                    VInfo vf = new VInfo();
                    vf.Vid = var_id;
                    vf.Lvi = Alvi;
                    vf.value = "--";
                    vf.quality = "bad";
                    // Dictionary.Add throws on a var_id already present, so v_info must not
                    // already hold this device's ids when this runs.
                    v_info.Add(var_id, vf);
                }

                DataTable dtn = QueryVarsBLL.GetQueryVarListDev(devid);
                if (dtn.Rows.Count == 0)
                {
                    // No submitted variables for this device only changes the status text; the
                    // rest of the method still runs.
                    CommstateText("请选择变量并提交");
                }
                for (int i = 0; i < dtn.Rows.Count; i++)
                {
                    string vid = dtn.Rows[i]["var_id"].ToString();
                    VInfo vinfo = v_info[vid];
                    if (vinfo != null)
                    {
                        SetListViewCheckItem(vinfo.Lvi, true);
                    }
                }
            }
            // Runs even when devid is empty, so tag registration and rdtimer do not depend on a
            // device being shown.
            iniSubmitVar();
        }

        /// <summary>
        /// Registers one OPC tag for every variable in the query table across all devices and
        /// rebuilds rtvarlist; callers delete the old tags and clear uTaglist and TagInfolist first
        /// so names are not registered twice.
        /// </summary>
        private void iniSubmitVar()
        {
            // rtvarlist is emptied first, so if the table holds nothing the timers send nothing.
            rtvarlist = new List<string>();
            DataTable dt = QueryVarsBLL.GetQueryVarDev();
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    string dev_id = dr["dev_id"].ToString();
                    DataTable dvar = QueryVarsBLL.GetQueryVarListDev(dev_id);
                    for (int i = 0; i < dvar.Rows.Count; i++)
                    {
                        var v_id = dvar.Rows[i]["var_id"].ToString();
                        // tagid "devid:varid" is the key MessageReceived builds from incoming data
                        // to find this tag.
                        string id = dev_id + ":" + v_id;
                        string groupname = dvar.Rows[i]["tag_groupname"].ToString();
                        // Only a boxed bool true counts as grouped; DBNull or a value of any other
                        // type, such as an integer, gives false.
                        bool isgroup = dvar.Rows[i]["isgroup"] as bool? == true;
                        VarVo vartab = VariantsBLL.GetVarInfoById(dev_id, v_id);
                        string varname;
                        if (isgroup)
                        {
                            // Grouped tags are named "group.var", e.g. group "Line1.Box" and
                            // variable "Temp" give "Line1.Box.Temp"; ungrouped ones get the "0."
                            // prefix, which VarWriteCallback recognises.
                            varname = groupname + "." + vartab.name;
                        }
                        else
                        {
                            varname = "0." + vartab.name;
                        }
                        TagQuality itemstatus = TagQuality.OPC_QUALITY_BAD;
                        object o;
                        // The initial value gives the tag its data type; int8 and uint8 start as
                        // 16-bit zeroes, unknown type names as int.
                        switch (vartab.date_type)
                        {
                            case "bool":
                                o = false;
                                break;

                            case "int8":
                                o = (short)0;
                                break;

                            case "uint8":
                                o = (ushort)0;
                                break;

                            case "int16":
                                o = (short)0;
                                break;

                            case "uint16":
                                o = (ushort)0;
                                break;

                            case "int32":
                                o = 0;
                                break;

                            case "uint32":
                                o = 0u;
                                break;

                            case "int64":
                                o = 0L;
                                break;

                            case "uint64":
                                o = 0UL;
                                break;

                            case "float32":
                                o = 0f;
                                break;

                            case "double":
                                o = 0d;
                                break;

                            default:
                                o = 0;
                                break;
                        }
                        // The tag starts with BAD quality and a type-specific zero until the first
                        // value arrives through MessageReceived.
                        opcServer.AddTag(varname, o, varname, itemstatus, vartab.iswriteable);
                        uTaglistAdd(varname);
                        TagInfolistAdd(id, varname, vartab.date_type, varname, itemstatus, vartab.iswriteable);
                    }
                }
                rtvarlist = uTagVarList();
            }
            // Started even when no variables are submitted; rdtimer_Tick then only shows a status
            // message.
            rdtimer.Start();
        }

        /// <summary>
        /// Keeps uTaglist free of duplicate names, so DeleteTag is called once per name.
        /// </summary>
        private void uTaglistAdd(string name)
        {
            if (!uTaglist.Contains(name))
            {
                uTaglist.Add(name);
            }
        }

        /// <summary>
        /// Adds the tag description only if no entry with the same tag name exists; when two
        /// ungrouped devices share a variable name, both produce "0.name" and only the first
        /// device's tagid is kept, so values from the second never reach a tag.
        /// </summary>
        private void TagInfolistAdd(string id, string name, object vtype, string tagdescr, TagQuality quality, bool iswrite)
        {
            VTagInfo tag = new VTagInfo();
            tag.tagid = id;
            tag.tagname = name;
            tag.vtype = vtype;
            tag.tagdescr = tagdescr;
            tag.quality = quality;
            tag.iswriteable = iswrite;
            if (!TagInfolist.Exists(t => t.tagname == name))
            {
                TagInfolist.Add(tag);
            }
        }

        private void lv_variate_Scroll(object sender, System.Windows.Forms.ScrollEventArgs e)
        {
        }

        private delegate void AdditemCallBack(System.Windows.Forms.ListViewItem lvi);

        /// <summary>
        /// Adds the row on the list's own thread; from another thread the call is queued with
        /// BeginInvoke and returns at once, before the row exists.
        /// </summary>
        private void VLAdditem(ListViewItem lvi)
        {
            if (lv_variate.InvokeRequired)
            {
                AdditemCallBack d = new AdditemCallBack(VLAdditem);
                this.lv_variate.BeginInvoke(d, new object[] { lvi });
            }
            else
            {
                if (this.lv_variate.IsDisposed != true)
                {
                    lv_variate.Items.Add(lvi);
                }
            }
        }

        private delegate void SetListViewItemCallBack(System.Windows.Forms.ListViewItem lvi, string text, int index);

        /// <summary>
        /// Sets the text of one cell, with index as the column position (3 value, 5 quality);
        /// off-thread calls are queued asynchronously.
        /// </summary>
        private void SetListViewItem(System.Windows.Forms.ListViewItem lvi, string text, int index)
        {
            if (this.lv_variate.InvokeRequired)
            {
                SetListViewItemCallBack d = new SetListViewItemCallBack(SetListViewItem);
                this.lv_variate.BeginInvoke(d, new object[] { lvi, text, index });
            }
            else
            {
                if (this.lv_variate.IsDisposed != true)
                {
                    lvi.SubItems[index].Text = text;
                }
            }
        }

        private delegate void SetListViewCheckItemCallBack(System.Windows.Forms.ListViewItem lvi, bool check);

        /// <summary>
        /// Sets the check box of a row; like the other setters it does nothing once the list is
        /// disposed.
        /// </summary>
        private void SetListViewCheckItem(System.Windows.Forms.ListViewItem lvi, bool check)
        {
            if (this.lv_variate.InvokeRequired)
            {
                SetListViewCheckItemCallBack d = new SetListViewCheckItemCallBack(SetListViewCheckItem);
                this.lv_variate.BeginInvoke(d, new object[] { lvi, check });
            }
            else
            {
                if (this.lv_variate.IsDisposed != true)
                {
                    lvi.Checked = check;
                }
            }
        }

        private delegate void SetListViewItemColorCallBack(System.Windows.Forms.ListViewItem lvi, System.Drawing.Color c, int index);

        /// <summary>
        /// Colours one cell; this only shows because rows are created with UseItemStyleForSubItems
        /// false.
        /// </summary>
        private void SetListViewItemColor(System.Windows.Forms.ListViewItem lvi, System.Drawing.Color c, int index)
        {
            if (this.lv_variate.InvokeRequired)
            {
                SetListViewItemColorCallBack d = new SetListViewItemColorCallBack(SetListViewItemColor);
                this.lv_variate.BeginInvoke(d, new object[] { lvi, c, index });
            }
            else
            {
                if (this.lv_variate.IsDisposed != true)
                {
                    lvi.SubItems[index].ForeColor = c;
                }
            }
        }

        private delegate void CommTimeDelegate(string text);

        /// <summary>
        /// Uses Invoke, so a call from another thread waits until the label is updated.
        /// </summary>
        private void CommTimeText(string text)
        {
            if (labtime.InvokeRequired)
            {
                CommTimeDelegate d = new CommTimeDelegate(CommTimeText);
                labtime.Invoke(d, new object[] { text });
            }
            else
            {
                labtime.Text = text;
            }
        }

        private delegate void CommStateDelegate(string text);

        /// <summary>
        /// Status line setter used by timers, WebSocket handlers and login code; like CommTimeText
        /// it blocks the calling thread until the UI thread applies the text.
        /// </summary>
        private void CommstateText(string text)
        {
            if (labcommstate.InvokeRequired)
            {
                CommStateDelegate d = new CommStateDelegate(CommstateText);
                labcommstate.Invoke(d, new object[] { text });
            }
            else
            {
                labcommstate.Text = text;
            }
        }

        /// <summary>
        /// Adds a child node for each device row of the given project name to tn.
        /// </summary>
        private void BindTreeData(TreeNode tn, DataTable dtData, string strValue)
        {
            // Single quotes are doubled for the DataTable.Select expression, e.g. project O'Neil
            // becomes proj_name='O''Neil'.
            DataRow[] drParents = dtData.Select(string.Format("proj_name='{0}'", (strValue ?? "").Replace("'", "''")));
            if (drParents.Length > 0)
            {
                foreach (DataRow dr in drParents)
                {
                    TreeNode ctn = new TreeNode();
                    // Image index 2 marks a device that has submitted variables, 1 one without;
                    // index 0 is the default used by project nodes.
                    if (QueryVarsBLL.IsExists(dr["vbox_id"].ToString()))
                    {
                        ctn.ImageIndex = 2;
                        ctn.SelectedImageIndex = 2;
                    }
                    else
                    {
                        ctn.ImageIndex = 1;
                        ctn.SelectedImageIndex = 1;
                    }
                    ctn.Name = dr["proj_name"].ToString();
                    ctn.Tag = dr["vbox_id"].ToString();
                    // Node text is "name(vcount)", e.g. "Pump(12)"; tv_node_NodeMouseClick
                    // recovers the name by cutting at the first "(".
                    ctn.Text = dr["name"].ToString() + "(" + dr["vcount"].ToString() + ")";
                    tn.Nodes.Add(ctn);
                }
            }
        }

        private void tv_node_NodeMouseClick(object sender, System.Windows.Forms.TreeNodeMouseClickEventArgs e)
        {
            // Only device nodes have a parent, so clicks on project nodes are ignored.
            if (e.Node.Parent != null)
            {
                string proj_name = e.Node.Parent.Text;
                if (proj_name != "")
                {
                    string dev_id = e.Node.Tag.ToString();
                    // Clicking the device already shown does nothing, which keeps v_info and the
                    // checks as they are.
                    if (dev_id == currentdev)
                    {
                        return;
                    }
                    else
                    {
                        // v_info is cleared before ReadDevVariants refills it, because
                        // Dictionary.Add would throw on the same ids.
                        v_info.Clear();
                        currentdev = dev_id;
                        string dev_name = e.Node.Text;
                        // "Pump(12)" gives "Pump"; a device name that itself contains "(" is cut
                        // at that earlier position.
                        string dev = dev_name.Substring(0, dev_name.IndexOf("("));
                        strgroup = proj_name + "." + dev;
                        ckb_all.Checked = false;
                        // A device whose submissions are grouped shows its stored group name;
                        // otherwise the default "project.device" is offered.
                        if (QueryVarsBLL.GetIsGroup(currentdev))
                        {
                            txt_taggroup.Text = QueryVarsBLL.GetTagGroupName(currentdev);
                        }
                        else
                        {
                            txt_taggroup.Text = strgroup;
                        }

                        ReadDevVariants(dev_id);
                    }
                }
            }
        }

        private void GetVarList(TreeNode pnode)
        {
            List<string> varlist = new List<string>();
            TreeNodeCollection nodes = pnode.Nodes;
            if (nodes.Count > 0)
            {
                foreach (TreeNode tn in nodes)
                {
                    varlist.Add(tn.Text);
                }
            }
        }

        /// <summary>
        /// Every 28 minutes deletes all tags, stops and recreates the OPC server, then registers
        /// the tags again from the query table; iniSubmitVar restarts rdtimer, which in turn
        /// restarts rdsubtimer.
        /// </summary>
        private void resvrtimer_Tick(object sender, EventArgs e)
        {
            rdtimer.Stop();
            rdsubtimer.Stop();
            if (uTaglist.Count > 0)
            {
                for (int i = 0; i < uTaglist.Count; i++)
                {
                    opcServer.DeleteTag(uTaglist[i]);
                }
            }
            uTaglist.Clear();
            TagInfolist.Clear();
            rtvarlist.Clear();
            opcServer.StopOPCServer();
            // The one second wait pumps messages, so UI events and other timer ticks can run
            // during the restart.
            TDelay(1000);
            iniserver();
            iniSubmitVar();
        }

        private void AutoLogin(string uname, string upwd)
        {
        }

        /// <summary>
        /// Builds the request messages from the query table: none for 0 rows, one message for all
        /// devices below BatchSize rows, and per-device chunks of BatchSize ids otherwise.
        /// </summary>
        private List<string> uTagVarList()
        {
            List<string> listVarIds = new List<string>();
            if (QueryVarsBLL.GetQueryVarCount() == 0)
            {
                return listVarIds;
            }
            else if (QueryVarsBLL.GetQueryVarCount() > 0 && QueryVarsBLL.GetQueryVarCount() < BatchSize)
            {
                // Under 500 submitted variables in total, a single message built by uTagVarIds
                // covers every device at once.
                listVarIds.Add(uTagVarIds());
            }
            else
            {
                var dtDev = QueryVarsBLL.GetQueryVarDev();
                foreach (DataRow drow in dtDev.Rows)
                {
                    string devId = drow["dev_id"]?.ToString();
                    if (string.IsNullOrEmpty(devId)) continue;
                    var dtVar = QueryVarsBLL.GetQueryVarListDev(devId);
                    if (dtVar.Rows == null || dtVar.Rows.Count == 0) continue;
                    List<string> lstVar = new List<string>();
                    foreach (DataRow dr in dtVar.Rows)
                    {
                        var vid = dr["var_id"]?.ToString();
                        if (!string.IsNullOrEmpty(vid)) lstVar.Add(vid);
                    }
                    // Chunks per device, e.g. a device with 1200 ids gives three messages of 500,
                    // 500 and 200; a device with 30 ids still gets its own message.
                    for (int i = 0; i < lstVar.Count; i += BatchSize)
                    {
                        var subList = lstVar.Skip(i).Take(BatchSize).ToList();
                        // Produces {"devId":[id1,id2]}; ids are written bare, not quoted.
                        var json = "{\"" + devId + "\":[" + string.Join(",", subList) + "]}";
                        listVarIds.Add(json);
                    }
                }
            }
            return listVarIds;
        }

        /// <summary>
        /// Builds one JSON object holding every device's submitted ids, e.g. {"A":[1,2],"B":[3]};
        /// returns an empty string when the query table has no devices.
        /// </summary>
        private string uTagVarIds()
        {
            string strjson = "";
            DataTable dt = QueryVarsBLL.GetQueryVarDev();
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    string dev_id = dr["dev_id"].ToString();
                    DataTable dvar = QueryVarsBLL.GetQueryVarListDev(dev_id);
                    string idstr = "\"" + dev_id + "\":[";
                    for (int i = 0; i < dvar.Rows.Count; i++)
                    {
                        var v_id = dvar.Rows[i]["var_id"].ToString();
                        idstr = idstr + v_id + ",";
                    }
                    // A device without rows gives "A":[] because TrimEnd finds no comma after the
                    // "[".
                    idstr = idstr.TrimEnd(new char[] { ',' }) + "]";
                    strjson = strjson + idstr + ",";
                }
                strjson = "{" + strjson.TrimEnd(new char[] { ',' }) + "}";
            }
            return strjson;
        }

        /// <summary>
        /// Each cycle only starts the sender timer and updates the status; it does nothing without
        /// a token.
        /// </summary>
        private void rdtimer_Tick(object sender, System.EventArgs e)
        {
            if (!string.IsNullOrEmpty(utoken))
            {
                if (rtvarlist.Count > 0)
                {
                    rdsubtimer.Start();
                    CommstateText(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 正在查询变量值...");
                }
                else
                {
                    CommstateText(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 请选择变量并提交");
                }
            }
        }

        /// <summary>
        /// Sends one message per one second tick; with 3 messages ticks send indexes 0, 1 and 2,
        /// and the fourth tick stops the timer and resets SendIndex to 0 for the next cycle.
        /// </summary>
        private void rdsubtimer_Tick(object sender, System.EventArgs e)
        {
            if (!string.IsNullOrEmpty(utoken))
            {
                // The WebSocket URL combines Host with the current token as a query parameter, so
                // a token refreshed by RestartLogin is used on the next send.
                string subPath = "wss://" + Host + "/ws/v1/websocket?token=" + utoken;
                if (rtvarlist.Count > 0)
                {
                    if (SendIndex < rtvarlist.Count)
                    {
                        SendMessage(subPath, rtvarlist[SendIndex]);
                        SendIndex++;
                    }
                    else
                    {
                        rdsubtimer.Stop();
                        SendIndex = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Waits the given time while calling Application.DoEvents, so the window keeps responding
        /// and queued events run inside this call.
        /// </summary>
        public void TDelay(int milliseconds)
        {
            int startTime = System.Environment.TickCount;
            while (Math.Abs(System.Environment.TickCount - startTime) < milliseconds)
            {
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Logs in with the typed credentials, stores the token and both forms of the password,
        /// starts the token check and opens project selection.
        /// </summary>
        private void lbLogon_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            if (!string.IsNullOrEmpty(txb_uname.Text) && !string.IsNullOrEmpty(txb_password.Text))
            {
                string username = txb_uname.Text;
                string password = txb_password.Text;
                // The password is sent AES-encrypted; this encrypted form is what RestartLogin
                // later reuses as key_secret.
                string pwdmi = Encryption.AESEncryptECB(password);
                string str_url = ApiUrl + "/origin-api/oauth/token/login";
                Dictionary<string, string> dict = new Dictionary<string, string>();
                dict.Add("key_id", username);
                dict.Add("key_secret", pwdmi);
                dict.Add("grant_type", "password_encrypt");
                dict.Add("client_id", "YOUR_CLIENT_ID");
                dict.Add("client_secret", "YOUR_CLIENT_SECRET");
                string strjson = StringHelper.DictionaryToJson(dict);
                string result = XHttpRequest.Post(str_url, strjson);
                if (!string.IsNullOrEmpty(result))
                {
                    result = result.Replace("\\u000d\\u000a", "");
                    string res_info = result.Replace("\\", "").Trim(new char[] { '"' });
                    RespObj resp = JsonConvert.DeserializeObject<RespObj>(res_info);
                    if (resp.success)
                    {
                        TokenVo data = JsonConvert.DeserializeObject<TokenVo>(resp.data.ToString());
                        utoken = data.token;
                        ts_regOPC.Enabled = false;
                        // Saving the user name in the INI file is one of the two conditions
                        // FrmOPC_Load checks before restoring the tree.
                        OperatINI.WriteIniData("Account", "Uname", username, ConfigFilePath);
                        txb_uname.Enabled = false;
                        txb_password.Enabled = false;
                        lbLogon.Enabled = false;
                        CacheHelper.Add("opc-uname", username);
                        CacheHelper.Add("opc-usecret", pwdmi);
                        CacheHelper.Add("opc-token", utoken, data.expire);
                        UserBLL.SetUData("user-token", utoken);
                        UserBLL.SetUData("uname", username);
                        // The plain password is stored next to the encrypted one, and FrmOPC_Shown
                        // puts it back into the password box.
                        UserBLL.SetUData("password", password);
                        UserBLL.SetUData("userecret", pwdmi);
                        rchecktimer.Start();
                        // SelectBox opens a modal dialog and then loads devices and variables, so
                        // this click handler returns only after that finishes.
                        if (utoken != "")
                        {
                            SelectBox(utoken);
                        }
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(resp.msg.ToString(), "提示");
                    }
                }
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("请输入用户名和密码！", "提示");
            }
        }

        /// <summary>
        /// Stops all periodic work, removes every OPC tag and empties every local table, so the
        /// next login starts from nothing.
        /// </summary>
        private void lbLogout_LinkClicked(object sender, System.EventArgs e)
        {
            txb_uname.Enabled = true;
            txb_password.Enabled = true;
            lbLogon.Enabled = true;
            rdtimer.Stop();
            rdsubtimer.Stop();
            rchecktimer.Stop();
            // Tags are deleted from the server before uTaglist is cleared, since the list is the
            // only record of their names.
            if (uTaglist.Count > 0)
            {
                for (int i = 0; i < uTaglist.Count; i++)
                {
                    opcServer.DeleteTag(uTaglist[i]);
                }
            }
            CommstateText("");
            txt_taggroup.Text = "";
            tv_node.Nodes.Clear();
            lv_variate.Items.Clear();
            v_info.Clear();
            uTaglist.Clear();
            TagInfolist.Clear();
            // Deleting the user table removes the stored token and passwords, so FrmOPC_Shown
            // finds no login at the next start.
            UserBLL.DelUserAll();
            ProjBLL.DelProjAll();
            SelectProjBLL.DelSelProjAll();
            DevInfoBLL.DelDevInfoAll();
            VariantsBLL.DelVarAll();
            QueryVarsBLL.DelQVarAll();
        }

        private void ckb_all_CheckedChanged(object sender, System.EventArgs e)
        {
            // Checking the box checks every row.
            if (ckb_all.Checked)
            {
                foreach (ListViewItem lvi in lv_variate.Items)
                {
                    lvi.Checked = true;
                }
            }
            else
            {
                // Unchecking inverts each row instead of clearing it, so all-checked rows become
                // unchecked while a mixed list gets flipped.
                foreach (ListViewItem lvi in lv_variate.Items)
                {
                    lvi.Checked = !lvi.Checked;
                }
            }
        }

        /// <summary>
        /// Replaces the current device's submitted variables with the checked rows and re-registers
        /// all OPC tags; other devices keep their submissions because only this device's rows are
        /// deleted.
        /// </summary>
        private void btnSubmitVars_Click(object sender, System.EventArgs e)
        {
            List<string> checkedVars = new List<string>();
            if (currentdev != "")
            {
                string projid = DevInfoBLL.GetProjID(currentdev);
                if (lv_variate.CheckedItems.Count > 0)
                {
                    foreach (ListViewItem chklv in lv_variate.CheckedItems)
                    {
                        // Reads var_id from the hidden column 1.
                        string id = chklv.SubItems[1].Text;
                        checkedVars.Add(id);
                    }
                }
                // Timers are stopped first so no send or update runs while tags are being removed
                // and rebuilt.
                rdtimer.Stop();
                rdsubtimer.Stop();
                // Resets every shown row to "--" and "bad" in black, since the new subscription
                // has no values yet.
                foreach (KeyValuePair<string, VInfo> item in this.v_info)
                {
                    VInfo vinfo = item.Value;
                    if (vinfo != null)
                    {
                        vinfo.value = "--";
                        vinfo.reftime = "--";
                        vinfo.quality = "bad";
                        SetListViewItem(vinfo.Lvi, vinfo.value, 3);
                        SetListViewItemColor(vinfo.Lvi, Color.Black, 3);
                        SetListViewItem(vinfo.Lvi, vinfo.quality, 5);
                        SetListViewItemColor(vinfo.Lvi, Color.Black, 5);
                    }
                }

                // All tags of every device are deleted because iniSubmitVar re-registers the whole
                // query table, not just this device.
                if (uTaglist.Count > 0)
                {
                    for (int i = 0; i < uTaglist.Count; i++)
                    {
                        opcServer.DeleteTag(uTaglist[i]);
                    }
                }
                uTaglist.Clear();
                TagInfolist.Clear();
                // With nothing checked this removes the device's subscription, and no rows are
                // inserted below.
                QueryVarsBLL.DelQVarByDev(currentdev);
                List<Dictionary<string, object>> lst = new List<Dictionary<string, object>>();
                string groupname = txt_taggroup.Text;
                for (int i = 0; i < checkedVars.Count; i++)
                {
                    string vid = checkedVars[i];
                    string tagname = VariantsBLL.GetVarInfoById(currentdev, vid).name;
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    dict["proj_id"] = projid;
                    dict["dev_id"] = currentdev;
                    dict["var_id"] = vid;
                    dict["var_tag"] = tagname;
                    dict["tag_groupname"] = groupname;
                    // Each submitted row records the text in txt_taggroup and is marked grouped,
                    // so its tag is named "group.var".
                    dict["isgroup"] = true;
                    lst.Add(dict);
                }
                if (lst.Count > 0)
                {
                    QueryVarsBLL.BatchAdd(lst);
                    lst.Clear();
                }
                iniSubmitVar();
                // The tree is rebuilt so the device icon reflects whether it now has submitted
                // variables.
                tv_node.Nodes.Clear();
                iniSubtree();
                System.Windows.Forms.MessageBox.Show("提交成功", "提示");
            }
        }

        /// <summary>
        /// Called by the OPC server when a client writes a tag; it maps the tag back to project,
        /// device and variable, posts the value to the service and answers with ResultCode.
        /// </summary>
        public void VarWriteCallback(uint hItem, ref object Value, ref uint ResultCode)
        {
            // ResultCode stays 0 unless the tag is found, maps to a query row and the variable is
            // writeable.
            ResultCode = 0;
            TagInfo tif = opcServer.TagList.FindTagByHandle(hItem);
            if (tif != null)
            {
                string varname = tif.TagName;
                string groupname = StringHelper.GetBeforeName(varname);
                string tname = StringHelper.GetLastName(varname);
                string firstname = StringHelper.GetFirstName(varname);

                QueryVarVo varvo;
                // A first name part of "0" marks ungrouped tags, which are looked up by variable
                // name alone; grouped tags also need the group name to tell devices apart.
                if (firstname == "0")
                {
                    varvo = QueryVarsBLL.GetQueryVarByTag(tname);
                }
                else
                {
                    varvo = QueryVarsBLL.GetQueryVarByTag(tname, groupname);
                }

                if (varvo != null)
                {
                    string projid = varvo.proj_id;
                    string devid = varvo.dev_id;
                    string vid = varvo.var_id;
                    VarVo variant = VariantsBLL.GetVarInfoById(devid, vid);
                    if (variant.iswriteable)
                    {
                        string val;
                        // Bool values are converted with StringHelper.BoolToStr; every other type
                        // is sent as its ToString text.
                        if (variant.date_type == "bool")
                        {
                            val = StringHelper.BoolToStr((bool)Value);
                        }
                        else
                        {
                            val = Value.ToString();
                        }
                        SetVarPara(projid, devid, vid, val);
                        // ResultCode becomes 1 and the tag takes the written value with GOOD
                        // quality once the request has been made, whatever SetVarPara returned.
                        ResultCode = 1;
                        opcServer.UpdateTag(varname, Value, TagQuality.OPC_QUALITY_GOOD);
                    }
                }
            }
        }

        /// <summary>
        /// Posts one variable value to the service and returns true only when the reply reports
        /// success; any empty argument or missing token returns false without a request.
        /// </summary>
        public bool SetVarPara(string projid, string devid, string vid, string value)
        {
            bool ret = false;
            if (!string.IsNullOrEmpty(utoken) && !string.IsNullOrEmpty(projid) && !string.IsNullOrEmpty(devid) && !string.IsNullOrEmpty(vid) && !string.IsNullOrEmpty(value))
            {
                Dictionary<string, string> pardict = new Dictionary<string, string>();
                pardict.Add("tag_id", vid);
                pardict.Add("tag_v", value);
                string paramjson = StringHelper.DictionaryToJson(pardict);
                Dictionary<string, dynamic> rqdict = new Dictionary<string, dynamic>();
                rqdict.Add("project_id", projid);
                rqdict.Add("vbox_id", devid);
                // params holds a text that is a one-element JSON array of {"tag_id", "tag_v"}.
                rqdict.Add("params", "[" + paramjson + "]");
                string jsonrq = StringHelper.DictionaryToJson(rqdict);
                Hashtable header = new Hashtable();
                header.Add("Authorization", "Bearer " + utoken);
                string apiurl = ApiUrl + "/origin-api/business/gateway/variant/writeVariantValue";
                // Exceptions from the request or parsing are swallowed and leave ret false.
                try
                {
                    string result = XHttpRequest.Post(apiurl, jsonrq, header);
                    if (!string.IsNullOrEmpty(result))
                    {
                        result = result.Replace("\\u000d\\u000a", "");
                        string res_info = result.Replace("\\", "").Trim(new char[] { '"' });
                        RespObj resp = JsonConvert.DeserializeObject<RespObj>(res_info);
                        if (resp.success)
                        {
                            ret = true;
                        }
                    }
                    pardict.Clear();
                    rqdict.Clear();
                }
                catch
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// Refills the list from the local variable table, filtered by the search text when it is
        /// non-empty, then re-checks the submitted variables of the current device.
        /// </summary>
        private void btnSearch_Click(object sender, System.EventArgs e)
        {
            string keyword = txt_search.Text;
            string devid = this.currentdev;
            DataTable dt;
            if (!string.IsNullOrEmpty(keyword))
            {
                dt = VariantsBLL.GetVarListByWhere(devid, keyword);
                lv_variate.Items.Clear();
                // v_info is cleared only when the query returned rows; with no rows the list is
                // empty but the old entries stay.
                if (dt.Rows.Count > 0)
                {
                    v_info.Clear();
                }
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string var_id = dt.Rows[i]["var_id"].ToString();
                    string var_name = dt.Rows[i]["var_name"].ToString();
                    string var_type = dt.Rows[i]["var_type"].ToString();
                    ListViewItem Alvi = new ListViewItem(new string[] { (i + 1).ToString(), var_id, var_name, "--", var_type, "bad" })
                    {
                        UseItemStyleForSubItems = false
                    };
                    VLAdditem(Alvi);
                    VInfo vf = new VInfo();
                    vf.Vid = var_id;
                    vf.Lvi = Alvi;
                    vf.value = "--";
                    vf.reftime = "--";
                    vf.quality = "bad";
                    v_info.Add(var_id, vf);
                }

                DataTable dtn = QueryVarsBLL.GetQueryVarListDev(devid);
                for (int i = 0; i < dtn.Rows.Count; i++)
                {
                    string vid = dtn.Rows[i]["var_id"].ToString();
                    // A submitted variable that is not in the filtered result throws
                    // KeyNotFoundException, which the empty catch skips.
                    try
                    {
                        VInfo vinfo = v_info[vid];
                        if (vinfo != null)
                        {
                            SetListViewCheckItem(vinfo.Lvi, true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else
            {
                dt = VariantsBLL.GetVarListByDev(devid);
                lv_variate.Items.Clear();
                if (dt.Rows.Count > 0)
                {
                    v_info.Clear();
                }
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string var_id = dt.Rows[i]["var_id"].ToString();
                    string var_name = dt.Rows[i]["var_name"].ToString();
                    string var_type = dt.Rows[i]["var_type"].ToString();
                    ListViewItem Alvi = new ListViewItem(new string[] { (i + 1).ToString(), var_id, var_name, "--", var_type, "bad" })
                    {
                        UseItemStyleForSubItems = false
                    };
                    VLAdditem(Alvi);
                    VInfo vf = new VInfo();
                    vf.Vid = var_id;
                    vf.Lvi = Alvi;
                    vf.value = "--";
                    vf.reftime = "--";
                    vf.quality = "bad";
                    v_info.Add(var_id, vf);
                }

                DataTable dto = QueryVarsBLL.GetQueryVarListDev(devid);
                for (int i = 0; i < dto.Rows.Count; i++)
                {
                    string vid = dto.Rows[i]["var_id"].ToString();
                    VInfo vinfo = v_info[vid];
                    if (vinfo != null)
                    {
                        SetListViewCheckItem(vinfo.Lvi, true);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the project selection dialog with the token and, on OK, stores the chosen project
        /// ids and loads their devices and variables.
        /// </summary>
        public void SelectBox(string token)
        {
            FrmSelBox psform = new FrmSelBox();
            psform.utoken = token;
            psform.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            if (psform.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string projs = psform.plist;
                // A comma-separated list replaces the stored selection; a single id is added
                // without clearing earlier entries.
                if (projs.Contains(","))
                {
                    string[] str_prolist = projs.Split(new char[] { ',' });
                    SelectProjBLL.DelSelProjAll();
                    for (int i = 0; i < str_prolist.Length; i++)
                    {
                        SelectProjBLL.Add(str_prolist[i]);
                    }
                }
                else
                {
                    SelectProjBLL.Add(projs);
                }
                CommstateText("请选择变量");
                LoadBox(projs);
            }
        }

        /// <summary>
        /// Fetches the devices of the selected projects, caches their variables and devices
        /// locally, and rebuilds the tree and list from them.
        /// </summary>
        public void LoadBox(string selproj)
        {
            if (!string.IsNullOrEmpty(selproj))
            {
                Dictionary<string, dynamic> rqdict = new Dictionary<string, dynamic>();
                string[] projids = selproj.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                rqdict.Add("resource_ids", projids);
                rqdict.Add("resource_type", "project");
                string jsonrq = StringHelper.DictionaryToJson(rqdict);
                Hashtable header = new Hashtable();
                header.Add("Authorization", "Bearer " + utoken);
                string apiurl = ApiUrl + "/origin-api/business/gateway/box/getVboxList";
                string result = XHttpRequest.Post(apiurl, jsonrq, header);
                if (!string.IsNullOrEmpty(result))
                {
                    result = result.Replace("\\u000d\\u000a", "");
                    string res_info = result.Replace("\\", "").Trim(new char[] { '"' });
                    RespObj resp = JsonConvert.DeserializeObject<RespObj>(res_info);
                    if (resp.success)
                    {
                        // Variables are stored before the device rows are processed so
                        // GetVarCountByDev below counts them for the "(vcount)" in each node.
                        for (int i = 0; i < projids.Length; i++)
                        {
                            LoadVars(utoken, projids[i]);
                        }
                        if (resp.data != null)
                        {
                            List<DevVo> lstDevs = JsonConvert.DeserializeObject<List<DevVo>>(resp.data.ToString());
                            if (lstDevs.Count > 0)
                            {
                                DataTable resdt = ConverHelper.ToDataTable<DevVo>(lstDevs);
                                foreach (DataRow dr in resdt.Rows)
                                {
                                    // Rows with an empty resource_id keep whatever proj_name and
                                    // vcount the conversion gave them.
                                    if (dr["resource_id"].ToString() != "")
                                    {
                                        string projname = ProjBLL.GetProjName(dr["resource_id"].ToString());
                                        dr["proj_name"] = projname;
                                        int count = VariantsBLL.GetVarCountByDev(dr["vbox_id"].ToString());
                                        dr["vcount"] = count;
                                    }
                                }
                                string first = resdt.Rows[0]["vbox_id"].ToString();
                                // The device table is replaced as a whole, so devices of projects
                                // no longer selected disappear.
                                DevInfoBLL.DelDevInfoAll();
                                DevInfoBLL.DevInfoInsert(resdt);
                                Loadtree(resdt);
                                Loadview(resdt, first);
                            }
                        }
                    }
                    else
                    {
                        // An unsuccessful reply marks the token as expired; an empty reply changes
                        // nothing.
                        this.IsTokenExp = true;
                    }
                }
            }
        }

        /// <summary>
        /// Fetches up to 10000 variables of one project in a single page and inserts them into the
        /// local variable table.
        /// </summary>
        public void LoadVars(string token, string projid)
        {
            if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(projid))
            {
                Dictionary<string, dynamic> rqdict = new Dictionary<string, dynamic>();
                rqdict.Add("resource_id", projid);
                rqdict.Add("resource_type", "project");
                rqdict.Add("pagesize", 10000);
                rqdict.Add("pagenum", 1);
                string jsonrq = StringHelper.DictionaryToJson(rqdict);
                Hashtable header = new Hashtable();
                header.Add("Authorization", "Bearer " + token);
                string apiurl = ApiUrl + "/origin-api/business/gateway/variant/getVariantList";
                string result = XHttpRequest.Post(apiurl, jsonrq, header);
                if (!string.IsNullOrEmpty(result))
                {
                    result = result.Replace("\\u000d\\u000a", "");
                    // Unlike the other replies, this one is parsed after removing only the escaped
                    // CR LF pairs, without stripping backslashes or quotes.
                    RespObj resp = JsonConvert.DeserializeObject<RespObj>(result);
                    if (resp.success)
                    {
                        if (resp.data != null)
                        {
                            RespListDataObj respvar = JsonConvert.DeserializeObject<RespListDataObj>(resp.data.ToString());
                            List<VarVo> lstvars = JsonConvert.DeserializeObject<List<VarVo>>(respvar.list.ToString());
                            if (lstvars.Count > 0)
                            {
                                DataTable resdt = ConverHelper.ToDataTable<VarVo>(lstvars);
                                VariantsBLL.DevVarInsert(resdt);
                            }
                        }
                    }
                    else
                    {
                        this.IsTokenExp = true;
                    }
                }
                rqdict.Clear();
            }
        }

        /// <summary>
        /// Shows the variables of the first device right after LoadBox, with every row at "--" and
        /// "bad" and no checks, since nothing is submitted for a fresh selection.
        /// </summary>
        public void Loadview(DataTable dt, string first)
        {
            if (!string.IsNullOrEmpty(utoken))
            {
                if (first != "")
                {
                    DataTable dt2 = VariantsBLL.GetVarListByDev(first);
                    lv_variate.Items.Clear();
                    for (int i = 0; i < dt2.Rows.Count; i++)
                    {
                        string var_id = dt2.Rows[i]["var_id"].ToString();
                        string var_name = dt2.Rows[i]["var_name"].ToString();
                        string var_type = dt2.Rows[i]["var_type"].ToString();
                        ListViewItem Alvi = new ListViewItem(new string[] { (i + 1).ToString(), var_id, var_name, "--", var_type, "bad" })
                        {
                            UseItemStyleForSubItems = false
                        };
                        VLAdditem(Alvi);
                        VInfo vf = new VInfo();
                        vf.Vid = var_id;
                        vf.Lvi = Alvi;
                        vf.value = "--";
                        vf.quality = "bad";
                        v_info.Add(var_id, vf);
                    }
                }
            }
        }

        /// <summary>
        /// Fills lv_variate for one device and checks its submitted variables; unlike iniVarList it
        /// does not re-register tags, and the caller must clear v_info first.
        /// </summary>
        public void ReadDevVariants(string devid)
        {
            if (devid != "")
            {
                lv_variate.Items.Clear();
                DataTable dt = VariantsBLL.GetVarListByDev(devid);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string var_id = dt.Rows[i]["var_id"].ToString();
                    string var_name = dt.Rows[i]["var_name"].ToString();
                    string var_type = dt.Rows[i]["var_type"].ToString();
                    ListViewItem Alvi = new ListViewItem(new string[] { (i + 1).ToString(), var_id, var_name, "--", var_type, "bad" })
                    {
                        UseItemStyleForSubItems = false
                    };
                    VLAdditem(Alvi);
                    VInfo vf = new VInfo();
                    vf.Vid = var_id;
                    vf.Lvi = Alvi;
                    vf.value = "--";
                    vf.quality = "bad";
                    v_info.Add(var_id, vf);
                }

                DataTable dtn = QueryVarsBLL.GetQueryVarListDev(devid);
                for (int i = 0; i < dtn.Rows.Count; i++)
                {
                    string vid = dtn.Rows[i]["var_id"].ToString();
                    VInfo vinfo = v_info[vid];
                    if (vinfo != null)
                    {
                        SetListViewCheckItem(vinfo.Lvi, true);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the tree from the device table returned by LoadBox and makes its first row the
        /// current device.
        /// </summary>
        private void Loadtree(DataTable dt)
        {
            tv_node.FullRowSelect = true;
            tv_node.Indent = 20;
            tv_node.ItemHeight = 20;
            tv_node.LabelEdit = false;
            tv_node.Scrollable = true;
            tv_node.ShowPlusMinus = true;
            tv_node.ShowRootLines = true;
            tv_node.Nodes.Clear();
            List<string> proj_names = new List<string>();
            foreach (DataRow pdr in dt.Rows)
            {
                // Every pass reads row 0, so the group text and currentdev always end up as the
                // first device.
                DataRow dr = dt.Rows[0];
                txt_taggroup.Text = dr["proj_name"].ToString() + "." + dr["name"].ToString();
                currentdev = dt.Rows[0]["vbox_id"].ToString();
                string projname = pdr["proj_name"].ToString();
                if (!proj_names.Contains(projname))
                {
                    proj_names.Add(projname);
                }
            }
            for (int i = 0; i < proj_names.Count; i++)
            {
                TreeNode tn_parent = new TreeNode();
                string projname = proj_names[i];
                tn_parent.Name = projname;
                tn_parent.Text = projname;
                if (tn_parent.Nodes.Count > 0)
                {
                    if (!tn_parent.Nodes.ContainsKey(projname))
                    {
                        BindTreeData(tn_parent, dt, projname);
                    }
                }
                else
                {
                    BindTreeData(tn_parent, dt, projname);
                }
                tv_node.Nodes.Add(tn_parent);
            }
            tv_node.ExpandAll();
            proj_names.Clear();
        }

        private void ts_exit_Click(object sender, System.EventArgs e)
        {
            // Setting formexit before Application.Exit makes FrmOPC_FormClosing clean up and end
            // the process instead of hiding to the tray.
            formexit = true;
            Application.Exit();
        }

        private void ts_about_Click(object sender, System.EventArgs e)
        {
            FrmAbout abform = new FrmAbout();
            abform.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            abform.ShowDialog();
        }

        private void ts_srvconfig_Click(object sender, System.EventArgs e)
        {
            FrmSrvConfig scform = new FrmSrvConfig();
            scform.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            scform.txt_srvadr.Text = OperatINI.ReadIniData("Server", "Host", "", ConfigFilePath);
            if (scform.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string host = scform.txt_srvadr.Text;
                // The new host only takes effect after a restart, because inidb reads Host once at
                // load.
                OperatINI.WriteIniData("Server", "Host", host, ConfigFilePath);
                System.Windows.Forms.MessageBox.Show("配置成功，请关闭软件重启服务！", "消息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// async void, so callers continue before the connection is made and exceptions from the
        /// connect are not returned to them.
        /// </summary>
        private async void WebSocketConnect(string serverUrl)
        {
            await _webSocket.ConnectAsync(serverUrl);
        }

        private async void WebSocketDisconnect()
        {
            if (_webSocket != null)
            {
                await _webSocket.DisconnectAsync();
            }
        }

        /// <summary>
        /// Connects if needed and sends when connected; because the connect is not awaited, a
        /// message in the tick that starts the connection is sent only if the connection is already
        /// up at the second check.
        /// </summary>
        public async void SendMessage(string url, string msg)
        {
            if (!_webSocket.IsConnected)
            {
                WebSocketConnect(url);
            }
            if (!string.IsNullOrEmpty(msg))
            {
                if (_webSocket.IsConnected)
                {
                    await _webSocket.SendAsync(msg);
                }
            }
        }

        /// <summary>
        /// Parses a reply whose Vars object maps each device id to variable ids with value, time
        /// and good flag, then updates both the visible rows and the OPC tags.
        /// </summary>
        private void MessageReceived(string msg)
        {
            var data = JsonConvert.DeserializeObject<RootObject>(msg);
            // Flattens the reply into one entry per device and variable, e.g. {"A":{"7":{...}}}
            // gives DevId "A" and VarId "7"; the good flag becomes "good" or "bad".
            var allData = data.Vars.SelectMany(device => device.Value.ToObject<Dictionary<string, DataItem>>()
                                           .Select(item => new
                                           {
                                               DevId = device.Key,
                                               VarId = item.Key,
                                               Value = item.Value.Value,
                                               Reftime = item.Value.Time,
                                               Quality = item.Value.Good ? "good" : "bad"
                                           }));
            foreach (var item in allData)
            {
                // List rows are updated only while the window is shown and only for the current
                // device; OPC tags below are updated in every case.
                if (IsShow)
                {
                    if (currentdev == item.DevId)
                    {
                        if (v_info.ContainsKey(item.VarId))
                        {
                            VInfo vinfo = v_info[item.VarId];
                            if (vinfo != null)
                            {
                                // An empty value shows as "--" but still takes the reply's time
                                // and quality.
                                if (string.IsNullOrEmpty(item.Value))
                                {
                                    vinfo.value = "--";
                                    vinfo.reftime = item.Reftime;
                                    vinfo.quality = item.Quality;
                                }
                                else
                                {
                                    vinfo.value = item.Value;
                                    vinfo.reftime = item.Reftime;
                                    vinfo.quality = item.Quality;
                                }
                                SetListViewItem(vinfo.Lvi, vinfo.value, 3);
                                SetListViewItem(vinfo.Lvi, vinfo.quality, 5);
                                // Bad values turn value and quality red; good values show blue and
                                // green.
                                if (item.Quality == "bad")
                                {
                                    SetListViewItemColor(vinfo.Lvi, Color.Red, 3);
                                    SetListViewItemColor(vinfo.Lvi, Color.Red, 5);
                                }
                                else
                                {
                                    SetListViewItemColor(vinfo.Lvi, Color.Blue, 3);
                                    SetListViewItemColor(vinfo.Lvi, Color.Green, 5);
                                }
                            }
                        }
                    }
                }
                // Same "devid:varid" key that iniSubmitVar stored in TagInfolist; values for
                // variables that were never submitted find no entry and are dropped.
                string vtagid = item.DevId + ":" + item.VarId;
                var vtagif = TagInfolist.FirstOrDefault(x => x.tagid == vtagid);
                if (vtagif != null)
                {
                    string tagname = vtagif.tagname;
                    string dataType = vtagif.vtype.ToString();
                    if (tagname != "")
                    {
                        object updateval;
                        // An empty value resets the tag to a zero of its type; for bool the string
                        // "false" is used.
                        if (string.IsNullOrEmpty(item.Value))
                        {
                            switch (dataType)
                            {
                                case "bool":
                                    updateval = "false";
                                    break;

                                case "int8":
                                    updateval = (short)0;
                                    break;

                                case "uint8":
                                    updateval = (ushort)0;
                                    break;

                                case "int16":
                                    updateval = (short)0;
                                    break;

                                case "uint16":
                                    updateval = (ushort)0;
                                    break;

                                case "int32":
                                    updateval = 0;
                                    break;

                                case "uint32":
                                    updateval = 0u;
                                    break;

                                case "int64":
                                    updateval = 0L;
                                    break;

                                case "uint64":
                                    updateval = 0UL;
                                    break;

                                case "float32":
                                    updateval = 0f;
                                    break;

                                case "double":
                                    updateval = 0d;
                                    break;

                                default:
                                    updateval = 0;
                                    break;
                            }
                        }
                        else
                        {
                            switch (dataType)
                            {
                                case "bool":
                                    // Any text other than "0" counts as true, e.g. "1" and "true"
                                    // both give true.
                                    updateval = item.Value != "0";
                                    break;

                                case "int8":
                                    updateval = Convert.ToSByte(item.Value);
                                    break;

                                case "uint8":
                                    updateval = Convert.ToByte(item.Value);
                                    break;

                                case "int16":
                                    updateval = Convert.ToInt16(item.Value);
                                    break;

                                case "uint16":
                                    updateval = Convert.ToUInt16(item.Value);
                                    break;

                                case "int32":
                                    updateval = Convert.ToInt32(item.Value);
                                    break;

                                case "uint32":
                                    updateval = Convert.ToUInt32(item.Value);
                                    break;

                                case "int64":
                                    updateval = Convert.ToInt64(item.Value);
                                    break;

                                case "uint64":
                                    updateval = Convert.ToUInt64(item.Value);
                                    break;

                                case "float32":
                                    updateval = float.Parse(item.Value);
                                    break;

                                case "double":
                                    updateval = double.Parse(item.Value);
                                    break;

                                default:
                                    updateval = Convert.ToInt32(item.Value);
                                    break;
                            }
                        }
                        TagQuality itemstatus;
                        if (item.Quality == "bad")
                        {
                            itemstatus = TagQuality.OPC_QUALITY_BAD;
                        }
                        else
                        {
                            itemstatus = TagQuality.OPC_QUALITY_GOOD;
                        }
                        // The tag gets the converted value and the reply's quality, so OPC clients
                        // see BAD for values the service marks as not good.
                        opcServer.UpdateTag(tagname, updateval, itemstatus);
                    }
                }
            }
            // Forces a full garbage collection after every received message.
            GC.Collect();
        }

        /// <summary>
        /// On a WebSocket error, shows the failure, checks the token and logs in again only when
        /// the check reports it expired.
        /// </summary>
        private void OnError(Exception ex)
        {
            CommstateText(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 通讯异常");
            CheckTokenState();
            if (IsTokenExp)
            {
                RestartLogin();
            }
        }

        private void lv_variate_ItemChecked(object sender, System.Windows.Forms.ItemCheckedEventArgs e)
        {
        }

        private void FrmOPC_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // On a real exit the tray icon is removed first, so it does not stay in the
            // notification area after the process is killed.
            if (formexit)
            {
                opcnotify.Visible = false;
                opcnotify.Icon = null;
                opcnotify.Dispose();
                CleanupResources();
                // The process is ended by id rather than left to close on its own.
                Process p = Process.GetProcessById(pid);
                p.Kill();
                return;
            }
            else
            {
                // Any other close request is cancelled and the window hides to the tray; IsShow
                // false stops list updates until it is shown again.
                e.Cancel = true;
                this.Visible = false;
                IsShow = false;
                opcnotify.Visible = true;
                return;
            }
        }

        /// <summary>
        /// Stops and disposes the four timers, starts a WebSocket disconnect, empties the
        /// collections and stops the OPC server, ignoring any exception from that last part.
        /// </summary>
        private void CleanupResources()
        {
            // 停止并销毁所有计时器
            rdtimer.Stop();
            // Timers are disposed before the server stops so no tick can send or update tags
            // during shutdown.
            rdtimer.Dispose();

            rdsubtimer.Stop();
            rdsubtimer.Dispose();

            rchecktimer.Stop();
            rchecktimer.Dispose();

            resvrtimer.Stop();
            resvrtimer.Dispose();

            // 断开WebSocket连接
            if (_webSocket.IsConnected)
            {
                // Starts an asynchronous disconnect that this method does not wait for.
                WebSocketDisconnect();
            }

            // 清理数据集合
            v_info.Clear();
            uTaglist.Clear();
            TagInfolist.Clear();

            // 停止并释放OPC服务器资源
            try
            {
                if (uTaglist.Count > 0)
                {
                    for (int i = 0; i < uTaglist.Count; i++)
                    {
                        opcServer.DeleteTag(uTaglist[i]);
                    }
                }

                // 停止OPC服务器
                opcServer.StopOPCServer();
            }
            catch (Exception)
            {
            }
        }

        private void opcnotify_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Showing the window again sets IsShow so MessageReceived resumes updating the rows.
            this.Visible = true;
            IsShow = true;
            this.WindowState = System.Windows.Forms.FormWindowState.Normal;
        }

        private void tsm_show_Click(object sender, System.EventArgs e)
        {
            this.Visible = true;
            IsShow = true;
            this.WindowState = System.Windows.Forms.FormWindowState.Normal;
        }

        private void tsm_about_Click(object sender, System.EventArgs e)
        {
            FrmAbout abform = new FrmAbout();
            abform.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            abform.ShowDialog();
        }

        private void ts_login_Click(object sender, System.EventArgs e)
        {
        }

        private void tsm_exit_Click(object sender, System.EventArgs e)
        {
            formexit = true;
            Application.Exit();
        }

        /// <summary>
        /// Minimizing stops list updates and restoring to normal resumes them; a maximized window
        /// leaves IsShow as it was.
        /// </summary>
        private void Form_SizeChanged(object sender, System.EventArgs e)
        {
            if (this.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            {
                IsShow = false;
            }
            else if (this.WindowState == System.Windows.Forms.FormWindowState.Normal)
            {
                IsShow = true;
            }
        }

        /// <summary>
        /// Stores the text in txt_taggroup as the group of the current device's submitted variables
        /// and re-registers every tag, so this device's tags appear under new names.
        /// </summary>
        private void btn_SetGroup_Click(object sender, System.EventArgs e)
        {
            rdtimer.Stop();
            rdsubtimer.Stop();
            if (uTaglist.Count > 0)
            {
                for (int i = 0; i < uTaglist.Count; i++)
                {
                    opcServer.DeleteTag(uTaglist[i]);
                }
            }
            uTaglist.Clear();
            TagInfolist.Clear();
            string groupname = txt_taggroup.Text;
            if (!string.IsNullOrEmpty(currentdev))
            {
                // Without a current device the group is not changed, but the tags are still
                // deleted and registered again.
                QueryVarsBLL.UpdateTagGroup(groupname, currentdev);
            }
            iniSubmitVar();
            System.Windows.Forms.MessageBox.Show("设置分组完成", "提示");
        }

        private void btn_CancelGroup_Click(object sender, System.EventArgs e)
        {
            // Asks for confirmation because ungrouped tags are named "0.var", so identical
            // variable names on different devices collide.
            DialogResult dr = System.Windows.Forms.MessageBox.Show("如果选中的设备存在相同的变量名称，取消分组可能导致变量名冲突，是否继续？", "警告", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dr == DialogResult.Yes)
            {
                rdtimer.Stop();
                rdsubtimer.Stop();
                if (uTaglist.Count > 0)
                {
                    for (int i = 0; i < uTaglist.Count; i++)
                    {
                        opcServer.DeleteTag(uTaglist[i]);
                    }
                }
                uTaglist.Clear();
                TagInfolist.Clear();
                if (!string.IsNullOrEmpty(currentdev))
                {
                    // After UpdateIsGroup changes the device's rows, rows with isgroup false are
                    // registered with the "0." prefix by iniSubmitVar.
                    QueryVarsBLL.UpdateIsGroup(currentdev);
                }
                iniSubmitVar();
            }
        }

        /// <summary>
        /// Lets only letters, digits, '.' and control keys into the group name, since it becomes
        /// the prefix of OPC tag names.
        /// </summary>
        private void txt_taggroup_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            if ((!char.IsControl(e.KeyChar)) && (!char.IsDigit(e.KeyChar)) && (!char.IsLetter(e.KeyChar)) && (e.KeyChar != '.') && (e.KeyChar != '\b'))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Registers the server for COM activation: the ProgID key points to the braced class id,
        /// and the class id's LocalServer32 key points to this executable; writing under
        /// HKEY_CLASSES_ROOT needs sufficient rights.
        /// </summary>
        private void ts_regOPC_Click(object sender, System.EventArgs e)
        {
            RegistryKey progkey = Registry.ClassesRoot.CreateSubKey(opcServer.ServerName + @"\CLSID");
            progkey.SetValue("", "{" + CLSId + "}");
            progkey.Close();
            RegistryKey clskey = Registry.ClassesRoot.CreateSubKey(@"CLSID\{" + CLSId + @"}\LocalServer32");
            clskey.SetValue("", SoftPath);
            clskey.Close();
            System.Windows.Forms.MessageBox.Show("注册OPC服务成功！", "消息", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void tsm_clearpwd_Click(object sender, System.EventArgs e)
        {
            DialogResult dr = System.Windows.Forms.MessageBox.Show("是否清空已记住的密码？", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dr == DialogResult.Yes)
            {
                // When logged out only the fields and saved user name are cleared; when logged in,
                // logout runs first so stored credentials and tables are removed too.
                if (lbLogon.Enabled)
                {
                    txb_uname.Text = "";
                    txb_password.Text = "";
                    OperatINI.WriteIniData("Account", "Uname", "", ConfigFilePath);
                }
                else
                {
                    lbLogout_LinkClicked(sender, e);
                    txb_uname.Text = "";
                    txb_password.Text = "";
                    OperatINI.WriteIniData("Account", "Uname", "", ConfigFilePath);
                }
            }
        }

        /// <summary>
        /// Scales each top-level control by the ratio of the current form size to the size at load,
        /// e.g. width 1355 to 2710 gives ratio 2 and Left 897 becomes 1794.
        /// </summary>
        private void FrmOPC_Resize(object sender, System.EventArgs e)
        {
            float widthRatio = this.Width / initialWidth;
            float heightRatio = this.Height / initialHeight;

            foreach (System.Windows.Forms.Control control in this.Controls)
            {
                if (controlsInfo.ContainsKey(control))
                {
                    System.Drawing.Rectangle info = controlsInfo[control];
                    control.Left = (int)(info.Left * widthRatio);
                    control.Top = (int)(info.Top * heightRatio);
                    control.Width = (int)(info.Width * widthRatio);
                    control.Height = (int)(info.Height * heightRatio);
                }
            }
        }

        private void tsm_setcycle_Click(object sender, System.EventArgs e)
        {
            FrmSetCycle cform = new FrmSetCycle();
            cform.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            // The new cycle is written to the INI file only; rdtimer keeps its interval until the
            // next start, when inidb reads it.
            cform.txtCyc.Text = OperatINI.ReadIniData("Server", "Cycle", "", ConfigFilePath);
            if (cform.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string cyc = cform.txtCyc.Text;
                OperatINI.WriteIniData("Server", "Cycle", cyc, ConfigFilePath);
                System.Windows.Forms.MessageBox.Show("配置成功，请关闭软件重新启动！", "消息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Adds or removes this executable under the machine-wide Run key and records the choice as
        /// IsAuto in the INI file; writing under HKEY_LOCAL_MACHINE needs administrator rights.
        /// </summary>
        private void tsm_autostart_CheckedChanged(object sender, System.EventArgs e)
        {
            string exeName = System.IO.Path.GetFileName(SoftPath);
            if (tsm_autostart.Checked)
            {
                if (!RegeditHelper.IsAutoStart(exeName))
                {
                    if (!System.IO.File.Exists(SoftPath)) return;
                    RegistryKey regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                    // OpenSubKey returns null when the key does not exist, so the key is created
                    // in that case.
                    if (regkey == null) regkey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");  // 当指定的键不存在时，会返回nul值
                    regkey.SetValue(exeName, SoftPath);
                    regkey.Close();
                    OperatINI.WriteIniData("Account", "IsAuto", "1", ConfigFilePath);
                    System.Windows.Forms.MessageBox.Show("已开启开机自启动！", "消息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                if (RegeditHelper.IsAutoStart(exeName))
                {
                    // CreateSubKey opens the key when it exists, and DeleteValue with false does
                    // not throw when the value is absent.
                    RegistryKey regkey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
                    regkey.DeleteValue(exeName, false);
                    regkey.Close();
                    OperatINI.WriteIniData("Account", "IsAuto", "0", ConfigFilePath);
                    System.Windows.Forms.MessageBox.Show("取消开机自启动！", "消息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer components container, which holds the image list, the tray
            // menu and the tray icon.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built layout: creates the controls, wires the event handlers including Load,
        /// Shown, Resize and FormClosing, and loads the three tree icons whose indexes BindTreeData
        /// uses.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmOPC));
            this.panel4 = new System.Windows.Forms.Panel();
            this.labtime = new System.Windows.Forms.Label();
            this.labVer = new System.Windows.Forms.Label();
            this.labcommstate = new System.Windows.Forms.Label();
            this.ts_help = new System.Windows.Forms.ToolStripMenuItem();
            this.ts_about = new System.Windows.Forms.ToolStripMenuItem();
            this.tsm_srvconfig = new System.Windows.Forms.ToolStripMenuItem();
            this.ts_set = new System.Windows.Forms.ToolStripMenuItem();
            this.tsm_setcycle = new System.Windows.Forms.ToolStripMenuItem();
            this.tsm_clearpwd = new System.Windows.Forms.ToolStripMenuItem();
            this.tsm_autostart = new System.Windows.Forms.ToolStripMenuItem();
            this.ts_exit = new System.Windows.Forms.ToolStripMenuItem();
            this.ts_file = new System.Windows.Forms.ToolStripMenuItem();
            this.ts_regOPC = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.toolStripTextBox2 = new System.Windows.Forms.ToolStripTextBox();
            this.toolStripTextBox1 = new System.Windows.Forms.ToolStripTextBox();
            this.btnSearch = new MetroFramework.Controls.MetroButton();
            this.btnSubmitVars = new MetroFramework.Controls.MetroButton();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.lv_variate = new DorlaLio.Lib.SCListView();
            this.label1 = new System.Windows.Forms.Label();
            this.txt_taggroup = new System.Windows.Forms.TextBox();
            this.txt_search = new System.Windows.Forms.TextBox();
            this.ckb_all = new System.Windows.Forms.CheckBox();
            this.panel3 = new System.Windows.Forms.Panel();
            this.imglist = new System.Windows.Forms.ImageList(this.components);
            this.tv_node = new System.Windows.Forms.TreeView();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.panel2 = new System.Windows.Forms.Panel();
            this.btn_CancelGroup = new MetroFramework.Controls.MetroButton();
            this.btn_SetGroup = new MetroFramework.Controls.MetroButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.labUserName = new System.Windows.Forms.Label();
            this.lbLogon = new System.Windows.Forms.LinkLabel();
            this.metroPanel2 = new MetroFramework.Controls.MetroPanel();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txb_password = new System.Windows.Forms.TextBox();
            this.txb_uname = new System.Windows.Forms.TextBox();
            this.lbLogout = new System.Windows.Forms.LinkLabel();
            this.rbar_menu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsm_show = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsm_about = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.tsm_exit = new System.Windows.Forms.ToolStripMenuItem();
            this.opcnotify = new System.Windows.Forms.NotifyIcon(this.components);
            this.panel4.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.panel3.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.metroPanel2.SuspendLayout();
            this.rbar_menu.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel4
            // 
            this.panel4.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel4.Controls.Add(this.labtime);
            this.panel4.Controls.Add(this.labVer);
            this.panel4.Controls.Add(this.labcommstate);
            this.panel4.Location = new System.Drawing.Point(5, 730);
            this.panel4.Margin = new System.Windows.Forms.Padding(4);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(1344, 32);
            this.panel4.TabIndex = 12;
            // 
            // labtime
            // 
            this.labtime.AutoSize = true;
            this.labtime.Location = new System.Drawing.Point(336, 6);
            this.labtime.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labtime.Name = "labtime";
            this.labtime.Size = new System.Drawing.Size(0, 15);
            this.labtime.TabIndex = 2;
            // 
            // labVer
            // 
            this.labVer.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labVer.AutoSize = true;
            this.labVer.Location = new System.Drawing.Point(1229, 5);
            this.labVer.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labVer.Name = "labVer";
            this.labVer.Size = new System.Drawing.Size(0, 15);
            this.labVer.TabIndex = 1;
            // 
            // labcommstate
            // 
            this.labcommstate.AutoSize = true;
            this.labcommstate.Location = new System.Drawing.Point(12, 6);
            this.labcommstate.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labcommstate.Name = "labcommstate";
            this.labcommstate.Size = new System.Drawing.Size(0, 15);
            this.labcommstate.TabIndex = 0;
            // 
            // ts_help
            // 
            this.ts_help.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ts_about});
            this.ts_help.Name = "ts_help";
            this.ts_help.Size = new System.Drawing.Size(73, 24);
            this.ts_help.Text = "帮助(H)";
            // 
            // ts_about
            // 
            this.ts_about.Name = "ts_about";
            this.ts_about.Size = new System.Drawing.Size(135, 26);
            this.ts_about.Text = "关于(A)";
            this.ts_about.Click += new System.EventHandler(this.ts_about_Click);
            // 
            // tsm_srvconfig
            // 
            this.tsm_srvconfig.Name = "tsm_srvconfig";
            this.tsm_srvconfig.Size = new System.Drawing.Size(180, 26);
            this.tsm_srvconfig.Text = "配置服务器(S)";
            this.tsm_srvconfig.Click += new System.EventHandler(this.ts_srvconfig_Click);
            // 
            // ts_set
            // 
            this.ts_set.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsm_srvconfig,
            this.tsm_setcycle,
            this.tsm_clearpwd,
            this.tsm_autostart});
            this.ts_set.Name = "ts_set";
            this.ts_set.Size = new System.Drawing.Size(70, 24);
            this.ts_set.Text = "设置(S)";
            // 
            // tsm_setcycle
            // 
            this.tsm_setcycle.Name = "tsm_setcycle";
            this.tsm_setcycle.Size = new System.Drawing.Size(180, 26);
            this.tsm_setcycle.Text = "查询周期(E)";
            this.tsm_setcycle.Visible = false;
            this.tsm_setcycle.Click += new System.EventHandler(this.tsm_setcycle_Click);
            // 
            // tsm_clearpwd
            // 
            this.tsm_clearpwd.Name = "tsm_clearpwd";
            this.tsm_clearpwd.Size = new System.Drawing.Size(180, 26);
            this.tsm_clearpwd.Text = "清除密码(C)";
            this.tsm_clearpwd.Click += new System.EventHandler(this.tsm_clearpwd_Click);
            // 
            // tsm_autostart
            // 
            this.tsm_autostart.CheckOnClick = true;
            this.tsm_autostart.Name = "tsm_autostart";
            this.tsm_autostart.Size = new System.Drawing.Size(180, 26);
            this.tsm_autostart.Text = "开机自启动(A)";
            this.tsm_autostart.CheckedChanged += new System.EventHandler(this.tsm_autostart_CheckedChanged);
            // 
            // ts_exit
            // 
            this.ts_exit.Name = "ts_exit";
            this.ts_exit.Size = new System.Drawing.Size(175, 26);
            this.ts_exit.Text = "退出程序(X)";
            this.ts_exit.Click += new System.EventHandler(this.ts_exit_Click);
            // 
            // ts_file
            // 
            this.ts_file.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ts_regOPC,
            this.ts_exit});
            this.ts_file.Name = "ts_file";
            this.ts_file.Size = new System.Drawing.Size(69, 24);
            this.ts_file.Text = "文件(F)";
            // 
            // ts_regOPC
            // 
            this.ts_regOPC.Name = "ts_regOPC";
            this.ts_regOPC.Size = new System.Drawing.Size(175, 26);
            this.ts_regOPC.Text = "注册OPC服务";
            this.ts_regOPC.Click += new System.EventHandler(this.ts_regOPC_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.BackColor = System.Drawing.Color.White;
            this.menuStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.menuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ts_file,
            this.toolStripTextBox2,
            this.ts_set,
            this.toolStripTextBox1,
            this.ts_help});
            this.menuStrip1.Location = new System.Drawing.Point(1, 85);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Padding = new System.Windows.Forms.Padding(8, 2, 0, 2);
            this.menuStrip1.Size = new System.Drawing.Size(252, 28);
            this.menuStrip1.TabIndex = 11;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // toolStripTextBox2
            // 
            this.toolStripTextBox2.BackColor = System.Drawing.Color.White;
            this.toolStripTextBox2.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.toolStripTextBox2.Enabled = false;
            this.toolStripTextBox2.Name = "toolStripTextBox2";
            this.toolStripTextBox2.Size = new System.Drawing.Size(13, 24);
            this.toolStripTextBox2.Text = " |";
            // 
            // toolStripTextBox1
            // 
            this.toolStripTextBox1.BackColor = System.Drawing.Color.White;
            this.toolStripTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.toolStripTextBox1.Enabled = false;
            this.toolStripTextBox1.Name = "toolStripTextBox1";
            this.toolStripTextBox1.Size = new System.Drawing.Size(13, 24);
            this.toolStripTextBox1.Text = " |";
            // 
            // btnSearch
            // 
            this.btnSearch.Location = new System.Drawing.Point(408, 6);
            this.btnSearch.Margin = new System.Windows.Forms.Padding(4);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new System.Drawing.Size(100, 29);
            this.btnSearch.TabIndex = 7;
            this.btnSearch.Text = "搜索";
            this.btnSearch.UseSelectable = true;
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
            // 
            // btnSubmitVars
            // 
            this.btnSubmitVars.Location = new System.Drawing.Point(105, 6);
            this.btnSubmitVars.Margin = new System.Windows.Forms.Padding(4);
            this.btnSubmitVars.Name = "btnSubmitVars";
            this.btnSubmitVars.Size = new System.Drawing.Size(100, 29);
            this.btnSubmitVars.TabIndex = 6;
            this.btnSubmitVars.Text = "提交变量";
            this.btnSubmitVars.UseSelectable = true;
            this.btnSubmitVars.Click += new System.EventHandler(this.btnSubmitVars_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.lv_variate);
            this.groupBox2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox2.Location = new System.Drawing.Point(0, 0);
            this.groupBox2.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Padding = new System.Windows.Forms.Padding(4);
            this.groupBox2.Size = new System.Drawing.Size(1057, 541);
            this.groupBox2.TabIndex = 0;
            this.groupBox2.TabStop = false;
            // 
            // lv_variate
            // 
            this.lv_variate.CheckBoxes = true;
            this.lv_variate.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lv_variate.HideSelection = false;
            this.lv_variate.Location = new System.Drawing.Point(4, 22);
            this.lv_variate.Margin = new System.Windows.Forms.Padding(4);
            this.lv_variate.Name = "lv_variate";
            this.lv_variate.Size = new System.Drawing.Size(1049, 515);
            this.lv_variate.TabIndex = 0;
            this.lv_variate.UseCompatibleStateImageBehavior = false;
            this.lv_variate.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.lv_variate_ItemChecked);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(516, 11);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(67, 15);
            this.label1.TabIndex = 5;
            this.label1.Text = "变量分组";
            // 
            // txt_taggroup
            // 
            this.txt_taggroup.BackColor = System.Drawing.SystemColors.Window;
            this.txt_taggroup.Location = new System.Drawing.Point(595, 5);
            this.txt_taggroup.Margin = new System.Windows.Forms.Padding(4);
            this.txt_taggroup.MaxLength = 32;
            this.txt_taggroup.Name = "txt_taggroup";
            this.txt_taggroup.Size = new System.Drawing.Size(219, 25);
            this.txt_taggroup.TabIndex = 4;
            this.txt_taggroup.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txt_taggroup_KeyPress);
            // 
            // txt_search
            // 
            this.txt_search.Location = new System.Drawing.Point(231, 6);
            this.txt_search.Margin = new System.Windows.Forms.Padding(4);
            this.txt_search.MaxLength = 32;
            this.txt_search.Name = "txt_search";
            this.txt_search.Size = new System.Drawing.Size(167, 25);
            this.txt_search.TabIndex = 3;
            // 
            // ckb_all
            // 
            this.ckb_all.AutoSize = true;
            this.ckb_all.Location = new System.Drawing.Point(19, 11);
            this.ckb_all.Margin = new System.Windows.Forms.Padding(4);
            this.ckb_all.Name = "ckb_all";
            this.ckb_all.Size = new System.Drawing.Size(59, 19);
            this.ckb_all.TabIndex = 0;
            this.ckb_all.Text = "全选";
            this.ckb_all.UseVisualStyleBackColor = true;
            this.ckb_all.CheckedChanged += new System.EventHandler(this.ckb_all_CheckedChanged);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.groupBox2);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel3.Location = new System.Drawing.Point(0, 48);
            this.panel3.Margin = new System.Windows.Forms.Padding(4);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(1057, 541);
            this.panel3.TabIndex = 3;
            // 
            // imglist
            // 
            this.imglist.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imglist.ImageStream")));
            this.imglist.TransparentColor = System.Drawing.Color.Transparent;
            this.imglist.Images.SetKeyName(0, "proj.ico");
            this.imglist.Images.SetKeyName(1, "dev.ico");
            this.imglist.Images.SetKeyName(2, "devo.ico");
            // 
            // tv_node
            // 
            this.tv_node.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tv_node.ImageIndex = 0;
            this.tv_node.ImageList = this.imglist;
            this.tv_node.Location = new System.Drawing.Point(4, 22);
            this.tv_node.Margin = new System.Windows.Forms.Padding(4);
            this.tv_node.Name = "tv_node";
            this.tv_node.SelectedImageIndex = 0;
            this.tv_node.Size = new System.Drawing.Size(282, 563);
            this.tv_node.TabIndex = 0;
            this.tv_node.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.tv_node_NodeMouseClick);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.tv_node);
            this.groupBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(4);
            this.groupBox1.Size = new System.Drawing.Size(290, 589);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(4);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.groupBox1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.panel3);
            this.splitContainer1.Panel2.Controls.Add(this.panel2);
            this.splitContainer1.Size = new System.Drawing.Size(1352, 589);
            this.splitContainer1.SplitterDistance = 290;
            this.splitContainer1.SplitterWidth = 5;
            this.splitContainer1.TabIndex = 0;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.btn_CancelGroup);
            this.panel2.Controls.Add(this.btn_SetGroup);
            this.panel2.Controls.Add(this.btnSearch);
            this.panel2.Controls.Add(this.btnSubmitVars);
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this.txt_taggroup);
            this.panel2.Controls.Add(this.txt_search);
            this.panel2.Controls.Add(this.ckb_all);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Margin = new System.Windows.Forms.Padding(4);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(1057, 48);
            this.panel2.TabIndex = 2;
            // 
            // btn_CancelGroup
            // 
            this.btn_CancelGroup.Location = new System.Drawing.Point(930, 6);
            this.btn_CancelGroup.Margin = new System.Windows.Forms.Padding(4);
            this.btn_CancelGroup.Name = "btn_CancelGroup";
            this.btn_CancelGroup.Size = new System.Drawing.Size(100, 29);
            this.btn_CancelGroup.TabIndex = 9;
            this.btn_CancelGroup.Text = "取消分组";
            this.btn_CancelGroup.UseSelectable = true;
            this.btn_CancelGroup.Click += new System.EventHandler(this.btn_CancelGroup_Click);
            // 
            // btn_SetGroup
            // 
            this.btn_SetGroup.Location = new System.Drawing.Point(822, 6);
            this.btn_SetGroup.Margin = new System.Windows.Forms.Padding(4);
            this.btn_SetGroup.Name = "btn_SetGroup";
            this.btn_SetGroup.Size = new System.Drawing.Size(100, 29);
            this.btn_SetGroup.TabIndex = 8;
            this.btn_SetGroup.Text = "设置分组";
            this.btn_SetGroup.UseSelectable = true;
            this.btn_SetGroup.Click += new System.EventHandler(this.btn_SetGroup_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.splitContainer1);
            this.panel1.Location = new System.Drawing.Point(1, 140);
            this.panel1.Margin = new System.Windows.Forms.Padding(4);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(1352, 589);
            this.panel1.TabIndex = 10;
            // 
            // labUserName
            // 
            this.labUserName.ForeColor = System.Drawing.Color.DarkOrange;
            this.labUserName.Location = new System.Drawing.Point(603, 56);
            this.labUserName.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labUserName.Name = "labUserName";
            this.labUserName.Size = new System.Drawing.Size(286, 29);
            this.labUserName.TabIndex = 4;
            this.labUserName.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lbLogon
            // 
            this.lbLogon.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbLogon.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.lbLogon.LinkColor = System.Drawing.Color.Blue;
            this.lbLogon.Location = new System.Drawing.Point(273, 14);
            this.lbLogon.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbLogon.Name = "lbLogon";
            this.lbLogon.Size = new System.Drawing.Size(79, 22);
            this.lbLogon.TabIndex = 5;
            this.lbLogon.TabStop = true;
            this.lbLogon.Text = "登录";
            this.lbLogon.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbLogon.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lbLogon_LinkClicked);
            // 
            // metroPanel2
            // 
            this.metroPanel2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.metroPanel2.Controls.Add(this.label3);
            this.metroPanel2.Controls.Add(this.label2);
            this.metroPanel2.Controls.Add(this.txb_password);
            this.metroPanel2.Controls.Add(this.txb_uname);
            this.metroPanel2.Controls.Add(this.lbLogout);
            this.metroPanel2.Controls.Add(this.lbLogon);
            this.metroPanel2.HorizontalScrollbarBarColor = true;
            this.metroPanel2.HorizontalScrollbarHighlightOnWheel = false;
            this.metroPanel2.HorizontalScrollbarSize = 12;
            this.metroPanel2.Location = new System.Drawing.Point(897, 25);
            this.metroPanel2.Margin = new System.Windows.Forms.Padding(4);
            this.metroPanel2.Name = "metroPanel2";
            this.metroPanel2.Size = new System.Drawing.Size(366, 85);
            this.metroPanel2.TabIndex = 9;
            this.metroPanel2.VerticalScrollbarBarColor = true;
            this.metroPanel2.VerticalScrollbarHighlightOnWheel = false;
            this.metroPanel2.VerticalScrollbarSize = 13;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(17, 50);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(62, 25);
            this.label3.TabIndex = 12;
            this.label3.Text = "密码";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(17, 17);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(60, 22);
            this.label2.TabIndex = 11;
            this.label2.Text = "用户";
            // 
            // txb_password
            // 
            this.txb_password.Location = new System.Drawing.Point(94, 46);
            this.txb_password.Name = "txb_password";
            this.txb_password.PasswordChar = '*';
            this.txb_password.Size = new System.Drawing.Size(155, 25);
            this.txb_password.TabIndex = 10;
            // 
            // txb_uname
            // 
            this.txb_uname.Location = new System.Drawing.Point(94, 14);
            this.txb_uname.Name = "txb_uname";
            this.txb_uname.Size = new System.Drawing.Size(155, 25);
            this.txb_uname.TabIndex = 9;
            // 
            // lbLogout
            // 
            this.lbLogout.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbLogout.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.lbLogout.LinkColor = System.Drawing.Color.Blue;
            this.lbLogout.Location = new System.Drawing.Point(273, 45);
            this.lbLogout.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbLogout.Name = "lbLogout";
            this.lbLogout.Size = new System.Drawing.Size(79, 22);
            this.lbLogout.TabIndex = 8;
            this.lbLogout.TabStop = true;
            this.lbLogout.Text = "注销";
            this.lbLogout.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbLogout.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lbLogout_LinkClicked);
            // 
            // rbar_menu
            // 
            this.rbar_menu.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.rbar_menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsm_show,
            this.toolStripSeparator1,
            this.tsm_about,
            this.toolStripSeparator2,
            this.tsm_exit});
            this.rbar_menu.Name = "rbar_menu";
            this.rbar_menu.Size = new System.Drawing.Size(109, 88);
            // 
            // tsm_show
            // 
            this.tsm_show.Name = "tsm_show";
            this.tsm_show.Size = new System.Drawing.Size(108, 24);
            this.tsm_show.Text = "显示";
            this.tsm_show.Click += new System.EventHandler(this.tsm_show_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(105, 6);
            // 
            // tsm_about
            // 
            this.tsm_about.Name = "tsm_about";
            this.tsm_about.Size = new System.Drawing.Size(108, 24);
            this.tsm_about.Text = "关于";
            this.tsm_about.Click += new System.EventHandler(this.tsm_about_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(105, 6);
            // 
            // tsm_exit
            // 
            this.tsm_exit.Name = "tsm_exit";
            this.tsm_exit.Size = new System.Drawing.Size(108, 24);
            this.tsm_exit.Text = "退出";
            this.tsm_exit.Click += new System.EventHandler(this.tsm_exit_Click);
            // 
            // opcnotify
            // 
            this.opcnotify.BalloonTipText = "程序已隐藏在系统托盘处，可双击图标显示程序。";
            this.opcnotify.BalloonTipTitle = "友情提示";
            this.opcnotify.ContextMenuStrip = this.rbar_menu;
            this.opcnotify.Icon = ((System.Drawing.Icon)(resources.GetObject("opcnotify.Icon")));
            this.opcnotify.Text = "OPC Server";
            this.opcnotify.Visible = true;
            this.opcnotify.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.opcnotify_MouseDoubleClick);
            // 
            // FrmOPC
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BorderStyle = MetroFramework.Forms.MetroFormBorderStyle.FixedSingle;
            this.ClientSize = new System.Drawing.Size(1355, 765);
            this.Controls.Add(this.metroPanel2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.labUserName);
            this.Controls.Add(this.panel4);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "FrmOPC";
            this.Padding = new System.Windows.Forms.Padding(27, 75, 27, 25);
            this.Text = "OPCDA Server";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmOPC_FormClosing);
            this.Load += new System.EventHandler(this.FrmOPC_Load);
            this.Shown += new System.EventHandler(this.FrmOPC_Shown);
            this.Resize += new System.EventHandler(this.FrmOPC_Resize);
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.metroPanel2.ResumeLayout(false);
            this.metroPanel2.PerformLayout();
            this.rbar_menu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
