/*
 * A fixed-layout About dialog showing the product label and the running assembly's version. The
 * single OK button is both the accept and the cancel button, so Enter and Esc both close it with
 * DialogResult.OK.
 */
using MetroFramework.Controls;
using System.Reflection;

namespace DorlaLio
{
    /// <summary>
    /// 关于
    /// </summary>
    public class FrmAbout : MetroFramework.Forms.MetroForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labName;
        private System.Windows.Forms.Label labVer;
        private MetroButton btnOK;

        public FrmAbout()
        {
            InitializeComponent();
            string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            labVer.Text = "Ver：" + appVersion.Substring(0, appVersion.Length - 2);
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
            this.labName = new System.Windows.Forms.Label();
            this.labVer = new System.Windows.Forms.Label();
            this.btnOK = new MetroFramework.Controls.MetroButton();
            this.SuspendLayout();
            // 
            // labName
            // 
            this.labName.AutoSize = true;
            this.labName.Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont.FontFamily, 12F, System.Drawing.FontStyle.Bold);
            this.labName.Location = new System.Drawing.Point(23, 76);
            this.labName.Name = "labName";
            this.labName.Size = new System.Drawing.Size(130, 25);
            this.labName.TabIndex = 0;
            this.labName.Text = "OPCDA Server";
            // 
            // labVer
            // 
            this.labVer.AutoSize = true;
            this.labVer.Location = new System.Drawing.Point(25, 112);
            this.labVer.Name = "labVer";
            this.labVer.Size = new System.Drawing.Size(0, 15);
            this.labVer.TabIndex = 1;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(230, 146);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(100, 29);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "确定";
            this.btnOK.UseSelectable = true;
            // 
            // FrmAbout
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BorderStyle = MetroFramework.Forms.MetroFormBorderStyle.FixedSingle;
            this.CancelButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(360, 195);
            this.Controls.Add(this.labName);
            this.Controls.Add(this.labVer);
            this.Controls.Add(this.btnOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmAbout";
            this.ShowInTaskbar = false;
            this.Text = "关于";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
