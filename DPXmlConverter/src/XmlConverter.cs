/*
 * A processing module made of two parts: EditSettings lets a host edit one directory path kept in
 * an XML settings document through a user control, and XmlConverter reads such a path and handles
 * each *.xml file found in it. EditSettings locates its own Module entry by the trimmed texts of
 * its Dll and Class children and creates the Settings and PathIni elements when they are missing.
 * SetSettings or DocSettings must supply the document before GetSettings, which writes into that
 * stored document. XmlConverter.Run resolves the path, calls ParseSettings then RecvFiles on the
 * ps field for each file, and forwards text events from ps to its own subscribers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using ServiceInterfaces;
using LorroDex;

namespace DPXmlConverter
{
    // ======================================================================
    // ======================================= Модуль редактирования настроек 
    // ======================================================================
    class EditSettings :  IMultiEditSettings
    {
        // настройки процессинга
        private XmlDocument docIni = null;

        // поле редактирования 
        UserControlEditSettings userControl = new UserControlEditSettings();

        // Получить имя вкладки на странице
        public string GetNamePage()
        {
          return "Xml конвертер";
        }

        // вернуть указатель на User Control
        public object UserControlForEdit 
        { 
            // The control is created with the object, so every caller gets the same instance that
            // SetSettings fills and that CheckSettings and GetSettings read.
            get { return userControl; } 
        }

        // получить/установить текущие настройки
        public XmlDocument DocSettings 
        {
          get
          {
            return docIni;
          }
          set
          {
            docIni = value;
          }
        }

        // Показать настройки
        public bool SetSettings(XmlDocument settings, out string errorMessage)
        {
            // Failures come back as false with the exception text rather than being thrown, e.g.
            // when the document has no matching Module entry.
            bool result = true;
            errorMessage = "";
            try
            {
                // получить текущие настройки
                docIni = settings;

                // получить указатель на данные 
                XmlNode node = GetNodeSettings();

                // выставить путь в поле редактирования
                userControl.SetTextBoxData(node.InnerText);
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                result = false;
            }

            return result;
        }

        // Вернуть указатель на данные в XML
        private XmlNode GetNodeSettings()
        {
            XmlNode result = null;

            // определить указатель на данные
            XmlNode node = null;

            // получить название модуля ядра
            XmlNodeList nodeL = docIni.DocumentElement.SelectNodes("Processing/Modules/Module");
            if (nodeL == null) throw (new Exception("Не найден элемент 'Module' в настройках модулей."));
            XmlNode nodeTemp = null;
            // Only the first Module whose Dll and Class texts match this module's names is used;
            // entries lacking either child are skipped.
            foreach (XmlNode eNode in nodeL)
            {
                // определение элемента Dll
                nodeTemp = eNode.SelectSingleNode("Dll");
                if (nodeTemp == null) continue;
                if (nodeTemp.InnerText.Trim() != "DPXmlConverter.dll") continue;

                // определение элемента Class
                nodeTemp = eNode.SelectSingleNode("Class");
                if (nodeTemp == null) continue;
                if (nodeTemp.InnerText.Trim() != "DPXmlConverter.XmlConverter") continue;

                // нашли необходимый элемент
                node = eNode;
                break;
            }

            // проверить нашли ли
            if (node == null) throw (new Exception("Не найдено описание модуля"));

            // проверить наличие записи Settings
            nodeTemp = node.SelectSingleNode("Settings");
            // Missing Settings and PathIni elements are created, so even a read through this
            // method edits docIni, and a later call finds these same nodes instead of adding
            // duplicates.
            if (nodeTemp == null) // тэга нет - добавить
            {
                nodeTemp = docIni.CreateElement("Settings");
                node.AppendChild(nodeTemp);
            }
            node = nodeTemp;

            // проверить наличие записи PathIni
            nodeTemp = node.SelectSingleNode("PathIni");
            if (nodeTemp == null) // тэга нет - добавить
            {
                nodeTemp = docIni.CreateElement("PathIni");
                node.AppendChild(nodeTemp);
            }
            node = nodeTemp;
            result = nodeTemp;

            return result;
        }

        // Проверка корректности данных
        public bool CheckSettings(out string errorMessage)
        {
            // Only existence is checked; a relative path is tested against the process's current
            // directory, while Run also tries it under the assembly's directory.
            bool result = true;
            errorMessage = "";
            try
            {
                // получить данные
                string path = userControl.GetTexBoxData();

                // проверить путь вводимых данных
                if(!Directory.Exists(path))
                    throw (new Exception("Каталога '" + path + "' не существует"));
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                result = false;
            };

            return result;
        }

        // Получить настройки
        public bool GetSettings(XmlDocument settings, out string errorMessage)
        {
            bool result = true;
            errorMessage = "";
            try
            {
                // получить указатель на данные 
                XmlNode node = GetNodeSettings();
                // The text goes into the PathIni node of docIni, the document stored by
                // SetSettings or DocSettings; the settings argument is not used.
                node.InnerText = userControl.GetTexBoxData();
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                result = false;
            };

            return result;
        }
    }

    public class XmlConverter: IDataProcessing
    {
        // Определение события onEventSetText
        public event ServiceInterfaces.EventSetText onEventSetText;

        // Определение события onEventSetProgress
        public event ServiceInterfaces.EventSetProgress onEventSetProgress;

        // Определение события onEventBreakService
        public event ServiceInterfaces.EventBreakService onEventBreakService;

        // настройка процессинга
        private ParserSettings ps = new ParserSettings();

        // ======================================================================
        // ============================================================= Инициализация 
        // ======================================================================

        public uint Init(XmlDocument docSettings, out string errMessage)
        {
            errMessage = "";
            // Init keeps no state and always reports success with 0.
            return 0;
        }

        // ======================================================================
        // ====================================================================== RUN 
        // ======================================================================
        public uint Run(Dictionary<string, object> listParameters, XmlDocument docSettings, out string errMessage)
        {
            errMessage = "";
            uint ret = 0;
            // The forwarding handler is attached for each Run and removed in finally, so repeated
            // runs do not forward a message more than once; removal with a new delegate works
            // because delegates with the same target and method compare equal.
            ps.onEventSetText += new EventSetText(ps_onEventSetText);

            try
            {
                // проверка наличия настроек
                if (docSettings == null || docSettings.DocumentElement == null)
                    throw new Exception("Не заданы настройки.");

                // получить каталог с настройками
                XmlNode node = docSettings.DocumentElement.SelectSingleNode("Settings/PathIni");
                if (node == null || node.InnerText.Trim().Length <= 0)
                    throw new Exception("Не задан путь к файлам настроек.");

                string pathSettings = node.InnerText.Trim();

                // относительный путь отсчитать от каталога сборки
                if (!System.IO.Directory.Exists(pathSettings) && !System.IO.Path.IsPathRooted(pathSettings))
                    pathSettings = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + pathSettings;

                if (!System.IO.Directory.Exists(pathSettings))
                    throw new Exception("Не найден путь к файлам настроек : '" + pathSettings + "'");

                // получить список файлов с настройками
                string[] listFileSettings = null;
                // Only .xml files directly in that directory are taken; subdirectories are not
                // searched, and with no files the run succeeds having done nothing.
                listFileSettings = System.IO.Directory.GetFiles(pathSettings, "*.xml");

                foreach (string filePathName in listFileSettings)
                {
                    // A failing file is reported through onEventSetText with id 1 and its message,
                    // and the loop moves on, so one bad file does not fail the run.
                    try
                    {
                        // настройка процессинга
                        ps.ParseSettings(filePathName);

                        // пройтись по каталогам и обработать файлы
                        ps.RecvFiles();
                    }
                    catch (Exception err)
                    {
                        if (onEventSetText != null) 
                            onEventSetText(1, "", err.Message, null);
                    }
                }
            }
            catch (Exception err)
            {
                // Errors outside the per-file loop, such as a missing or unknown path, end the run
                // with code 9008 and the exception message.
                if (errMessage.Length <= 0) errMessage = err.Message;
                if (ret == 0) ret = 9008;
            }
            finally
            {
                ps.onEventSetText -= new EventSetText(ps_onEventSetText);
            }

            return ret;
        }

        private void ps_onEventSetText(int id, string text, string textError, object color)
        {
            // Events from ps reach this object's subscribers unchanged; with none attached they
            // are dropped.
            if (onEventSetText != null) 
                onEventSetText(id, text, textError, color);
        }

        // ======================================================================
        // ============================================================== Настройки
        // ======================================================================
        public IMultiEditSettings GetEditSettings(XmlNode parentNode, out string errMessage)
        {
            // Each call returns a fresh EditSettings holding no document, and parentNode is not
            // used, so the host must call SetSettings before GetSettings.
            errMessage = "";
            try
            {
                //  получить указатель интерфейс
                return new EditSettings();
            }
            catch (Exception err)
            {
                errMessage = err.Message;
            }

            return null;
        }

        /* 
         * Конец файла XmlConverter.cs
         */
    }
}
