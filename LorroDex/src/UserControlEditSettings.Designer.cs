namespace LorroDex
{
    partial class UserControlEditSettings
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UserControlEditSettings));
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPageS = new System.Windows.Forms.TabPage();
            this.buttonF = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxF = new System.Windows.Forms.TextBox();
            this.tabPageE = new System.Windows.Forms.TabPage();
            this.panelFillV2 = new System.Windows.Forms.Panel();
            this.tableLayoutPanelV2 = new System.Windows.Forms.TableLayoutPanel();
            this.tabPageUCS = new System.Windows.Forms.TabPage();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.label6 = new System.Windows.Forms.Label();
            this.textBoxPS = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.textBoxPLSC = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.dataGridViewPS = new System.Windows.Forms.DataGridView();
            this.dataGridViewPLSC = new System.Windows.Forms.DataGridView();
            this.label9 = new System.Windows.Forms.Label();
            this.textBox5 = new System.Windows.Forms.TextBox();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.buttonAddPS = new System.Windows.Forms.Button();
            this.buttonDelPS = new System.Windows.Forms.Button();
            this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
            this.buttonAddPLSC = new System.Windows.Forms.Button();
            this.buttonDelPLSC = new System.Windows.Forms.Button();
            this.treeViewPS = new System.Windows.Forms.TreeView();
            this.treeViewPLSC = new System.Windows.Forms.TreeView();
            this.tabPageSO = new System.Windows.Forms.TabPage();
            this.panelSOFill = new System.Windows.Forms.Panel();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.treeViewEX = new System.Windows.Forms.TreeView();
            this.tableLayoutPanel4 = new System.Windows.Forms.TableLayoutPanel();
            this.labelEl = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.labelElInfo = new System.Windows.Forms.Label();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.tableLayoutPanel5 = new System.Windows.Forms.TableLayoutPanel();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.tabControl1.SuspendLayout();
            this.tabPageS.SuspendLayout();
            this.tabPageE.SuspendLayout();
            this.panelFillV2.SuspendLayout();
            this.tabPageUCS.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPS)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPLSC)).BeginInit();
            this.tableLayoutPanel2.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            this.tabPageSO.SuspendLayout();
            this.panelSOFill.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.tableLayoutPanel4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.tableLayoutPanel5.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPageS);
            this.tabControl1.Controls.Add(this.tabPageE);
            this.tabControl1.Controls.Add(this.tabPageUCS);
            this.tabControl1.Controls.Add(this.tabPageSO);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(673, 492);
            this.tabControl1.TabIndex = 0;
            // 
            // tabPageS
            // 
            this.tabPageS.Controls.Add(this.buttonF);
            this.tabPageS.Controls.Add(this.label1);
            this.tabPageS.Controls.Add(this.textBoxF);
            this.tabPageS.Location = new System.Drawing.Point(4, 22);
            this.tabPageS.Name = "tabPageS";
            this.tabPageS.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageS.Size = new System.Drawing.Size(665, 466);
            this.tabPageS.TabIndex = 0;
            this.tabPageS.Text = "Общие настройки";
            this.tabPageS.UseVisualStyleBackColor = true;
            // 
            // buttonF
            // 
            this.buttonF.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonF.Location = new System.Drawing.Point(621, 192);
            this.buttonF.Name = "buttonF";
            this.buttonF.Size = new System.Drawing.Size(26, 23);
            this.buttonF.TabIndex = 5;
            this.buttonF.Text = "...";
            this.buttonF.UseVisualStyleBackColor = true;
            this.buttonF.Click += new System.EventHandler(this.buttonF_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 161);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(139, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Путь к файлам настроек :";
            // 
            // textBoxF
            // 
            this.textBoxF.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxF.Location = new System.Drawing.Point(20, 194);
            this.textBoxF.Name = "textBoxF";
            this.textBoxF.Size = new System.Drawing.Size(595, 20);
            this.textBoxF.TabIndex = 3;
            // 
            // tabPageE
            // 
            this.tabPageE.Controls.Add(this.panelFillV2);
            this.tabPageE.Location = new System.Drawing.Point(4, 22);
            this.tabPageE.Name = "tabPageE";
            this.tabPageE.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageE.Size = new System.Drawing.Size(665, 466);
            this.tabPageE.TabIndex = 1;
            this.tabPageE.Text = "Внешние настройки 2";
            this.tabPageE.UseVisualStyleBackColor = true;
            // 
            // panelFillV2
            // 
            this.panelFillV2.Controls.Add(this.tableLayoutPanelV2);
            this.panelFillV2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelFillV2.Location = new System.Drawing.Point(3, 3);
            this.panelFillV2.Name = "panelFillV2";
            this.panelFillV2.Size = new System.Drawing.Size(659, 460);
            this.panelFillV2.TabIndex = 0;
            // 
            // tableLayoutPanelV2
            // 
            this.tableLayoutPanelV2.AutoScroll = true;
            this.tableLayoutPanelV2.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Single;
            this.tableLayoutPanelV2.ColumnCount = 1;
            this.tableLayoutPanelV2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelV2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelV2.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelV2.Name = "tableLayoutPanelV2";
            this.tableLayoutPanelV2.RowCount = 2;
            this.tableLayoutPanelV2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 10F));
            this.tableLayoutPanelV2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 150F));
            this.tableLayoutPanelV2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanelV2.Size = new System.Drawing.Size(659, 460);
            this.tableLayoutPanelV2.TabIndex = 0;
            // 
            // tabPageUCS
            // 
            this.tabPageUCS.Controls.Add(this.tableLayoutPanel1);
            this.tabPageUCS.Location = new System.Drawing.Point(4, 22);
            this.tabPageUCS.Name = "tabPageUCS";
            this.tabPageUCS.Size = new System.Drawing.Size(665, 466);
            this.tabPageUCS.TabIndex = 2;
            this.tabPageUCS.Text = "Внешние настройки";
            this.tabPageUCS.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 37.5F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 62.5F));
            this.tableLayoutPanel1.Controls.Add(this.label6, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.textBoxPS, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.label7, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.textBoxPLSC, 1, 5);
            this.tableLayoutPanel1.Controls.Add(this.label8, 2, 0);
            this.tableLayoutPanel1.Controls.Add(this.dataGridViewPS, 2, 1);
            this.tableLayoutPanel1.Controls.Add(this.dataGridViewPLSC, 2, 4);
            this.tableLayoutPanel1.Controls.Add(this.label9, 2, 3);
            this.tableLayoutPanel1.Controls.Add(this.textBox5, 2, 2);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel3, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.treeViewPS, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.treeViewPLSC, 1, 4);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 6;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 40.47619F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 59.52381F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(665, 466);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label6.ForeColor = System.Drawing.Color.Navy;
            this.label6.Location = new System.Drawing.Point(33, 7);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(232, 13);
            this.label6.TabIndex = 0;
            this.label6.Text = "Платежная система";
            // 
            // textBoxPS
            // 
            this.textBoxPS.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxPS.Location = new System.Drawing.Point(33, 171);
            this.textBoxPS.Name = "textBoxPS";
            this.textBoxPS.Size = new System.Drawing.Size(232, 20);
            this.textBoxPS.TabIndex = 2;
            this.textBoxPS.Validating += new System.ComponentModel.CancelEventHandler(this.textBoxPS_Validating);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label7.ForeColor = System.Drawing.Color.Navy;
            this.label7.Location = new System.Drawing.Point(33, 205);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(232, 13);
            this.label7.TabIndex = 3;
            this.label7.Text = "Код пластика";
            // 
            // textBoxPLSC
            // 
            this.textBoxPLSC.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxPLSC.Location = new System.Drawing.Point(33, 438);
            this.textBoxPLSC.Name = "textBoxPLSC";
            this.textBoxPLSC.Size = new System.Drawing.Size(232, 20);
            this.textBoxPLSC.TabIndex = 5;
            this.textBoxPLSC.Validating += new System.ComponentModel.CancelEventHandler(this.textBoxPLSC_Validating);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label8.ForeColor = System.Drawing.Color.Navy;
            this.label8.Location = new System.Drawing.Point(271, 7);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(391, 13);
            this.label8.TabIndex = 6;
            this.label8.Text = "Параметры платежной системы";
            // 
            // dataGridViewPS
            // 
            this.dataGridViewPS.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewPS.Location = new System.Drawing.Point(271, 23);
            this.dataGridViewPS.Name = "dataGridViewPS";
            this.dataGridViewPS.Size = new System.Drawing.Size(391, 142);
            this.dataGridViewPS.TabIndex = 7;
            this.dataGridViewPS.Validating += new System.ComponentModel.CancelEventHandler(this.dataGridViewPS_Validating);
            // 
            // dataGridViewPLSC
            // 
            this.dataGridViewPLSC.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewPLSC.Location = new System.Drawing.Point(271, 221);
            this.dataGridViewPLSC.Name = "dataGridViewPLSC";
            this.dataGridViewPLSC.Size = new System.Drawing.Size(391, 211);
            this.dataGridViewPLSC.TabIndex = 8;
            this.dataGridViewPLSC.Validating += new System.ComponentModel.CancelEventHandler(this.dataGridViewPLSC_Validating);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label9.ForeColor = System.Drawing.Color.Navy;
            this.label9.Location = new System.Drawing.Point(271, 205);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(391, 13);
            this.label9.TabIndex = 9;
            this.label9.Text = "Параметры пластика";
            // 
            // textBox5
            // 
            this.textBox5.Location = new System.Drawing.Point(271, 171);
            this.textBox5.Name = "textBox5";
            this.textBox5.Size = new System.Drawing.Size(100, 20);
            this.textBox5.TabIndex = 10;
            this.textBox5.Visible = false;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel2.Controls.Add(this.buttonAddPS, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.buttonDelPS, 0, 1);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 23);
            this.tableLayoutPanel2.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 2;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(30, 142);
            this.tableLayoutPanel2.TabIndex = 11;
            // 
            // buttonAddPS
            // 
            this.buttonAddPS.Dock = System.Windows.Forms.DockStyle.Top;
            this.buttonAddPS.Image = ((System.Drawing.Image)(resources.GetObject("buttonAddPS.Image")));
            this.buttonAddPS.Location = new System.Drawing.Point(3, 3);
            this.buttonAddPS.Name = "buttonAddPS";
            this.buttonAddPS.Size = new System.Drawing.Size(24, 23);
            this.buttonAddPS.TabIndex = 0;
            this.buttonAddPS.Text = " Добавить платежную систему";
            this.buttonAddPS.UseVisualStyleBackColor = true;
            this.buttonAddPS.Click += new System.EventHandler(this.buttonAddPS_Click);
            // 
            // buttonDelPS
            // 
            this.buttonDelPS.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.buttonDelPS.Image = ((System.Drawing.Image)(resources.GetObject("buttonDelPS.Image")));
            this.buttonDelPS.Location = new System.Drawing.Point(3, 116);
            this.buttonDelPS.Name = "buttonDelPS";
            this.buttonDelPS.Size = new System.Drawing.Size(24, 23);
            this.buttonDelPS.TabIndex = 1;
            this.buttonDelPS.Text = " Удалить платежную систему";
            this.buttonDelPS.UseVisualStyleBackColor = true;
            this.buttonDelPS.Click += new System.EventHandler(this.buttonDelPS_Click);
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.ColumnCount = 1;
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel3.Controls.Add(this.buttonAddPLSC, 0, 0);
            this.tableLayoutPanel3.Controls.Add(this.buttonDelPLSC, 0, 1);
            this.tableLayoutPanel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel3.Location = new System.Drawing.Point(0, 221);
            this.tableLayoutPanel3.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 2;
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel3.Size = new System.Drawing.Size(30, 211);
            this.tableLayoutPanel3.TabIndex = 12;
            // 
            // buttonAddPLSC
            // 
            this.buttonAddPLSC.Dock = System.Windows.Forms.DockStyle.Top;
            this.buttonAddPLSC.Image = ((System.Drawing.Image)(resources.GetObject("buttonAddPLSC.Image")));
            this.buttonAddPLSC.Location = new System.Drawing.Point(3, 3);
            this.buttonAddPLSC.Name = "buttonAddPLSC";
            this.buttonAddPLSC.Size = new System.Drawing.Size(24, 23);
            this.buttonAddPLSC.TabIndex = 0;
            this.buttonAddPLSC.Text = " Добавить код пластика";
            this.buttonAddPLSC.UseVisualStyleBackColor = true;
            this.buttonAddPLSC.Click += new System.EventHandler(this.buttonAddPLSC_Click);
            // 
            // buttonDelPLSC
            // 
            this.buttonDelPLSC.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.buttonDelPLSC.Image = ((System.Drawing.Image)(resources.GetObject("buttonDelPLSC.Image")));
            this.buttonDelPLSC.Location = new System.Drawing.Point(3, 185);
            this.buttonDelPLSC.Name = "buttonDelPLSC";
            this.buttonDelPLSC.Size = new System.Drawing.Size(24, 23);
            this.buttonDelPLSC.TabIndex = 1;
            this.buttonDelPLSC.Text = " Удалить код пластика";
            this.buttonDelPLSC.UseVisualStyleBackColor = true;
            this.buttonDelPLSC.Click += new System.EventHandler(this.buttonDelPLSC_Click);
            // 
            // treeViewPS
            // 
            this.treeViewPS.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeViewPS.FullRowSelect = true;
            this.treeViewPS.HideSelection = false;
            this.treeViewPS.Location = new System.Drawing.Point(33, 23);
            this.treeViewPS.Name = "treeViewPS";
            this.treeViewPS.ShowLines = false;
            this.treeViewPS.ShowPlusMinus = false;
            this.treeViewPS.ShowRootLines = false;
            this.treeViewPS.Size = new System.Drawing.Size(232, 142);
            this.treeViewPS.TabIndex = 13;
            this.treeViewPS.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewPS_AfterSelect);
            // 
            // treeViewPLSC
            // 
            this.treeViewPLSC.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeViewPLSC.FullRowSelect = true;
            this.treeViewPLSC.HideSelection = false;
            this.treeViewPLSC.Location = new System.Drawing.Point(33, 221);
            this.treeViewPLSC.Name = "treeViewPLSC";
            this.treeViewPLSC.ShowLines = false;
            this.treeViewPLSC.ShowPlusMinus = false;
            this.treeViewPLSC.ShowRootLines = false;
            this.treeViewPLSC.Size = new System.Drawing.Size(232, 211);
            this.treeViewPLSC.TabIndex = 14;
            this.treeViewPLSC.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeViewPLSC_BeforeSelect);
            this.treeViewPLSC.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewPLSC_AfterSelect);
            // 
            // tabPageSO
            // 
            this.tabPageSO.Controls.Add(this.panelSOFill);
            this.tabPageSO.Controls.Add(this.toolStrip1);
            this.tabPageSO.Location = new System.Drawing.Point(4, 22);
            this.tabPageSO.Name = "tabPageSO";
            this.tabPageSO.Size = new System.Drawing.Size(665, 466);
            this.tabPageSO.TabIndex = 3;
            this.tabPageSO.Text = "Внешние настройки";
            this.tabPageSO.UseVisualStyleBackColor = true;
            // 
            // panelSOFill
            // 
            this.panelSOFill.Controls.Add(this.splitContainer1);
            this.panelSOFill.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelSOFill.Location = new System.Drawing.Point(0, 25);
            this.panelSOFill.Name = "panelSOFill";
            this.panelSOFill.Size = new System.Drawing.Size(665, 441);
            this.panelSOFill.TabIndex = 1;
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
            this.splitContainer1.Size = new System.Drawing.Size(665, 441);
            this.splitContainer1.SplitterDistance = 221;
            this.splitContainer1.TabIndex = 0;
            // 
            // treeViewEX
            // 
            this.treeViewEX.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeViewEX.Location = new System.Drawing.Point(0, 0);
            this.treeViewEX.Name = "treeViewEX";
            this.treeViewEX.Size = new System.Drawing.Size(219, 439);
            this.treeViewEX.TabIndex = 0;
            // 
            // tableLayoutPanel4
            // 
            this.tableLayoutPanel4.ColumnCount = 3;
            this.tableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 37.5F));
            this.tableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 62.5F));
            this.tableLayoutPanel4.Controls.Add(this.labelEl, 1, 0);
            this.tableLayoutPanel4.Controls.Add(this.textBox1, 1, 2);
            this.tableLayoutPanel4.Controls.Add(this.labelElInfo, 2, 0);
            this.tableLayoutPanel4.Controls.Add(this.dataGridView1, 2, 1);
            this.tableLayoutPanel4.Controls.Add(this.textBox2, 2, 2);
            this.tableLayoutPanel4.Controls.Add(this.tableLayoutPanel5, 0, 1);
            this.tableLayoutPanel4.Controls.Add(this.treeView1, 1, 1);
            this.tableLayoutPanel4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel4.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel4.Name = "tableLayoutPanel4";
            this.tableLayoutPanel4.RowCount = 3;
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel4.Size = new System.Drawing.Size(438, 439);
            this.tableLayoutPanel4.TabIndex = 2;
            // 
            // labelEl
            // 
            this.labelEl.AutoSize = true;
            this.labelEl.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.labelEl.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelEl.ForeColor = System.Drawing.Color.Navy;
            this.labelEl.Location = new System.Drawing.Point(33, 7);
            this.labelEl.Name = "labelEl";
            this.labelEl.Size = new System.Drawing.Size(147, 13);
            this.labelEl.TabIndex = 0;
            this.labelEl.Text = "Платежная система";
            // 
            // textBox1
            // 
            this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox1.Location = new System.Drawing.Point(33, 412);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(147, 20);
            this.textBox1.TabIndex = 2;
            // 
            // labelElInfo
            // 
            this.labelElInfo.AutoSize = true;
            this.labelElInfo.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.labelElInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelElInfo.ForeColor = System.Drawing.Color.Navy;
            this.labelElInfo.Location = new System.Drawing.Point(186, 7);
            this.labelElInfo.Name = "labelElInfo";
            this.labelElInfo.Size = new System.Drawing.Size(249, 13);
            this.labelElInfo.TabIndex = 6;
            this.labelElInfo.Text = "Параметры платежной системы";
            // 
            // dataGridView1
            // 
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(186, 23);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Size = new System.Drawing.Size(249, 383);
            this.dataGridView1.TabIndex = 7;
            // 
            // textBox2
            // 
            this.textBox2.Location = new System.Drawing.Point(186, 412);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(100, 20);
            this.textBox2.TabIndex = 10;
            this.textBox2.Visible = false;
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
            this.tableLayoutPanel5.Size = new System.Drawing.Size(30, 383);
            this.tableLayoutPanel5.TabIndex = 11;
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
            // button2
            // 
            this.button2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.button2.Image = ((System.Drawing.Image)(resources.GetObject("button2.Image")));
            this.button2.Location = new System.Drawing.Point(3, 357);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(24, 23);
            this.button2.TabIndex = 1;
            this.button2.Text = " Удалить платежную систему";
            this.button2.UseVisualStyleBackColor = true;
            // 
            // treeView1
            // 
            this.treeView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView1.FullRowSelect = true;
            this.treeView1.HideSelection = false;
            this.treeView1.Location = new System.Drawing.Point(33, 23);
            this.treeView1.Name = "treeView1";
            this.treeView1.ShowLines = false;
            this.treeView1.ShowPlusMinus = false;
            this.treeView1.ShowRootLines = false;
            this.treeView1.Size = new System.Drawing.Size(147, 383);
            this.treeView1.TabIndex = 13;
            // 
            // toolStrip1
            // 
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(665, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // UserControlEditSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tabControl1);
            this.Name = "UserControlEditSettings";
            this.Size = new System.Drawing.Size(673, 492);
            this.Load += new System.EventHandler(this.UserControlEditSettings_Load);
            this.tabControl1.ResumeLayout(false);
            this.tabPageS.ResumeLayout(false);
            this.tabPageS.PerformLayout();
            this.tabPageE.ResumeLayout(false);
            this.panelFillV2.ResumeLayout(false);
            this.tabPageUCS.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPS)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPLSC)).EndInit();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel3.ResumeLayout(false);
            this.tabPageSO.ResumeLayout(false);
            this.tabPageSO.PerformLayout();
            this.panelSOFill.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.tableLayoutPanel4.ResumeLayout(false);
            this.tableLayoutPanel4.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.tableLayoutPanel5.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPageS;
        private System.Windows.Forms.Button buttonF;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBoxF;
        private System.Windows.Forms.TabPage tabPageE;
        private System.Windows.Forms.Panel panelFillV2;
        private System.Windows.Forms.TabPage tabPageUCS;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox textBoxPS;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox textBoxPLSC;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.DataGridView dataGridViewPS;
        private System.Windows.Forms.DataGridView dataGridViewPLSC;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox textBox5;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.Button buttonAddPS;
        private System.Windows.Forms.Button buttonDelPS;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel3;
        private System.Windows.Forms.Button buttonAddPLSC;
        private System.Windows.Forms.Button buttonDelPLSC;
        private System.Windows.Forms.TreeView treeViewPS;
        private System.Windows.Forms.TreeView treeViewPLSC;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelV2;
        private System.Windows.Forms.TabPage tabPageSO;
        private System.Windows.Forms.Panel panelSOFill;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.TreeView treeViewEX;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel4;
        private System.Windows.Forms.Label labelEl;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Label labelElInfo;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel5;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.TreeView treeView1;
        private System.Windows.Forms.ToolStrip toolStrip1;
    }
}
