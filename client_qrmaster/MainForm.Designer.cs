namespace client_qrmaster
{
    partial class MainForm
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.listBoxEx1 = new client_qrmaster.ListBoxEx();
            this.button_print = new System.Windows.Forms.Button();
            this.button_clear = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // listBoxEx1
            // 
            this.listBoxEx1.Location = new System.Drawing.Point(12, 12);
            this.listBoxEx1.Name = "listBoxEx1";
            this.listBoxEx1.Size = new System.Drawing.Size(410, 274);
            this.listBoxEx1.TabIndex = 0;
            // 
            // button_print
            // 
            this.button_print.Font = new System.Drawing.Font("宋体", 10.5F);
            this.button_print.Location = new System.Drawing.Point(102, 300);
            this.button_print.Name = "button_print";
            this.button_print.Size = new System.Drawing.Size(100, 30);
            this.button_print.TabIndex = 1;
            this.button_print.Text = "打印";
            this.button_print.UseVisualStyleBackColor = true;
            this.button_print.Click += new System.EventHandler(this.button_print_Click);
            // 
            // button_clear
            // 
            this.button_clear.Font = new System.Drawing.Font("宋体", 10.5F);
            this.button_clear.Location = new System.Drawing.Point(232, 300);
            this.button_clear.Name = "button_clear";
            this.button_clear.Size = new System.Drawing.Size(100, 30);
            this.button_clear.TabIndex = 2;
            this.button_clear.Text = "清空";
            this.button_clear.UseVisualStyleBackColor = true;
            this.button_clear.Click += new System.EventHandler(this.button_clear_Click);
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(434, 342);
            this.Controls.Add(this.listBoxEx1);
            this.Controls.Add(this.button_print);
            this.Controls.Add(this.button_clear);
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "打印队列";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);

        }

        #endregion

        private client_qrmaster.ListBoxEx listBoxEx1;
        private System.Windows.Forms.Button button_print;
        private System.Windows.Forms.Button button_clear;
    }
}
