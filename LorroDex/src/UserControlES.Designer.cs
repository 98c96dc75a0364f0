namespace LorroDex
{
    partial class UserControlES
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UserControlES));
            this.tabControlES = new System.Windows.Forms.TabControl();
            this.tabPageO = new System.Windows.Forms.TabPage();
            this.tabPageV = new System.Windows.Forms.TabPage();
            this.panelVFill = new System.Windows.Forms.Panel();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.treeViewEX = new System.Windows.Forms.TreeView();
            this.toolStripV = new System.Windows.Forms.ToolStrip();
            this.tableLayoutPanel5 = new System.Windows.Forms.TableLayoutPanel();
            this.button2 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.textBoxD = new System.Windows.Forms.TextBox();
            this.textBoxT = new System.Windows.Forms.TextBox();
            this.labelEl = new System.Windows.Forms.Label();
            this.tableLayoutPanel4 = new System.Windows.Forms.TableLayoutPanel();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.treeViewT = new System.Windows.Forms.TreeView();
            this.dataGridViewT = new System.Windows.Forms.DataGridView();
            this.tabControlES.SuspendLayout();
            this.tabPageV.SuspendLayout();
            this.panelVFill.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.tableLayoutPanel5.SuspendLayout();
            this.tableLayoutPanel4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewT)).BeginInit();
            this.SuspendLayout();
            // 
            // tabControlES
            // 
            this.tabControlES.Controls.Add(this.tabPageO);
            this.tabControlES.Controls.Add(this.tabPageV);
            this.tabControlES.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlES.Location = new System.Drawing.Point(0, 0);
            this.tabControlES.Name = "tabControlES";
            this.tabControlES.SelectedIndex = 0;
            this.tabControlES.Size = new System.Drawing.Size(685, 513);
            this.tabControlES.TabIndex = 0;
            this.tabControlES.SelectedIndexChanged += new System.EventHandler(this.tabControlES_SelectedIndexChanged);
            // 
            // tabPageO
            // 
            this.tabPageO.Location = new System.Drawing.Point(4, 22);
            this.tabPageO.Name = "tabPageO";
            this.tabPageO.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageO.Size = new System.Drawing.Size(677, 487);
            this.tabPageO.TabIndex = 0;
            this.tabPageO.Text = "Общие настройки";
            this.tabPageO.UseVisualStyleBackColor = true;
            // 
            // tabPageV
            // 
            this.tabPageV.Controls.Add(this.panelVFill);
            this.tabPageV.Controls.Add(this.toolStripV);
            this.tabPageV.Location = new System.Drawing.Point(4, 22);
            this.tabPageV.Name = "tabPageV";
            this.tabPageV.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageV.Size = new System.Drawing.Size(677, 487);
            this.tabPageV.TabIndex = 1;
            this.tabPageV.Text = "Внешние настройки";
            this.tabPageV.UseVisualStyleBackColor = true;
            // 
            // panelVFill
            // 
            this.panelVFill.Controls.Add(this.splitContainer1);
            this.panelVFill.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelVFill.Location = new System.Drawing.Point(3, 28);
            this.panelVFill.Name = "panelVFill";
            this.panelVFill.Size = new System.Drawing.Size(671, 456);
            this.panelVFill.TabIndex = 2;
            // 
            // splitContainer1
            // 
            this.splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.treeViewEX);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.tableLayoutPanel4);
            this.splitContainer1.Size = new System.Drawing.Size(671, 456);
            this.splitContainer1.SplitterDistance = 200;
            this.splitContainer1.TabIndex = 0;
            // 
            // treeViewEX
            // 
            this.treeViewEX.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeViewEX.HideSelection = false;
            this.treeViewEX.Location = new System.Drawing.Point(0, 0);
            this.treeViewEX.Name = "treeViewEX";
            this.treeViewEX.Size = new System.Drawing.Size(198, 454);
            this.treeViewEX.TabIndex = 0;
            this.treeViewEX.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewEX_AfterSelect);
            // 
            // toolStripV
            // 
            this.toolStripV.Location = new System.Drawing.Point(3, 3);
            this.toolStripV.Name = "toolStripV";
            this.toolStripV.Size = new System.Drawing.Size(671, 25);
            this.toolStripV.TabIndex = 0;
            this.toolStripV.Text = "toolStrip1";
            // 
            // tableLayoutPanel5
            // 
            this.tableLayoutPanel5.ColumnCount = 1;
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel5.Controls.Add(this.button1, 0, 0);
            this.tableLayoutPanel5.Controls.Add(this.button2, 0, 1);
            this.tableLayoutPanel5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel5.Location = new System.Drawing.Point(0, 23);
            this.tableLayoutPanel5.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.tableLayoutPanel5.Name = "tableLayoutPanel5";
            this.tableLayoutPanel5.RowCount = 2;
            this.tableLayoutPanel5.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel5.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel5.Size = new System.Drawing.Size(30, 398);
            this.tableLayoutPanel5.TabIndex = 11;
            // 
            // button2
            // 
            this.button2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.button2.Image = ((System.Drawing.Image)(resources.GetObject("button2.Image")));
            this.button2.Location = new System.Drawing.Point(3, 372);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(24, 23);
            this.button2.TabIndex = 1;
            this.button2.Text = " Удалить платежную систему";
            this.button2.UseVisualStyleBackColor = true;
            // 
            // button1
            // 
            this.button1.Dock = System.Windows.Forms.DockStyle.Top;
            this.button1.Image = ((System.Drawing.Image)(resources.GetObject("button1.Image")));
            this.button1.Location = new System.Drawing.Point(3, 3);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(24, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = " Добавить платежную систему";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // textBoxD
            // 
            this.textBoxD.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxD.Location = new System.Drawing.Point(196, 427);
            this.textBoxD.Name = "textBoxD";
            this.textBoxD.Size = new System.Drawing.Size(266, 20);
            this.textBoxD.TabIndex = 10;
            // 
            // textBoxT
            // 
            this.textBoxT.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxT.Location = new System.Drawing.Point(33, 427);
            this.textBoxT.Name = "textBoxT";
            this.textBoxT.Size = new System.Drawing.Size(157, 20);
            this.textBoxT.TabIndex = 2;
            // 
            // labelEl
            // 
            this.labelEl.AutoSize = true;
            this.tableLayoutPanel4.SetColumnSpan(this.labelEl, 2);
            this.labelEl.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.labelEl.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelEl.ForeColor = System.Drawing.Color.Navy;
            this.labelEl.Location = new System.Drawing.Point(33, 7);
            this.labelEl.Name = "labelEl";
            this.labelEl.Size = new System.Drawing.Size(429, 13);
            this.labelEl.TabIndex = 0;
            this.labelEl.Text = "Платежная система";
            // 
            // tableLayoutPanel4
            // 
            this.tableLayoutPanel4.ColumnCount = 3;
            this.tableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 37.5F));
            this.tableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 62.5F));
            this.tableLayoutPanel4.Controls.Add(this.labelEl, 1, 0);
            this.tableLayoutPanel4.Controls.Add(this.textBoxT, 1, 2);
            this.tableLayoutPanel4.Controls.Add(this.textBoxD, 2, 2);
            this.tableLayoutPanel4.Controls.Add(this.tableLayoutPanel5, 0, 1);
            this.tableLayoutPanel4.Controls.Add(this.splitContainer2, 1, 1);
            this.tableLayoutPanel4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel4.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel4.Name = "tableLayoutPanel4";
            this.tableLayoutPanel4.RowCount = 3;
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel4.Size = new System.Drawing.Size(465, 454);
            this.tableLayoutPanel4.TabIndex = 2;
            // 
            // splitContainer2
            // 
            this.tableLayoutPanel4.SetColumnSpan(this.splitContainer2, 2);
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(33, 23);
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.treeViewT);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.dataGridViewT);
            this.splitContainer2.Size = new System.Drawing.Size(429, 398);
            this.splitContainer2.SplitterDistance = 93;
            this.splitContainer2.TabIndex = 12;
            // 
            // treeViewT
            // 
            this.treeViewT.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeViewT.FullRowSelect = true;
            this.treeViewT.HideSelection = false;
            this.treeViewT.Location = new System.Drawing.Point(0, 0);
            this.treeViewT.Name = "treeViewT";
            this.treeViewT.ShowLines = false;
            this.treeViewT.ShowPlusMinus = false;
            this.treeViewT.ShowRootLines = false;
            this.treeViewT.Size = new System.Drawing.Size(93, 398);
            this.treeViewT.TabIndex = 15;
            this.treeViewT.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewT_AfterSelect);
            // 
            // dataGridViewT
            // 
            this.dataGridViewT.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewT.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewT.Location = new System.Drawing.Point(0, 0);
            this.dataGridViewT.Name = "dataGridViewT";
            this.dataGridViewT.Size = new System.Drawing.Size(332, 398);
            this.dataGridViewT.TabIndex = 16;
            // 
            // UserControlES
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tabControlES);
            this.Name = "UserControlES";
            this.Size = new System.Drawing.Size(685, 513);
            this.Load += new System.EventHandler(this.UserControlES_Load);
            this.tabControlES.ResumeLayout(false);
            this.tabPageV.ResumeLayout(false);
            this.tabPageV.PerformLayout();
            this.panelVFill.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.tableLayoutPanel5.ResumeLayout(false);
            this.tableLayoutPanel4.ResumeLayout(false);
            this.tableLayoutPanel4.PerformLayout();
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewT)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TabControl tabControlES;
        private System.Windows.Forms.TabPage tabPageO;
        private System.Windows.Forms.TabPage tabPageV;
        private System.Windows.Forms.ToolStrip toolStripV;
        private System.Windows.Forms.Panel panelVFill;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.TreeView treeViewEX;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel4;
        private System.Windows.Forms.Label labelEl;
        private System.Windows.Forms.TextBox textBoxT;
        private System.Windows.Forms.TextBox textBoxD;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel5;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.SplitContainer splitContainer2;
        private System.Windows.Forms.TreeView treeViewT;
        private System.Windows.Forms.DataGridView dataGridViewT;
    }
}
