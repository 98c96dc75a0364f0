namespace DPServiceForm
{
    partial class DialogSettings
    {
        /// <summary>
        /// Контейнер компонентов окна
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Освободить используемые ресурсы
        /// </summary>
        /// <param name="disposing">Признак освобождения управляемых ресурсов</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Создание элементов управления окна
        /// </summary>
        private void InitializeComponent()
        {
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.panelBottom = new System.Windows.Forms.Panel();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.panelFill = new System.Windows.Forms.Panel();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPageRun = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.dateTimePickerE = new System.Windows.Forms.DateTimePicker();
            this.label3 = new System.Windows.Forms.Label();
            this.dateTimePickerS = new System.Windows.Forms.DateTimePicker();
            this.label2 = new System.Windows.Forms.Label();
            this.checkBoxS = new System.Windows.Forms.CheckBox();
            this.groupBoxA = new System.Windows.Forms.GroupBox();
            this.numericUpDownI = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBoxE = new System.Windows.Forms.GroupBox();
            this.radioButtonA = new System.Windows.Forms.RadioButton();
            this.radioButtonH = new System.Windows.Forms.RadioButton();
            this.panelBottom.SuspendLayout();
            this.panelFill.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPageRun.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBoxA.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownI)).BeginInit();
            this.groupBoxE.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(731, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // panelBottom
            // 
            this.panelBottom.Controls.Add(this.buttonCancel);
            this.panelBottom.Controls.Add(this.buttonOK);
            this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelBottom.Location = new System.Drawing.Point(0, 471);
            this.panelBottom.Name = "panelBottom";
            this.panelBottom.Size = new System.Drawing.Size(731, 64);
            this.panelBottom.TabIndex = 1;
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(409, 18);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "Отмена";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(207, 20);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 0;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // panelFill
            // 
            this.panelFill.Controls.Add(this.tabControl1);
            this.panelFill.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelFill.Location = new System.Drawing.Point(0, 25);
            this.panelFill.Name = "panelFill";
            this.panelFill.Size = new System.Drawing.Size(731, 446);
            this.panelFill.TabIndex = 2;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPageRun);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(731, 446);
            this.tabControl1.TabIndex = 0;
            // 
            // tabPageRun
            // 
            this.tabPageRun.Controls.Add(this.groupBox1);
            this.tabPageRun.Controls.Add(this.groupBoxA);
            this.tabPageRun.Controls.Add(this.groupBoxE);
            this.tabPageRun.Location = new System.Drawing.Point(4, 22);
            this.tabPageRun.Name = "tabPageRun";
            this.tabPageRun.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageRun.Size = new System.Drawing.Size(723, 420);
            this.tabPageRun.TabIndex = 0;
            this.tabPageRun.Text = "Запуск";
            this.tabPageRun.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.dateTimePickerE);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.dateTimePickerS);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.checkBoxS);
            this.groupBox1.Location = new System.Drawing.Point(113, 188);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(457, 111);
            this.groupBox1.TabIndex = 6;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Запуск по расписанию";
            // 
            // dateTimePickerE
            // 
            this.dateTimePickerE.CustomFormat = "HH:mm:ss";
            this.dateTimePickerE.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dateTimePickerE.Location = new System.Drawing.Point(353, 57);
            this.dateTimePickerE.Name = "dateTimePickerE";
            this.dateTimePickerE.ShowUpDown = true;
            this.dateTimePickerE.Size = new System.Drawing.Size(77, 20);
            this.dateTimePickerE.TabIndex = 10;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(247, 63);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(96, 13);
            this.label3.TabIndex = 9;
            this.label3.Text = "Время окончания";
            // 
            // dateTimePickerS
            // 
            this.dateTimePickerS.CustomFormat = "HH:mm:ss";
            this.dateTimePickerS.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dateTimePickerS.Location = new System.Drawing.Point(353, 31);
            this.dateTimePickerS.Name = "dateTimePickerS";
            this.dateTimePickerS.ShowUpDown = true;
            this.dateTimePickerS.Size = new System.Drawing.Size(77, 20);
            this.dateTimePickerS.TabIndex = 8;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(247, 35);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(78, 13);
            this.label2.TabIndex = 7;
            this.label2.Text = "Время начала";
            // 
            // checkBoxS
            // 
            this.checkBoxS.AutoSize = true;
            this.checkBoxS.Location = new System.Drawing.Point(19, 34);
            this.checkBoxS.Name = "checkBoxS";
            this.checkBoxS.Size = new System.Drawing.Size(140, 17);
            this.checkBoxS.TabIndex = 3;
            this.checkBoxS.Text = "Обмен по расписанию";
            this.checkBoxS.UseVisualStyleBackColor = true;
            this.checkBoxS.CheckedChanged += new System.EventHandler(this.checkBoxS_CheckedChanged);
            // 
            // groupBoxA
            // 
            this.groupBoxA.Controls.Add(this.numericUpDownI);
            this.groupBoxA.Controls.Add(this.label1);
            this.groupBoxA.Location = new System.Drawing.Point(344, 85);
            this.groupBoxA.Name = "groupBoxA";
            this.groupBoxA.Size = new System.Drawing.Size(226, 88);
            this.groupBoxA.TabIndex = 5;
            this.groupBoxA.TabStop = false;
            this.groupBoxA.Text = "Параметры автоматического запуска";
            // 
            // numericUpDownI
            // 
            this.numericUpDownI.Location = new System.Drawing.Point(122, 33);
            this.numericUpDownI.Maximum = new decimal(new int[] {
            86400,
            0,
            0,
            0});
            this.numericUpDownI.Name = "numericUpDownI";
            this.numericUpDownI.Size = new System.Drawing.Size(77, 20);
            this.numericUpDownI.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(16, 35);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Интервал запуска";
            // 
            // groupBoxE
            // 
            this.groupBoxE.Controls.Add(this.radioButtonA);
            this.groupBoxE.Controls.Add(this.radioButtonH);
            this.groupBoxE.Location = new System.Drawing.Point(113, 85);
            this.groupBoxE.Name = "groupBoxE";
            this.groupBoxE.Size = new System.Drawing.Size(225, 88);
            this.groupBoxE.TabIndex = 4;
            this.groupBoxE.TabStop = false;
            this.groupBoxE.Text = "Запуск";
            // 
            // radioButtonA
            // 
            this.radioButtonA.AutoSize = true;
            this.radioButtonA.Location = new System.Drawing.Point(19, 45);
            this.radioButtonA.Name = "radioButtonA";
            this.radioButtonA.Size = new System.Drawing.Size(103, 17);
            this.radioButtonA.TabIndex = 1;
            this.radioButtonA.TabStop = true;
            this.radioButtonA.Text = "Автоматически";
            this.radioButtonA.UseVisualStyleBackColor = true;
            // 
            // radioButtonH
            // 
            this.radioButtonH.AutoSize = true;
            this.radioButtonH.Location = new System.Drawing.Point(19, 22);
            this.radioButtonH.Name = "radioButtonH";
            this.radioButtonH.Size = new System.Drawing.Size(67, 17);
            this.radioButtonH.TabIndex = 0;
            this.radioButtonH.TabStop = true;
            this.radioButtonH.Text = "Вручную";
            this.radioButtonH.UseVisualStyleBackColor = true;
            this.radioButtonH.CheckedChanged += new System.EventHandler(this.radioButtonH_CheckedChanged);
            // 
            // DialogSettings
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(731, 535);
            this.Controls.Add(this.panelFill);
            this.Controls.Add(this.panelBottom);
            this.Controls.Add(this.toolStrip1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DialogSettings";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Настройки";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DialogSettings_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.DialogSettings_FormClosed);
            this.Load += new System.EventHandler(this.DialogSettings_Load);
            this.panelBottom.ResumeLayout(false);
            this.panelFill.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabPageRun.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBoxA.ResumeLayout(false);
            this.groupBoxA.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownI)).EndInit();
            this.groupBoxE.ResumeLayout(false);
            this.groupBoxE.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.Panel panelBottom;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Panel panelFill;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPageRun;
        private System.Windows.Forms.GroupBox groupBoxA;
        private System.Windows.Forms.NumericUpDown numericUpDownI;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBoxE;
        private System.Windows.Forms.RadioButton radioButtonA;
        private System.Windows.Forms.RadioButton radioButtonH;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox checkBoxS;
        private System.Windows.Forms.DateTimePicker dateTimePickerE;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.DateTimePicker dateTimePickerS;
        private System.Windows.Forms.Label label2;
    }
}
