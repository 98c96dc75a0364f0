/*
 * Loads a list of processing modules from XML settings and runs them in order on request, relaying
 * their messages, break requests and custom commands to the host through its own events. Init
 * stores the settings and calls GetProcessingInfo, which builds listProcessingInfo; Run,
 * GetEditSettings, GetCustomCommand and GetCustomButtons all iterate that list, so Init must
 * succeed first. During Run, each module's events are attached only while that module runs, and
 * currentDll points at it so SetCustomCommand can reach it. The remaining getters return fixed
 * service identity values.
 */
namespace ProcessingControl
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Reflection;
    using ServiceInterfaces;

    public class ProcessingControl : IProcessingControl, ICustomCommand
    {
        /// <summary>
        /// Settings document passed to Init; GetProcessingInfo reads the Processing/Modules/Module
        /// elements from it.
        /// </summary>
        private XmlDocument docIni;
        /// <summary>
        /// Held only while GetProcessingInfo rebuilds listProcessingInfo; Run and the other readers
        /// of the list do not take it.
        /// </summary>
        private object objLock = new object();

        /// <summary>
        /// One dictionary shared by every module in a Run: PROCESSINGINFO stays the same, while UID
        /// and UIDParent are overwritten before each module, so a module sees only its own values.
        /// </summary>
        private Dictionary<string, object> listParameters = new Dictionary<string, object>();

        /// <summary>
        /// Modules in settings order; only modules whose settings parsed and whose assembly loaded
        /// get in, even if their Init reported an error.
        /// </summary>
        private List<DPProcessingInfo> listProcessingInfo = new List<DPProcessingInfo>();
        
        /// <summary>
        /// Set only around the pinfo.dll.Run call and reset to null afterwards, so it is non-null
        /// only while a module is executing.
        /// </summary>
        private IDataProcessing currentDll;

        public event EventSetText onEventSetText;

        public event EventSetIcon onEventSetIcon;

        public event EventBreakService onEventBreakService;

        public event EventCustomCommand onEventCustomCommand;

        public event EventEnabledButtons onEventEnabledButtons;

        /// <summary>
        ///  Создать экземпляр класса сервиса (для сервиса в процессе)
        /// </summary>
        public OCServiceBase ServiceFactory()
        {
            return new DPService.DPService();
        }

        /// <summary>
        /// Получить наименование сервиса (системное имя)
        /// </summary>
        public string GetServiceName()
        {
            return "LanreRoDPService";
        }

        /// <summary>
        /// Получить наименование секции в настройках PreloadService.xml, куда записаны настройки сервиса
        /// </summary>
        public string GetSettingsName()
        {
            return "DPService";
        }

        /// <summary>
        /// Получить отображаемое наименование сервиса
        /// </summary>
        public string GetDisplayName()
        {
            return "LanreRo data processing service";
        }

        /// <summary>
        /// Получить TCP порт сервиса
        /// </summary>
        public int GetTcpPort()
        {
            return 9002;
        }

        /// <summary>
        /// Получить описание сервиса
        /// </summary>
        public string GetDescription()
        {
            return "";
        }

        /// <summary>
        /// Старт дистанционного доступа
        /// </summary>
        public void StartRemoting()
        {// Не поддерживается
            return;
        }

        /// <summary>
        /// Старт обработки
        /// </summary>
        public void StartProcessing()
        {// Не поддерживается
            return;
        }

        /// <summary>
        /// Инициализация модуля обработки
        /// </summary>
        /// <param name="doc">Документ с настройками</param>
        /// <param name="errMessage">Сообщение об ошибке</param>
        /// <returns> 0 - все хорошо</returns>
        public int Init(XmlDocument doc, out string errMessage)
        {
            // Returns 0 when at least one module was set up; any exception from GetProcessingInfo,
            // including the one thrown when no module loaded, gives 1 with its message.
            errMessage = "";

            try
            {
                docIni = doc;
                GetProcessingInfo();
            }
            catch(Exception ex)
            {
                if (errMessage.Length <= 0)
                    errMessage = ex.Message;
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Запуск модуля обработки
        /// </summary>
        public uint Run(out string errMessage)
        {
            // err is declared outside the loop so the outer catch can still see a failing module's
            // code.
            errMessage = "";
            uint err = 0;
            try
            {
                // Cleared so keys left from a previous Run do not reach the modules.
                listParameters.Clear();
                listParameters["PROCESSINGINFO"] = listProcessingInfo;

                int errProcessing = 0;

                if (this.onEventSetIcon != null)
                    this.onEventSetIcon(1, "Обработка запущена", DPStateProcessing.Running);
                if (this.onEventSetText != null)
                    this.onEventSetText(1, "--------- Обработка запущена", "", System.Drawing.Color.Navy);

                // A failing module does not stop the loop unless the host's onEventBreakService
                // returns true. Example: three modules where the second returns 5 gives
                // errProcessing 1, err reset to 0 and the third still runs; Run then reports
                // 'ended with errors' yet returns 0.
                foreach (DPProcessingInfo pinfo in listProcessingInfo)
                {
                    currentDll = null;
                    try
                    {
                        // Modules with AutoRun set to FALSE stay loaded for commands and edit
                        // settings but are skipped here.
                        if (!pinfo.autoRun)
                            continue;
                        if (this.onEventSetText != null)
                            this.onEventSetText(1, pinfo.title, "", System.Drawing.Color.Navy);

                        if (pinfo.dll == null)
                            throw new Exception("Не загружен модуль обработки!");
                        err = 0;
                        errMessage = "";
                        // Handlers are attached per run and removed in the finally block, so a
                        // module's messages are forwarded only while it runs and never pile up
                        // over repeated runs.
                        pinfo.dll.onEventSetText +=
                            new EventSetText(dll_onEventSetText);
                        pinfo.dll.onEventSetProgress +=
                            new EventSetProgress(dll_onEventSetProgress);
                        pinfo.dll.onEventBreakService +=
                            new EventBreakService(dll_onEventBreakService);
                        if (pinfo.dll is ICustomCommand)
                        {
                            ((ICustomCommand)pinfo.dll).onEventCustomCommand += new EventCustomCommand(dll_onEventCustomCommand);
                            ((ICustomCommand)pinfo.dll).onEventEnabledButtons += new EventEnabledButtons(dll_onEventEnabledButtons);
                        }
                        listParameters["UID"] = pinfo.uid;
                        listParameters["UIDParent"] = pinfo.uidParent;
                        currentDll = pinfo.dll;
                        // A non-zero return is turned into an exception just below so that it
                        // takes the same error path as a thrown one.
                        err = pinfo.dll.Run(listParameters, pinfo.docSettings, out errMessage);
                        currentDll = null;
                         // Используется сигнализация об успешном старте и ошибке. Можно использовать любые коды
                        if (err != 0)
                        {
                            if (errMessage.Length > 0)
                                throw new Exception(errMessage);
                            else
                                throw new Exception("Неизвестная ошибка обработки!");
                        }
                        if (this.onEventSetIcon != null)
                            this.onEventSetIcon(1, "Успешно", DPStateProcessing.OK);

                    }
                    catch (Exception exError)
                    {
                        errProcessing++;
                        // The host is asked whether to stop; with no handler, or a false answer,
                        // the error is shown and the loop goes on with err cleared. A true answer
                        // throws to the outer catch, which leaves the module's non-zero code in
                        // err or uses 9009.
                        if (this.onEventBreakService == null || !this.onEventBreakService(null))
                        {

                            if (this.onEventSetText != null)
                                this.onEventSetText(1, "", exError.Message, null);
                            if (this.onEventSetIcon != null)
                                this.onEventSetIcon(1, "Ошибка", DPStateProcessing.Error);
                            errMessage = "";
                            err = 0;
                        }
                        else
                            throw new Exception("Прервано пользователем");
                    }
                    finally
                    {
                        // Removing with a new delegate instance works because delegates compare
                        // equal by target and method.
                        currentDll = null;
                        if (pinfo.dll != null)
                        {
                            pinfo.dll.onEventSetText -=
                                new EventSetText(dll_onEventSetText);
                            pinfo.dll.onEventSetProgress -=
                                new EventSetProgress(dll_onEventSetProgress);
                            pinfo.dll.onEventBreakService -=
                                new EventBreakService(dll_onEventBreakService);
                            if (pinfo.dll is ICustomCommand)
                            {
                                ((ICustomCommand)pinfo.dll).onEventCustomCommand -= new EventCustomCommand(dll_onEventCustomCommand);
                                ((ICustomCommand)pinfo.dll).onEventEnabledButtons -= new EventEnabledButtons(dll_onEventEnabledButtons);
                            }
                        }                        
                    }
                }
                // Summary depends only on the count of failed modules, not on err, which the loop
                // has already reset.
                if(errProcessing == 0)
                {
                    if (this.onEventSetText != null)
                        this.onEventSetText(1, "----- Обработка закончена успешно", "", System.Drawing.Color.Green);
                    if (this.onEventSetIcon != null)
                        this.onEventSetIcon(1, "Обработка закончена успешно", DPStateProcessing.Ended);
                }
                else
                {
                    if (this.onEventSetText != null)
                        this.onEventSetText(1, "", "----- Обработка закончена с ошибками", null);
                    if (this.onEventSetIcon != null)
                        this.onEventSetIcon(1, "Обработка закончена с ошибками", DPStateProcessing.EndedWithErrors);
                }
            }
            catch (Exception ex)
            {
                // 9009 is the fallback so that a failure outside a module's own code, such as a
                // user break after a thrown exception, still returns non-zero.
                if (err == 0)
                    err = 9009;
                // The break handler is queried again; if it returns true the message is not shown.
                if (this.onEventBreakService == null || !this.onEventBreakService(null))
                {
                    if (this.onEventSetText != null)
                        this.onEventSetText(1, "", ex.Message, null);
                }
            }
            return err;
        }

        /// <summary>
        /// Passes the module's break request to the host; with no host handler the module is told
        /// not to stop.
        /// </summary>
        private bool dll_onEventBreakService(object info)
        {
            if (this.onEventBreakService != null)
                return this.onEventBreakService(info);
            return false;
        }


        /// <summary>
        /// Module progress is dropped and not passed on to the host.
        /// </summary>
        private void dll_onEventSetProgress(int id, int max, int cur)
        {// Игнорируем установку прогресса!

        }

        /// <summary>
        /// Forwards module text unchanged, keeping the module's id and colour.
        /// </summary>
        private void dll_onEventSetText(int id, string text, string textError, object color)
        {
            if (this.onEventSetText != null)
                this.onEventSetText(id, text, textError, color);
        }

        private void dll_onEventCustomCommand(object info)
        {
            if (this.onEventCustomCommand != null)
                this.onEventCustomCommand(info);
        }

        private void dll_onEventEnabledButtons(object info)
        {
            if (this.onEventEnabledButtons != null)
                this.onEventEnabledButtons(info);
        }

        /// <summary>
        /// Закрытие модуля. Освобождение ресурсов.
        /// </summary>
        public void Close()
        {
            return;
        }

        /// <summary>
        /// Получить настройки для окна валидации изображения
        /// </summary>
        /// <returns>
        /// Настройки для окна валидации изображения
        /// </returns>
        public List<IMultiEditSettings> GetEditSettings(out string errMessage)
        {
            // Returns null either when no module supplied settings or on an outer exception;
            // errMessage then holds the last module's message or the exception text.
            errMessage = "";
            try
            {
                errMessage = "";
                List<IMultiEditSettings> listEditSettingsRet = new List<IMultiEditSettings>();
                
                IMultiEditSettings editSettings = null;
                foreach (DPProcessingInfo pinfo in listProcessingInfo)
                {
                    try
                    {
                        // Each module gets its own Module element from the settings; a module that
                        // throws, including one with no loaded dll, is skipped silently.
                        editSettings = pinfo.dll.GetEditSettings(pinfo.parentNode, out errMessage);
                        if (editSettings != null)
                            listEditSettingsRet.Add(editSettings);
                    }
                    catch
                    {
                    }
                }
                if (listEditSettingsRet.Count > 0)
                    return listEditSettingsRet;
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
            }
            return null;
        }





        /// <summary>
        /// Считывает настройки модулей
        /// </summary>
        private void GetProcessingInfo()
        {
            DPProcessingInfo processingInfo = null;
            string err = "";
            string allErrors = "";
            
            lock (objLock)
            {
                listProcessingInfo.Clear();
                // Each Module element needs non-empty Title, Dll and Class; AutoRun, UID,
                // UIDParent and Settings are optional.
                XmlNodeList nodeList = docIni.DocumentElement.SelectNodes("Processing/Modules/Module");
                if (nodeList == null)
                    throw new Exception("Не найден элемент 'Module' в настройках модулей.");

                XmlNode node = null;
                XmlDocument docTempSettings = null;
                XmlNode nodeTempSettings = null;
                // An error in one module is logged and collected in allErrors, and only that
                // module is left out; the rest still load.
                foreach (XmlNode nodeModule in nodeList)
                {
                    try
                    {
                        processingInfo = new DPProcessingInfo();

                        node = nodeModule.SelectSingleNode("Title");
                        if (node == null || node.InnerText.Trim().Length <= 0)
                            throw new Exception("Не найден элемент 'Title' в настройках модулей.");
                        processingInfo.title = node.InnerText.Trim();

                        node = nodeModule.SelectSingleNode("Dll");
                        if (node == null || node.InnerText.Trim().Length <= 0)
                            throw new Exception("Не найден элемент 'Dll' в настройках модулей.");
                        processingInfo.nameDll = node.InnerText.Trim();

                        node = nodeModule.SelectSingleNode("Class");
                        if (node == null || node.InnerText.Trim().Length <= 0)
                            throw new Exception("Не найден элемент 'Class' в настройках модулей.");
                        processingInfo.nameClass = node.InnerText.Trim();

                        node = nodeModule.SelectSingleNode("AutoRun");
                        // The comparison ignores case and surrounding spaces; any other value
                        // leaves autoRun at the DPProcessingInfo default.
                        if (node != null && node.InnerText.Trim().ToUpper() == "FALSE")
                            processingInfo.autoRun = false;
                       
                        // Уникальный ID модуля (в процессе работы). (необязательный элемент)
                        node = nodeModule.SelectSingleNode("UID");
                        if (node != null && node.InnerText.Trim().Length > 0)
                            processingInfo.uid = node.InnerText.Trim();                        
                        // Уникальный ID родительского модуля
                        node = nodeModule.SelectSingleNode("UIDParent");
                        if (node != null && node.InnerText.Trim().Length > 0)
                            processingInfo.uidParent = node.InnerText.Trim();                        

                        // The Settings element is deep-copied under a new MetaData root, so the
                        // module gets a separate document whose edits do not touch docIni. Without
                        // a Settings element, docSettings keeps its DPProcessingInfo default.
                        node = nodeModule.SelectSingleNode("Settings");
                        if (node != null)
                        {
                            docTempSettings = new XmlDocument();
                            docTempSettings.LoadXml(
                                "<?xml version=\"1.0\" encoding=\"windows-1251\"?>" + 
                                    "<MetaData></MetaData>");
                            
                            nodeTempSettings = docTempSettings.ImportNode(node, true);
                            docTempSettings.DocumentElement.AppendChild(nodeTempSettings);

                            processingInfo.docSettings = docTempSettings;
                        }
                        processingInfo.parentNode = nodeModule;



                        // A load failure throws here, so the module is not added to the list.
                        processingInfo.dll = CommonFunctions.LoadDllProcessingModule(processingInfo.nameDll, processingInfo.nameClass);
                        try
                        {
                            // Removing first ensures the handler is attached once even if this
                            // instance was already subscribed, so Init messages are not shown
                            // twice.
                            processingInfo.dll.onEventSetText -= new EventSetText(dll_onEventSetText);
                            processingInfo.dll.onEventSetText += new EventSetText(dll_onEventSetText);

                            // A non-zero Init is only reported as text; the module is still added
                            // to the list and will be run.
                            if (processingInfo.dll.Init(processingInfo.docSettings, out err) != 0)
                            {
                                if(this.onEventSetText != null)
                                    this.onEventSetText(1, "", "Модуль '" + processingInfo.title + "' : "  + err, null);
                            }
                        }
                        finally
                        {
                            // Detached after Init; Run attaches it again per run.
                            processingInfo.dll.onEventSetText -= new EventSetText(dll_onEventSetText);
                        }                        

                        listProcessingInfo.Add(processingInfo);

                    }
                    catch (Exception exError)
                    {
                        allErrors += "\r\n" + exError.Message;
                        if (this.onEventSetText != null)
                            this.onEventSetText(1, "", exError.Message, null);
                    }
                }
            }
            // Checked outside the lock. The collected messages are prepended, so Init's errMessage
            // lists every module failure before the final 'no modules' line.
            if(listProcessingInfo.Count <=0)
                throw new Exception(allErrors + "\r\nНе заданы модули обработки.");
        }

        /// <summary>
        /// Вызвать специальные функции модуля
        /// </summary>
        public int GetCustomCommand(object parentWindow, object info)
        {
            // Returns 250 when info is not a string dictionary with both CLASS and MSG keys.
            if (info == null || !(info is Dictionary<string, string>))
                return 250;
            // This local shadows the listParameters field used by Run.
            Dictionary<string, string> listParameters =
                (Dictionary<string, string>)info;

            if (!listParameters.ContainsKey("CLASS") || !listParameters.ContainsKey("MSG"))
                return 250;


            // The first module whose class name equals CLASS exactly and that supports custom
            // commands gets the whole info dictionary, and its result is returned.
            foreach (DPProcessingInfo pinfo in listProcessingInfo)
            {
                if (listParameters["CLASS"] == pinfo.nameClass && pinfo.dll != null && pinfo.dll is ICustomCommand)
                {
                    return ((ICustomCommand)pinfo.dll).GetCustomCommand(parentWindow, info);
                }
            }

            return 249; // Нет указанного класса 
        }
        /// <summary>
        /// Установить специальные команды для модуля
        /// </summary>
        public void SetCustomCommand(int command)
        {// Перенаправляем в запущенную модуль
            // Commands reach a module only while it is inside its Run call; at any other time they
            // are dropped.
            if (currentDll != null && currentDll is ICustomCommand)
            {
                ((ICustomCommand)currentDll).SetCustomCommand(command);
            }
        }

        /// <summary>
        /// Получить доп. кнопки для панелей
        /// </summary>
        public void GetCustomButtons(List<object> listButtons)
        {
            // Every loaded module that supports custom commands, whether auto-run or not, may add
            // to the same listButtons, in settings order.
            foreach (DPProcessingInfo pinfo in listProcessingInfo)
            {
                if (pinfo.dll != null && pinfo.dll is ICustomCommand)
                {
                    ((ICustomCommand)pinfo.dll).GetCustomButtons(listButtons);
                }
            }
        }

    }
}
