/*
 * A modal dialog with one public text box for the server address, limited to 64 characters. OK and
 * Cancel only set DialogResult, and the caller reads txt_srvadr itself.
 */
using MetroFramework.Controls;

namespace DorlaLio
{
    /// <summary>
    /// 配置服务器
    /// </summary>
    public class FrmSrvConfig : MetroFramework.Forms.MetroForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.TextBox txt_srvadr;
        private MetroButton btnOK;
        private MetroButton btnCancel;

        public FrmSrvConfig()
        {
            InitializeComponent();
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
            this.txt_srvadr = new System.Windows.Forms.TextBox();
            this.btnOK = new MetroFramework.Controls.MetroButton();
            this.btnCancel = new MetroFramework.Controls.MetroButton();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(23, 80);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(97, 15);
            this.label1.TabIndex = 0;
            this.label1.Text = "服务器地址";
            // 
            // txt_srvadr
            // 
            this.txt_srvadr.Location = new System.Drawing.Point(130, 76);
            this.txt_srvadr.MaxLength = 64;
            this.txt_srvadr.Name = "txt_srvadr";
            this.txt_srvadr.Size = new System.Drawing.Size(200, 25);
            this.txt_srvadr.TabIndex = 1;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(122, 126);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(100, 29);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "确定";
            this.btnOK.UseSelectable = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(230, 126);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 29);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseSelectable = true;
            // 
            // FrmSrvConfig
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BorderStyle = MetroFramework.Forms.MetroFormBorderStyle.FixedSingle;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(360, 175);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txt_srvadr);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmSrvConfig";
            this.ShowInTaskbar = false;
            this.Text = "配置服务器";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
