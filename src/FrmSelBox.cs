/*
 * Lets the user tick platform projects and hands back their IDs as one comma-separated string. On
 * load it posts a token-authenticated request, replaces the local project table with the reply and
 * lists that table. Typing in the name box reloads the list from a filtered query. Ticks are kept
 * in a set rather than in the ListView, so they survive refiltering, and OK keeps only ticked IDs
 * still present in the table.
 */
using DorlaLio.Basic;
using DorlaLio.Db;
using DorlaLio.Helper;
using MetroFramework.Controls;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace DorlaLio
{
    /// <summary>
    /// 选择项目
    /// </summary>
    public class FrmSelBox : MetroFramework.Forms.MetroForm
    {
        /// <summary>
        /// Bearer token the caller must set before showing the form. It goes into the Authorization
        /// header of the project request.
        /// </summary>
        public string utoken = "";
        /// <summary>
        /// Set only on OK, for example "p1,p3". It stays empty when the dialog is cancelled.
        /// </summary>
        public string plist = "";
        /// <summary>
        /// Holds the ticked project IDs across every filter state. ShowProjects restores check
        /// marks from it.
        /// </summary>
        private readonly HashSet<string> ticked = new HashSet<string>();
        /// <summary>
        /// True while ShowProjects rebuilds the list, so check events raised during the rebuild
        /// leave the ticked set alone.
        /// </summary>
        private bool filling;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txt_projname;
        private System.Windows.Forms.ListView lv_proj;
        private MetroButton btnOK;
        private MetroButton btnCancel;

        public FrmSelBox()
        {
            InitializeComponent();
        }

        private void FrmSelBox_Load(object sender, System.EventArgs e)
        {
            lv_proj.Columns.Add("项目名称", 220);
            lv_proj.Columns.Add("设备数", 70, HorizontalAlignment.Center);
            Dictionary<string, int> rqdict = new Dictionary<string, int>();
            rqdict.Add("ptype", 97);
            Hashtable header = new Hashtable();
            header.Add("Authorization", "Bearer " + utoken);
            string result = XHttpRequest.Post(FrmOPC.ApiUrl + "/origin-api/organization/project/getVisibleProjectList", StringHelper.DictionaryToJson(rqdict), header);
            if (!string.IsNullOrEmpty(result))
            {
                RespObj resp = JsonConvert.DeserializeObject<RespObj>(result.Replace("\\", ""));
                if (resp.success && resp.data != null)
                {
                    List<ProjVo> lstProjs = JsonConvert.DeserializeObject<List<ProjVo>>(resp.data.ToString());
                    // The stored projects are replaced only after a successful reply with data.
                    // Otherwise the list below shows what was stored earlier.
                    ProjBLL.DelProjAll();
                    ProjBLL.ProjInsert(ConverHelper.ToDataTable<ProjVo>(lstProjs));
                }
            }
            ShowProjects(ProjBLL.GetProjList());
        }

        private void ShowProjects(DataTable dt)
        {
            filling = true;
            lv_proj.Items.Clear();
            foreach (DataRow dr in dt.Rows)
            {
                string projid = dr["proj_id"].ToString();
                ListViewItem lvi = new ListViewItem(new string[] { dr["proj_name"].ToString(), dr["dcount"].ToString() });
                // The project ID is kept in Tag so the check handler can update the ticked set
                // without another lookup.
                lvi.Tag = projid;
                lvi.Checked = ticked.Contains(projid);
                lv_proj.Items.Add(lvi);
            }
            filling = false;
        }

        private void txt_projname_TextChanged(object sender, System.EventArgs e)
        {
            // Each keystroke queries the table again. The ticked set is untouched, so ticks hidden
            // by the filter are kept.
            ShowProjects(ProjBLL.GetProjListByWhere(txt_projname.Text));
        }

        private void lv_proj_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (filling)
            {
                return;
            }
            if (e.Item.Checked)
            {
                ticked.Add(e.Item.Tag.ToString());
            }
            else
            {
                ticked.Remove(e.Item.Tag.ToString());
            }
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            List<string> projs = new List<string>();
            // Walks the stored list instead of the set. The output therefore follows the table's
            // row order and drops IDs that are no longer stored.
            foreach (DataRow dr in ProjBLL.GetProjList().Rows)
            {
                if (ticked.Contains(dr["proj_id"].ToString()))
                {
                    projs.Add(dr["proj_id"].ToString());
                }
            }
            if (projs.Count == 0)
            {
                MessageBox.Show("请选择项目", "提示");
                return;
            }
            plist = string.Join(",", projs);
            // Setting DialogResult closes the modal dialog. The early return above keeps it open
            // while nothing is ticked.
            this.DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.txt_projname = new System.Windows.Forms.TextBox();
            this.lv_proj = new System.Windows.Forms.ListView();
            this.btnOK = new MetroFramework.Controls.MetroButton();
            this.btnCancel = new MetroFramework.Controls.MetroButton();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(23, 66);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(67, 15);
            this.label1.TabIndex = 0;
            this.label1.Text = "项目名称";
            // 
            // txt_projname
            // 
            this.txt_projname.Location = new System.Drawing.Point(100, 62);
            this.txt_projname.MaxLength = 64;
            this.txt_projname.Name = "txt_projname";
            this.txt_projname.Size = new System.Drawing.Size(260, 25);
            this.txt_projname.TabIndex = 1;
            this.txt_projname.TextChanged += new System.EventHandler(this.txt_projname_TextChanged);
            // 
            // lv_proj
            // 
            this.lv_proj.CheckBoxes = true;
            this.lv_proj.FullRowSelect = true;
            this.lv_proj.GridLines = true;
            this.lv_proj.HideSelection = false;
            this.lv_proj.Location = new System.Drawing.Point(23, 98);
            this.lv_proj.Name = "lv_proj";
            this.lv_proj.Size = new System.Drawing.Size(354, 260);
            this.lv_proj.TabIndex = 2;
            this.lv_proj.UseCompatibleStateImageBehavior = false;
            this.lv_proj.View = System.Windows.Forms.View.Details;
            this.lv_proj.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.lv_proj_ItemChecked);
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(169, 372);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(100, 29);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "确定";
            this.btnOK.UseSelectable = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(277, 372);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 29);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseSelectable = true;
            // 
            // FrmSelBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BorderStyle = MetroFramework.Forms.MetroFormBorderStyle.FixedSingle;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(400, 420);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txt_projname);
            this.Controls.Add(this.lv_proj);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmSelBox";
            this.ShowInTaskbar = false;
            this.Text = "选择项目";
            this.Load += new System.EventHandler(this.FrmSelBox_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
