namespace CalmeNix
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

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
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.tb_version_cur = new System.Windows.Forms.TextBox();
            this.mirrorSelectCombobox = new System.Windows.Forms.ComboBox();
            this.label_node = new System.Windows.Forms.Label();
            this.pnlFile = new System.Windows.Forms.Panel();
            this.progressBarFile = new System.Windows.Forms.ProgressBar();
            this.label_speed = new System.Windows.Forms.Label();
            this.label_progress = new System.Windows.Forms.Label();
            this.lb_Nodes = new System.Windows.Forms.ListBox();
            this.pnlFile.SuspendLayout();
            this.SuspendLayout();
            // 
            // richTextBox1
            // 
            this.richTextBox1.Location = new System.Drawing.Point(12, 12);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size(560, 220);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "";
            // 
            // tb_version_cur
            // 
            this.tb_version_cur.Location = new System.Drawing.Point(12, 240);
            this.tb_version_cur.Name = "tb_version_cur";
            this.tb_version_cur.ReadOnly = true;
            this.tb_version_cur.Size = new System.Drawing.Size(120, 20);
            this.tb_version_cur.TabIndex = 1;
            // 
            // mirrorSelectCombobox
            // 
            this.mirrorSelectCombobox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.mirrorSelectCombobox.Items.AddRange(new object[] {
            "github.com"});
            this.mirrorSelectCombobox.SelectedIndex = 0;
            this.mirrorSelectCombobox.Location = new System.Drawing.Point(142, 240);
            this.mirrorSelectCombobox.Name = "mirrorSelectCombobox";
            this.mirrorSelectCombobox.Size = new System.Drawing.Size(200, 21);
            this.mirrorSelectCombobox.TabIndex = 2;
            // 
            // label_node
            // 
            this.label_node.AutoSize = true;
            this.label_node.Location = new System.Drawing.Point(352, 243);
            this.label_node.Name = "label_node";
            this.label_node.TabIndex = 3;
            this.label_node.Visible = false;
            // 
            // pnlFile
            // 
            this.pnlFile.Controls.Add(this.progressBarFile);
            this.pnlFile.Controls.Add(this.label_speed);
            this.pnlFile.Controls.Add(this.label_progress);
            this.pnlFile.Controls.Add(this.lb_Nodes);
            this.pnlFile.Location = new System.Drawing.Point(12, 270);
            this.pnlFile.Name = "pnlFile";
            this.pnlFile.Size = new System.Drawing.Size(560, 160);
            this.pnlFile.TabIndex = 4;
            this.pnlFile.Visible = false;
            // 
            // progressBarFile
            // 
            this.progressBarFile.Location = new System.Drawing.Point(0, 0);
            this.progressBarFile.Name = "progressBarFile";
            this.progressBarFile.Size = new System.Drawing.Size(560, 20);
            this.progressBarFile.TabIndex = 0;
            // 
            // label_speed
            // 
            this.label_speed.AutoSize = true;
            this.label_speed.Location = new System.Drawing.Point(0, 26);
            this.label_speed.Name = "label_speed";
            this.label_speed.TabIndex = 1;
            // 
            // label_progress
            // 
            this.label_progress.AutoSize = true;
            this.label_progress.Location = new System.Drawing.Point(140, 26);
            this.label_progress.Name = "label_progress";
            this.label_progress.TabIndex = 2;
            // 
            // lb_Nodes
            // 
            this.lb_Nodes.Location = new System.Drawing.Point(0, 48);
            this.lb_Nodes.Name = "lb_Nodes";
            this.lb_Nodes.Size = new System.Drawing.Size(560, 108);
            this.lb_Nodes.TabIndex = 3;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(584, 441);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.tb_version_cur);
            this.Controls.Add(this.mirrorSelectCombobox);
            this.Controls.Add(this.label_node);
            this.Controls.Add(this.pnlFile);
            this.Name = "Form1";
            this.Text = "CalmeNix";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.pnlFile.ResumeLayout(false);
            this.pnlFile.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.TextBox tb_version_cur;
        private System.Windows.Forms.ComboBox mirrorSelectCombobox;
        private System.Windows.Forms.Label label_node;
        private System.Windows.Forms.Panel pnlFile;
        private System.Windows.Forms.ProgressBar progressBarFile;
        private System.Windows.Forms.Label label_speed;
        private System.Windows.Forms.Label label_progress;
        private System.Windows.Forms.ListBox lb_Nodes;
    }
}
