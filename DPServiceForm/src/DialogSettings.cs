using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using ServiceInterfaces;

namespace DPServiceForm
{
    /// <summary>
    /// Диалоговое окно настроек
    /// </summary>
    public partial class DialogSettings : Form
    {
        /// <summary>
        /// May be null. List order is the order of the module tabs, the loading and the
        /// check-and-save on OK.
        /// </summary>
        List<IMultiEditSettings> list;      // Список настроек от модулей обмена
        /// <summary>
        /// Edited in place by this dialog and by every module. Nothing here writes it to disk.
        /// </summary>
        XmlDocument docIni;                 // XML документ файла настройки
        bool IsAutomaticRun;                // Признак доступности настроек запуска

        RunSettings runSettings;            // Текущие настройки запуска


        /// <summary>
        /// Реализует конструктор для окна dialog "DialogSettings"
        /// </summary>
        /// <param name="docIni">XML документ настройки</param>
        /// <param name="list">Список настроек от модулей обмена</param>
        /// <param name="IsAutomaticRun">Признак доступности настроек запуска</param>
        public DialogSettings(XmlDocument docIni, List<IMultiEditSettings> list, bool IsAutomaticRun)
        {
            this.docIni = docIni;
            this.list = list;
            this.IsAutomaticRun = IsAutomaticRun;
            // Must exist before Load: SetDefaultXML writes its initial values into any missing
            // nodes.
            runSettings = new ServiceInterfaces.RunSettings();
            InitializeComponent();
        }

        /// <summary>
        /// Событие при открытии окна
        /// </summary>
        /// <param name="sender">Родительский элемент</param>
        /// <param name="e">Аргумент события</param>
        private void DialogSettings_Load(object sender, EventArgs e)
        {
            try
            {
                if (IsAutomaticRun)
                {
                    // Обработка настроек запуска

                    // Задать настройки по умолчяанию в XML, если их нет
                    SetDefaultXML();

                    // Задать внутренние настройки запуска из XML
                    SetExchangeSettingsFromXML();

                    // Отобразить настройки запуска на форме
                    FromExchangeSettingsToControls();

                }
                else
                {
                    // Удалить вкладку настройки запуска
                    tabControl1.TabPages.Remove(tabPageRun);
                }


                string error = "";                  // Текст ошибки

                UserControl uc = null;              // User Control от модели обмена для создания закладки на окне

                TabPage tabPage = null;             // Закладка на окне

                if (list != null)
                {

                    // Проверить все модули обмена
                    foreach (IMultiEditSettings obj in list)
                    {
                        tabPage = null;

                        // A module without an edit control gets no tab but is still loaded,
                        // checked and saved.
                        if (obj.UserControlForEdit != null)
                        {
                            // Добавить закладку на окно будущих настроек
                            uc = (UserControl)obj.UserControlForEdit;
                            // The module's own control instance is placed on the new tab and fills
                            // it.
                            uc.Dock = System.Windows.Forms.DockStyle.Fill;

                            // Создать закладку
                            tabPage = new TabPage(obj.GetNamePage());
                            tabPage.Controls.Add(uc);
                            // Module tabs follow the Run tab, which the designer adds first.
                            tabControl1.TabPages.Add(tabPage);
                        }

                        // Получить из объекта обмена настройки и показать их на закладке
                        try
                        {
                            // A failing module only shows its message. The other modules still
                            // load, and the dialog stays open.
                            if (obj.SetSettings(docIni, out error) == false)
                            {
                                throw new Exception(error);
                            }

                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);

                        }

                    }

                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                // DialogResult is not OK here, so FormClosing saves nothing.
                this.Close();

            }

        }

        /// <summary>
        /// Событие при закрытии окна
        /// </summary>
        /// <param name="sender">Родительский элемент</param>
        /// <param name="e">Аргумент события</param>
        private void DialogSettings_FormClosed(object sender, FormClosedEventArgs e)
        {


        }

        /// <summary>
        /// Событие при закрытии окна
        /// </summary>
        /// <param name="sender">Родительский элемент</param>
        /// <param name="e">Аргумент события</param>
        private void DialogSettings_FormClosing(object sender, FormClosingEventArgs e)
        {
            // On application exit or Windows shutdown, nothing is checked or saved. Otherwise
            // e.Cancel could block the shutdown.
            if ((e.CloseReason == CloseReason.ApplicationExitCall) ||
                        (e.CloseReason == CloseReason.WindowsShutDown))
            {
                return;
            }

            // Если нажата кнопка ОК
            if (this.DialogResult == DialogResult.OK)
            {
                try
                {
                    

                    // Run settings are saved only when their tab was shown and loaded.
                    if (IsAutomaticRun)
                    {
                        // Сохранить настройки запуска
                        this.runSettings.IsAutomaticRun = radioButtonA.Checked;

                        // In manual mode the interval and schedule keep the values read from the XML.
                        if (radioButtonA.Checked)
                        {
                            // Перегрузить настройки запуска из controlss
                            FromControlsToExchangeSettings();
                        }

                        // Занести все настройки с формы в XML
                        SetXMLFromExchangeSettings();
                    }

                    // By this point docIni already holds the new run settings. Cancelling the
                    // close does not take them back.
                    string error = "";                  // Текст ошибки

                    if (list != null)
                    {
                        // Проверить все модули обмена
                        foreach (IMultiEditSettings obj in list)
                        {

                            // Проверить на корректность значения на закладках
                            if (obj.CheckSettings(out error) == false)
                            {
                                // Modules are checked and saved one at a time. The first failure
                                // stops the loop, and the modules before it have already written
                                // to docIni.
                                throw new Exception(error);
                            }

                            // Сохранить настройки из объекта обмена
                            if (obj.GetSettings(docIni, out error) == false)
                            {
                                throw new Exception(error);
                            }
                        }

                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);

                    // Keeps the dialog open so the user can correct the value and press OK again.
                    e.Cancel = true;

                }

            }

        }


        /// <summary>
        /// Задать значения по умолчанию в XML, если их нет
        /// </summary>
        private void SetDefaultXML()
        {
            XmlNode node;        // Текущий узил
                                 // Задать отдельные ветки XML файла настроек в документе

            node = docIni.DocumentElement.SelectSingleNode("SettingsRun");
            // Nodes are created only when missing, and existing values are never overwritten. A
            // document without a root element throws here, and Load closes the dialog.
            if (node == null)
            {
                node = docIni.CreateElement("SettingsRun");
                docIni.DocumentElement.AppendChild(node);
            }

            XmlNode nodeSettingsRun = node;

            // Задать настройки запуска
            node = nodeSettingsRun.SelectSingleNode("AutomaticRun");
            if (node == null)
            {
                node = docIni.CreateElement("AutomaticRun");
                nodeSettingsRun.AppendChild(node);
                // bool.ToString writes "True" or "False", which the reader compares
                // case-insensitively.
                node.InnerText = this.runSettings.IsAutomaticRun.ToString();
            }
            node = nodeSettingsRun.SelectSingleNode("Interval");
            if (node == null)
            {
                node = docIni.CreateElement("Interval");
                nodeSettingsRun.AppendChild(node);
                node.InnerText = this.runSettings.interval.ToString();
            }
            node = nodeSettingsRun.SelectSingleNode("ScheduleRun");
            if (node == null)
            {
                node = docIni.CreateElement("ScheduleRun");
                nodeSettingsRun.AppendChild(node);
                node.InnerText = this.runSettings.IsScheduleRun.ToString();
            }

            // Если есть расписание запуска, то задать начальное и конечное время
            if (this.runSettings.IsScheduleRun == true)
            {
                // This runs before the XML is read, so it is reached only when a fresh RunSettings
                // already has IsScheduleRun set.
                node = nodeSettingsRun.SelectSingleNode("StartTime");
                if (node == null)
                {
                    node = docIni.CreateElement("StartTime");
                    nodeSettingsRun.AppendChild(node);
                    // Only the time of day is stored, for example "08:30:00". The date part is
                    // dropped.
                    node.InnerText = this.runSettings.startTime.ToString("HH:mm:ss");
                }
                node = nodeSettingsRun.SelectSingleNode("EndTime");
                if (node == null)
                {
                    node = docIni.CreateElement("EndTime");
                    nodeSettingsRun.AppendChild(node);
                    node.InnerText = this.runSettings.endTime.ToString("HH:mm:ss");
                }
            }

        }

        /// <summary>
        /// Задать внутренние настройки запуска из XML
        /// </summary>
        private void SetExchangeSettingsFromXML()
        {
            XmlNode node;        // Текущий узил

            node = docIni.DocumentElement.SelectSingleNode("SettingsRun/AutomaticRun");
            if ((node != null) && (node.InnerText.Trim().Length > 0))
            {
                // Автоматический запуск
                this.runSettings.IsAutomaticRun = false;
                // Only "true" in any letter case gives true. Any other non-empty text gives false,
                // while an empty or missing node keeps the current value.
                if (node.InnerText.Trim().ToUpper() == "TRUE")
                {
                    this.runSettings.IsAutomaticRun = true;
                }
            }

            // Интервал запуска, если равен нулю, то задать нормальное значение
            if (this.runSettings.interval == 0)
            {
                // 3600 seconds is one hour, used when the XML gives no positive interval.
                this.runSettings.interval = 3600;       // Один час по умолчанию
            }

            node = docIni.DocumentElement.SelectSingleNode("SettingsRun/Interval");
            if ((node != null) && (node.InnerText.Trim().Length > 0))
            {
                // Интервал запуска
                int interval = 0;
                // int.Parse throws on non-numeric or overflowing text, and the outer catch in Load
                // then closes the dialog. A zero or negative value is ignored and the previous
                // interval stays.
                interval = int.Parse(node.InnerText.Trim());
                if (interval > 0)
                {
                    // Время задано в секундах
                    this.runSettings.interval = interval;
                }

                if (this.runSettings.interval <= 0)
                {
                    throw new Exception("Неверно задан интервал запуска обмена (" + this.runSettings.interval + ")");
                }
            }

            node = docIni.DocumentElement.SelectSingleNode("SettingsRun/ScheduleRun");
            if ((node != null) && (node.InnerText.Trim().Length > 0))
            {
                // Использовать расписание
                this.runSettings.IsScheduleRun = false;
                if (node.InnerText.Trim().ToUpper() == "TRUE")
                {
                    this.runSettings.IsScheduleRun = true;
                }
            }

            // Обработать начальное и конечное время расписания запуска
            if (this.runSettings.IsScheduleRun)
            {
                string sstart = "";             // Начальное время
                string send = "";               // Конечное время
                DateTime dt = System.DateTime.Now;  // Время

                // DateTime.MinValue marks a time that is not given. Both missing means no time
                // window. Exactly one missing, or start not before end, is an error.
                this.runSettings.startTime = System.DateTime.MinValue;
                node = docIni.DocumentElement.SelectSingleNode("SettingsRun/StartTime");
                if ((node != null) && (node.InnerText.Trim().Length > 0))
                {
                    sstart = node.InnerText.Trim();
                    // DateTime.Parse reads the current culture and gives the stored time today's
                    // date, so "08:30:00" becomes today at 08:30. Text that cannot be parsed
                    // throws, and Load closes the dialog.
                    dt = DateTime.Parse(sstart);
                    this.runSettings.startTime = dt;
                }

                this.runSettings.endTime = System.DateTime.MinValue;
                node = docIni.DocumentElement.SelectSingleNode("SettingsRun/EndTime");
                if ((node != null) && (node.InnerText.Trim().Length > 0))
                {
                    send = node.InnerText.Trim();
                    dt = DateTime.Parse(send);
                    this.runSettings.endTime = dt;
                }

                if (((this.runSettings.startTime == System.DateTime.MinValue)
                    && (this.runSettings.endTime != System.DateTime.MinValue)) ||
                    ((this.runSettings.startTime != System.DateTime.MinValue)
                    && (this.runSettings.endTime == System.DateTime.MinValue)))
                {
                    throw new Exception("Неверно задано начальное (" + sstart
                        + ") или конечное (" + send + ") время запуска.");

                }

                if ((this.runSettings.startTime != System.DateTime.MinValue) &&
                    (this.runSettings.endTime != System.DateTime.MinValue) &&
                    (this.runSettings.startTime >= this.runSettings.endTime))
                {
                    // The window must lie within one day. For example, 22:00:00 to 06:00:00 is
                    // rejected because start >= end.
                    throw new Exception("Неверно задано начальное (" + sstart
                        + ") или конечное (" + send + ") время запуска.");
                }

            }

        }

        /// <summary>
        /// Отобразить параметры запуска на форме
        /// </summary>
        private void FromExchangeSettingsToControls()
        {
            // Присвоить значения элементов вкладки Run
            this.radioButtonA.Checked = runSettings.IsAutomaticRun;
            // NumericUpDown throws ArgumentOutOfRangeException outside 0..86400. An Interval above
            // 86400 in the XML therefore reaches the outer catch in Load and closes the dialog.
            this.numericUpDownI.Value = (decimal)runSettings.interval;
            this.checkBoxS.Checked = runSettings.IsScheduleRun;

            try
            {
                // DateTimePicker rejects dates before its MinDate. DateTime.MinValue, the "no time
                // set" marker, is below it, so the exception is swallowed and the picker keeps its
                // own current value.
                this.dateTimePickerS.Value = runSettings.startTime;
            }
            catch
            {
                // ничего не делать
            }

            try
            {
                this.dateTimePickerE.Value = runSettings.endTime;
            }
            catch
            {
                // ничего не делать
            }


            if (this.runSettings.IsAutomaticRun)
            {

                // Автоматический обмен
                this.radioButtonA.Checked = true;
                this.groupBoxA.Enabled = true;

                // Если есть расписание запуска
                if (this.runSettings.IsScheduleRun)
                {

                    // Разрешить ввод расписания запуска
                    this.dateTimePickerS.Enabled = true;
                    this.dateTimePickerE.Enabled = true;

                }
                else
                {

                    // Запретить ввод расписания запуска
                    this.dateTimePickerS.Enabled = false;
                    this.dateTimePickerE.Enabled = false;

                }


            }
            else
            {

                // Ручной обмен
                this.radioButtonH.Checked = true;
                // Setting Checked raises radioButtonH_CheckedChanged, which also disables
                // groupBoxA.
                this.groupBoxA.Enabled = false;
            }


        }

        /// <summary>
        /// Загрузить данные из Controls во внутренние переменные настройки запуска
        /// </summary>
        private void FromControlsToExchangeSettings()
        {
            


            this.runSettings.IsAutomaticRun = this.radioButtonA.Checked;

            // Если автоматический обмен 
            if (this.radioButtonA.Checked == true)
            {
                // With the control's default Minimum of 0 and no decimal places, 0 is the only
                // value rejected here, and the cast below never loses a fraction.
                if (this.numericUpDownI.Value <= 0)
                {
                    throw new Exception("Неверно задан интервал запуска обмена (" +
                        this.numericUpDownI.Value + ")");
                }

                this.runSettings.interval = (int)this.numericUpDownI.Value;

                // The schedule flag is taken from the check box. The times below are copied only
                // when it is checked.
                this.runSettings.IsScheduleRun = this.checkBoxS.Checked;

                // Если есть расписание запуска
                if (this.checkBoxS.Checked == true)
                {

                    // Если одно из времен запуска не задано, а другое задано, то ERROR
                    if (((this.dateTimePickerS.Value == System.DateTime.MinValue)
                        && (this.dateTimePickerE.Value != System.DateTime.MinValue)) ||
                        ((this.dateTimePickerS.Value != System.DateTime.MinValue)
                        && (this.dateTimePickerE.Value == System.DateTime.MinValue)))
                    {
                        throw new Exception("Неверно задано начальное или конечное время запуска.");
                    }

                    // Если начальное время больше или равно конечному при заданных временах запуска, то ERROR
                    if ((this.dateTimePickerS.Value != System.DateTime.MinValue) &&
                        (this.dateTimePickerE.Value != System.DateTime.MinValue) &&
                        (this.dateTimePickerS.Value >= this.dateTimePickerE.Value))
                    {
                        throw new Exception("Неверно задано начальное или конечное время запуска.");
                    }

                    this.runSettings.startTime = this.dateTimePickerS.Value;
                    this.runSettings.endTime = this.dateTimePickerE.Value;
                }

            }

        }

        /// <summary>
        /// Занести данные из внутренних переменных настройки запуска в XML
        /// </summary>
        private void SetXMLFromExchangeSettings()
        {
            XmlNode node;        // Текущий узил
                                 // Задать отдельные ветки XML файла настроек в документе

            node = docIni.DocumentElement.SelectSingleNode("SettingsRun");
            if (node == null)
            {
                node = docIni.CreateElement("SettingsRun");
                docIni.DocumentElement.AppendChild(node);
            }
            XmlNode nodeSettingsRun = node;

            // Задать настройки запуска
            node = nodeSettingsRun.SelectSingleNode("AutomaticRun");
            if (node == null)
            {
                node = docIni.CreateElement("AutomaticRun");
                nodeSettingsRun.AppendChild(node);
            }
            // AutomaticRun is always overwritten, even when the node already exists.
            node.InnerText = this.runSettings.IsAutomaticRun.ToString();

            // Если ручной обмен, то все остальное не сохранить
            if (this.runSettings.IsAutomaticRun == false)
            {
                // In manual mode the Interval, ScheduleRun, StartTime and EndTime nodes stay as
                // they were.
                return;
            }

            node = nodeSettingsRun.SelectSingleNode("Interval");
            if (node == null)
            {
                node = docIni.CreateElement("Interval");
                nodeSettingsRun.AppendChild(node);
            }
            node.InnerText = this.runSettings.interval.ToString();

            node = nodeSettingsRun.SelectSingleNode("ScheduleRun");
            if (node == null)
            {
                node = docIni.CreateElement("ScheduleRun");
                nodeSettingsRun.AppendChild(node);
            }
            node.InnerText = this.runSettings.IsScheduleRun.ToString();

            // Если есть расписание запуска, то задать начальное и конечное время
            if (this.runSettings.IsScheduleRun == true)
            {
                // StartTime and EndTime are written only with the schedule on. With it off the old
                // nodes remain, but the reader ignores them because ScheduleRun is False.
                node = nodeSettingsRun.SelectSingleNode("StartTime");
                if (node == null)
                {
                    node = docIni.CreateElement("StartTime");
                    nodeSettingsRun.AppendChild(node);
                }
                // Only the time of day is saved, so the date the picker held is lost.
                node.InnerText = this.runSettings.startTime.ToString("HH:mm:ss");
                node = nodeSettingsRun.SelectSingleNode("EndTime");
                if (node == null)
                {
                    node = docIni.CreateElement("EndTime");
                    nodeSettingsRun.AppendChild(node);
                }
                node.InnerText = this.runSettings.endTime.ToString("HH:mm:ss");
            }

        }

        /// <summary>
        /// Событие при измененнии выбора -Ручной обмен-
        /// </summary>
        /// <param name="sender">Родительский элемент</param>
        /// <param name="e">Аргумент события</param>
        private void radioButtonH_CheckedChanged(object sender, EventArgs e)
        {
            // Also runs when radioButtonA is chosen, since both radio buttons share groupBoxE and
            // checking one clears the other.
            if (radioButtonH.Checked)
            {
                this.groupBoxA.Enabled = false;
            }
            else
            {
                this.groupBoxA.Enabled = true;
            }
        }

        /// <summary>
        /// Событие при измененнии состояния - Обмен по расписанию-
        /// </summary>
        /// <param name="sender">Родительский элемент</param>
        /// <param name="e">Аргумент события</param>
        private void checkBoxS_CheckedChanged(object sender, EventArgs e)
        {
            if (this.checkBoxS.Checked)
            {
                // Only the pickers are switched. checkBoxS itself stays usable.
                this.dateTimePickerS.Enabled = true;
                this.dateTimePickerE.Enabled = true;
            }
            else
            {
                this.dateTimePickerS.Enabled = false;
                this.dateTimePickerE.Enabled = false;
            }

        }


    }
}
