/*
 * Runs a processing library on a background worker thread, either right away or on a repeating
 * interval inside an optional daily time window. It relays the library's status text, icon, button
 * and custom-command notifications to a server object reached over TCP remoting on the local
 * machine. Start must come first: Init loads the library, reads its names and port, parses the XML
 * settings into the shared RunSettings and hands the library its Processing element; Start then
 * connects to the server and launches Run. Library events are re-raised through the static events,
 * whose handlers here forward them to the server. Most state is static and guarded by objLock, so
 * one worker runs at a time; Stop sets the break flag, signals the stop event, joins the thread,
 * stops the server service and closes the library.
 */
using System;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Xml;
using ServiceInterfaces;
using ServerObject;

namespace DPService
{
    public class DPThread
    {
        #region Variable
        //-------------------------------------------------------------------------------
        static Thread thread = null;
        static AutoResetEvent stopEvent = null;
        //
        private string ServiceName = "";
        private string DisplayName = "";
        private string SettingsName = "";
        /// <summary>
        /// The default port is replaced in Init by the port the loaded library reports, before any
        /// remoting connection is made.
        /// </summary>
        private int TcpPort = 8002;
        //-------------------------------------------------------------------------------
        private IProcessingControl processingControlDll;
        //-------------------------------------------------------------------------------
        public static object objLock = new object();
        public static object objLockBreak = new object();
        //
        static string errorMessage = "";
        public static ManualResetEvent stopApp = new ManualResetEvent(false);
        //
        private static XmlDocument docIni = new XmlDocument();
        //
        static RunSettings runSettings = null;
        /// <summary>
        /// These flags are accessed through the locked properties below: Initialized gates the
        /// worker loop, Started requests one pass, IsProcessed marks a pass in progress and IsBreak
        /// asks the library to stop.
        /// </summary>
        static bool processInitialized = false;
        static bool processStarted = false;
        static bool isProcessed = false;
        static bool isBreak = false;
        //
        public static event EventSetText onEventSetText;
        public static event EventSetIcon onEventSetIcon;
        public static event EventCustomCommand onEventCustomCommand;
        public static event EventEnabledButtons onEventEnabledButtons;
        //-------------------------------------------------------------------------------
        static int timeOutStart = 0;
        public static string ErrorMessage
        {
            get
            {
                string ret = "";
                lock (objLock)
                {
                    ret = errorMessage;
                }
                return ret;
            }
            set
            {
                lock (objLock)
                {
                    errorMessage = value;
                }
            }
        }
        public static int TimeOutStart
        {
            get
            {
                int ret = 0;
                lock (objLock)
                {
                    ret = timeOutStart;
                }
                return ret;
            }
            set
            {
                lock (objLock)
                {
                    timeOutStart = value;
                }
            }
        }
        public static bool Initialized
        {
            get
            {
                bool b = false;
                lock (objLock)
                {
                    b = processInitialized;
                }
                return b;
            }
            set
            {
                lock (objLock)
                {
                    processInitialized = value;
                }
            }
        }
        public static bool Started
        {
            get
            {
                bool b = false;
                lock (objLock)
                {
                    b = processStarted;
                }
                return b;
            }
            set
            {
                lock (objLock)
                {
                    processStarted = value;
                }
            }
        }
        public static bool IsProcessed
        {
            get
            {
                bool b = false;
                lock (objLock)
                {
                    b = isProcessed;
                }
                return b;
            }
            set
            {
                lock (objLock)
                {
                    isProcessed = value;
                }
            }
        }
        public static bool IsBreak
        {
            get
            {
                bool b = false;
                lock (objLockBreak)
                {
                    b = isBreak;
                }
                return b;
            }
            set
            {
                lock (objLockBreak)
                {
                    isBreak = value;
                }
            }
        }
        public static RunSettings Settings
        {
            get
            {
                RunSettings rs;
                rs = null;
                lock (objLock)
                {
                    rs = runSettings;
                }
                return rs;
            }
            set
            {
                lock (objLock)
                {
                    runSettings = value;
                }
            }
        }
        /// <summary>
        /// ID is sent with every text and icon update to the server, in place of the id the library
        /// supplied.
        /// </summary>
        public int ID = 1;
        /// <summary>
        /// When false, text forwarding is limited to marked lines and errors; see
        /// DPThread_onEventSetText.
        /// </summary>
        bool IsDisplayText = true;
        private ServerObject.ServerObject appServerObject = null;
        /// <summary>
        /// Obtains the server proxy on the DPMessage endpoint of the local TcpPort and calls
        /// StartService, both under objLock. On failure the reference is cleared and the exception
        /// rethrown; Start only logs it.
        /// </summary>
        public void StartRemoting()
        {
            try
            {
                lock (objLock)
                {
                    appServerObject = null;
                    appServerObject = (ServerObject.ServerObject)Activator.GetObject(typeof(ServerObject.ServerObject), "tcp://localhost:" + TcpPort + "/DPMessage");
                    appServerObject.StartService(null);
                }
            }
            catch (Exception fe)
            {
                appServerObject = null;
                throw fe;
            }
        }
        /// <summary>
        /// Re-obtains the proxy after a failed remote call, without calling StartService. Errors
        /// are only logged, leaving appServerObject null so later forwards are skipped.
        /// </summary>
        public void GetRemotingObject()
        {
            try
            {
                lock (objLock)
                {
                    appServerObject = (ServerObject.ServerObject)Activator.GetObject(typeof(ServerObject.ServerObject), "tcp://localhost:" + TcpPort + "/DPMessage");
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("Ошибка получения объекта сервера : " + ex.Message);
            }
        }
        //-------------------------------------------------------------------------------
        #endregion
        #region Public
        //-------------------------------------------------------------------------------
        public DPThread()
        {

        }
        /// <summary>
        /// Init runs first so TcpPort comes from the library before connecting; an exception from
        /// Init propagates and no thread is started.
        /// </summary>
        public void Start()
        {
            Init();
            if (appServerObject == null)
            {
                try
                {
                    StartRemoting();
                }
                catch (Exception e)
                {
                    Log.WriteLog("Ошибка получения объекта сервера : " + e.Message);
                }
            }
            //
            onEventSetText -= new EventSetText(DPThread_onEventSetText);
            onEventSetIcon -= new EventSetIcon(DPThread_onEventSetIcon);
            onEventCustomCommand -= new EventCustomCommand(DPThread_onEventCustomCommand);
            onEventEnabledButtons -= new EventEnabledButtons(DPThread_onEventEnabledButtons);
            //
            onEventSetText += new EventSetText(DPThread_onEventSetText);
            onEventSetIcon += new EventSetIcon(DPThread_onEventSetIcon);
            onEventCustomCommand += new EventCustomCommand(DPThread_onEventCustomCommand);
            onEventEnabledButtons += new EventEnabledButtons(DPThread_onEventEnabledButtons);
            //
            thread = new Thread(new ThreadStart(this.Run));
            // The stop event must exist before the thread starts, because Run's loop condition
            // waits on it.
            stopEvent = new AutoResetEvent(false);
            thread.Start();
        }
        public void Join()
        {
            if (thread != null)
            {
                thread.Join();
            }
        }
        /// <summary>
        /// Shuts down in an order that lets a running pass finish before the remote object and the
        /// library are released.
        /// </summary>
        public void Stop()
        {
            // Clearing Initialized stops the loop from beginning new passes, and IsBreak is what
            // processingControlDll_onEventBreakService reports to a pass still running.
            Initialized = false;
            //---------------------
            IsBreak = true;
            if (stopEvent != null)
            {
                // The loop condition sees this signal after its next 200 ms sleep and exits.
                stopEvent.Set();
            }
            //
            try
            {
                if (thread != null)
                {
                    // Waiting here guarantees the library's Run has returned before Close is
                    // called below; exceptions from Join are ignored.
                    thread.Join();
                }
            }
            catch
            {
            }
            //
            lock (objLock)
            {
                if (appServerObject != null)
                {
                    // StopService is called under objLock so a forwarding handler cannot swap the
                    // reference at the same time.
                    appServerObject.StopService(null);
                }
                appServerObject = null;
            }
            //
            try
            {
                if (processingControlDll != null)
                {
                    processingControlDll.Close();
                }
            }
            catch
            {
            }
            //
            onEventSetText -= new EventSetText(DPThread_onEventSetText);
            onEventSetIcon -= new EventSetIcon(DPThread_onEventSetIcon);
            onEventCustomCommand -= new EventCustomCommand(DPThread_onEventCustomCommand);
            onEventEnabledButtons -= new EventEnabledButtons(DPThread_onEventEnabledButtons);
        }

        /// <summary>
        /// True from Start until Run's finally clears stopEvent; false before Start is ever called.
        /// </summary>
        public bool IsStarted()
        {
            if (stopEvent == null)
            {
                return false;
            }
            return true;
        }
        //-------------------------------------------------------------------------------
        private void DPThread_onEventCustomCommand(object info)
        {
            // On any exception from the remote call the reference is dropped and re-fetched; the
            // failed message is lost, but the next one uses the fresh proxy.
            try
            {
                if (appServerObject != null)
                {
                    appServerObject.CustomCommand(info);
                }
            }
            catch (Exception e)
            {
                appServerObject = null;
                GetRemotingObject();
            }
        }
        private void DPThread_onEventEnabledButtons(object info)
        {
            try
            {
                if (appServerObject != null)
                {
                    appServerObject.EnabledButtons(info);
                }
            }
            catch (Exception e)
            {
                appServerObject = null;
                GetRemotingObject();
            }
        }
        /// <summary>
        /// The server receives this instance's ID rather than the id argument.
        /// </summary>
        private void DPThread_onEventSetIcon(int id, string text, ServiceInterfaces.DPStateProcessing state)
        {
            try
            {
                if (appServerObject != null)
                {
                    appServerObject.SetIcon(ID, text, state);
                }
            }
            catch (Exception e)
            {
                appServerObject = null;
                GetRemotingObject();
            }
        }
        /// <summary>
        /// Every non-empty text is logged; a negative id selects the two-argument Log overload with
        /// false. Error text is logged with a "(!) " prefix unless it equals the text, so one
        /// message is not logged twice.
        /// </summary>
        private void DPThread_onEventSetText(int id, string text, string textError, object color)
        {
            if (text.Length > 0)
            {
                if (id >= 0)
                {
                    Log.WriteLog(text);
                }
                else
                {
                    Log.WriteLog(text, false);
                }
            }
            //
            if (textError.Length > 0 && textError != text)
            {
                Log.WriteLog("(!) " + textError);
            }
            //
            try
            {
                // Forwarding rule: text "!Done" or any non-empty error is always sent, while "step
                // 3" is sent only when IsDisplayText is true. Empty text with an empty error is
                // also sent only in that case.
                if (IsDisplayText || (text.Length > 0 && (text[0] == '!' || text[0] == '=' || text[0] == '*' || text[0] == '-') || textError.Length > 0))
                {
                    if (appServerObject != null)
                    {
                        appServerObject.SetText(ID, text, textError, color);
                    }
                }
            }
            catch (Exception e)
            {
                appServerObject = null;
                GetRemotingObject();
            }
        }
        //
        //-------------------------------------------------------------------------------
        public void Run()
        {
            errorMessage = "";
            //
            try
            {
                //-----------------------
                IsBreak = false;
                IsProcessed = false;
                //
                DateTime date1 = DateTime.MinValue;
                DateTime date2 = DateTime.MinValue;
                DateTime date3 = DateTime.MinValue;
                //
                RunSettings settings = null;
                do
                {
                    //--------------------------------
                    try
                    {
                        if (Initialized)
                        {
                            // Scheduling is only evaluated while no pass is marked in progress;
                            // missing settings are reported as an error on every iteration.
                            if (Initialized && !IsProcessed)
                            {
                                //--------------------------------
                                settings = Settings;
                                if (settings == null)
                                {
                                    throw new Exception("Не найдены настройки для запуска обмена");
                                }
                                if (settings.IsAutomaticRun)
                                {
                                    date1 = DateTime.Now;
                                    // Only the time of day of the window is kept and moved to
                                    // today's date. Example: window 08:00–20:00 and interval 3600;
                                    // the first tick after 08:00 starts a pass, and the next
                                    // starts on the first tick at or after one hour later.
                                    settings.startTime = new DateTime(date1.Year, date1.Month, date1.Day, settings.startTime.Hour, settings.startTime.Minute, settings.startTime.Second);
                                    settings.endTime = new DateTime(date1.Year, date1.Month, date1.Day, settings.endTime.Hour, settings.endTime.Minute, settings.endTime.Second);
                                    // Without ScheduleRun the window check is skipped and passes
                                    // follow the interval alone.
                                    if ((!settings.IsScheduleRun || (date1 >= settings.startTime && date1 <= settings.endTime)))
                                    {
                                        // date3 holds the start time of the last automatic pass;
                                        // MinValue means none yet, so the first eligible tick
                                        // starts one at once.
                                        if (date3 == DateTime.MinValue)
                                        {
                                            Started = true;
                                            //
                                            date2 = date1.AddSeconds(settings.interval);
                                            date3 = date1;
                                        }
                                        else
                                        {
                                            // date2 is the next due time, recomputed from date3
                                            // each tick, so an interval change from ReadSettings
                                            // applies to the next pass.
                                            date2 = date3.AddSeconds(settings.interval);
                                            if (date1 >= date2 && !IsProcessed)
                                            {
                                                Started = true;
                                                date3 = date1;
                                            }
                                        }
                                    }
                                }
                            }
                            //---------------------
                            if (Started)
                            {
                                // Started is cleared before the pass, so a request made while it
                                // runs triggers one more pass afterwards.
                                Started = false;
                                IsProcessed = true;
                                RunProcess();
                            }
                            //
                            if (ErrorMessage.Length > 0)
                            {
                                throw new Exception(ErrorMessage);
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        // The error is shown by raising onEventSetText with empty text, which
                        // reaches the server through DPThread_onEventSetText.
                        errorMessage = e.Message;
                        //
                        Log.WriteLog(errorMessage);
                        //
                        if (onEventSetText != null) onEventSetText(ID, "", errorMessage, null);
                    }
                    finally
                    {
                        // Reset on every iteration, so an error is reported once and
                        // InitProcessingDll's wait for IsProcessed ends.
                        IsProcessed = false;
                        ErrorMessage = "";
                    }
                    //------------------------------
                    Thread.Sleep(200);
                } while (!stopEvent.WaitOne(0, false));
            }
            catch (Exception e)
            {
                // Only errors outside the per-iteration handler reach here; they are logged in
                // finally.
                errorMessage = e.Message;
            }
            finally
            {
                try
                {
                    // Clearing both marks the worker as finished for IsStarted and Join.
                    stopEvent = null;
                    thread = null;
                    //
                    if (errorMessage.Length > 0)
                    {
                        Log.WriteLog(errorMessage);
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Subscribes to the library's events for one pass and removes them in finally, so handlers
        /// do not pile up across passes. A non-zero return code becomes an exception carrying the
        /// library's error text, caught by Run.
        /// </summary>
        private void RunProcess()
        {
            uint ret = 0;
            string err = "";
            //
            try
            {
                processingControlDll.onEventSetIcon += new EventSetIcon(processingControlDll_onEventSetIcon);
                processingControlDll.onEventSetText += new EventSetText(processingControlDll_onEventSetText);
                //
                processingControlDll.onEventBreakService += new EventBreakService(processingControlDll_onEventBreakService);
                // Command and button notifications are wired only when the library implements
                // ICustomCommand.
                if (processingControlDll is ICustomCommand)
                {
                    ((ICustomCommand)processingControlDll).onEventCustomCommand += new EventCustomCommand(processingControlDll_onEventCustomCommand);
                    ((ICustomCommand)processingControlDll).onEventEnabledButtons += new EventEnabledButtons(processingControlDll_onEventEnabledButtons);
                }
                //
                ret = processingControlDll.Run(out err);
                //
                if (ret != 0)
                {
                    throw new Exception(err);
                }
            }
            finally
            {
                //
                processingControlDll.onEventSetIcon -= new EventSetIcon(processingControlDll_onEventSetIcon);
                processingControlDll.onEventSetText -= new EventSetText(processingControlDll_onEventSetText);
                //
                processingControlDll.onEventBreakService -= new EventBreakService(processingControlDll_onEventBreakService);
                if (processingControlDll is ICustomCommand)
                {
                    ((ICustomCommand)processingControlDll).onEventCustomCommand -= new EventCustomCommand(processingControlDll_onEventCustomCommand);
                    ((ICustomCommand)processingControlDll).onEventEnabledButtons -= new EventEnabledButtons(processingControlDll_onEventEnabledButtons);
                }
            }
        }

        private void processingControlDll_onEventCustomCommand(object info)
        {
            if (onEventCustomCommand != null) onEventCustomCommand(info);
        }
        private void processingControlDll_onEventEnabledButtons(object info)
        {
            if (onEventEnabledButtons != null) onEventEnabledButtons(info);
        }
        /// <summary>
        /// The library polls this during a pass; it returns true after Stop has set IsBreak.
        /// </summary>
        private bool processingControlDll_onEventBreakService(object info)
        {
            return IsBreak;
        }

        /// <summary>
        /// These handlers re-raise library events through the static events, whose DPThread_
        /// handlers send them to the server.
        /// </summary>
        private void processingControlDll_onEventSetText(int id, string text, string textError, object color)
        {
            if (onEventSetText != null) onEventSetText(id, text, textError, color);
        }
        private void processingControlDll_onEventSetIcon(int id, string text, ServiceInterfaces.DPStateProcessing state)
        {
            if (onEventSetIcon != null) onEventSetIcon(id, text, state);
        }
        #endregion
        #region Protected
        //-------------------------------------------------------------------------------
        protected string GetExecutablePath()
        {
            //-------------------------
            string ret = "";
            // Directory of the executing assembly with a trailing backslash ensured, e.g. "D:\App"
            // becomes "D:\App\".
            ret = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (ret[ret.Length - 1] != '\\')
                ret = ret + "\\";
            //
            return ret;
        }
        protected string GetIniXML()
        {
            string ret = GetExecutablePath();
            // For SettingsName "Exchange" this gives "<directory>\Exchange.xml".
            ret = ret + SettingsName + ".xml";
            return ret;
        }
        protected void LoadIniXML()
        {
            try
            {
                docIni.Load(GetIniXML());
            }
            catch (Exception e)
            {
                // Any load or parse error is rethrown with a settings-error prefix added to the
                // original message.
                throw new Exception("Ошибка получения настроек : " + e.Message);
            }
        }
        private void LoadSettingsFromXML()
        {
            LoadIniXML();
        }
        private void SaveSettingsToXML()
        {
            docIni.Save(GetIniXML());
        }
        //-------------------------------------------------------------------------------
        private static bool IsAutomaticRun = true;
        /// <summary>
        /// Loads the library, reads its service, settings and display names and its port, parses
        /// the settings file, then initializes the library. Initialized is set only when every step
        /// succeeded, so the worker loop stays idle otherwise.
        /// </summary>
        private void Init()
        {
            //--------------------
            RunSettings settings = new RunSettings();
            runSettings = settings;
            //
            processingControlDll = CommonFunctions.LoadDllProcessingControl(DPConstNames.DP_ProcessingControlDll, DPConstNames.DP_ProcessingControlClass);
            ServiceName = processingControlDll.GetServiceName();
            SettingsName = processingControlDll.GetSettingsName();
            DisplayName = processingControlDll.GetDisplayName();
            TcpPort = processingControlDll.GetTcpPort();
            //--------------------
            ParseSettings();
            //-----------
            InitProcessingDll();
            //--------------------
            Initialized = true;
        }
        /// <summary>
        /// Reloads the settings file and reinitializes the library while the worker is running.
        /// Errors are shown as error text and rethrown; finally restores Initialized even on
        /// failure, so the worker resumes with whatever parsing reached.
        /// </summary>
        public void ReadSettings()
        {
            Initialized = false;
            try
            {
                ParseSettings();
                InitProcessingDll();
            }
            catch (Exception e)
            {
                if (onEventSetText != null) onEventSetText(ID, "", e.Message, null);
                throw e;
            }
            finally
            {
                Initialized = true;
            }
        }

        private void InitProcessingDll()
        {
            string err = "";
            int ret = 0;
            // The Processing element is required; without it the library is never initialized.
            XmlNode nNode = docIni.DocumentElement.SelectSingleNode("Processing");
            if (nNode == null)
            {
                throw new Exception("Не найден элемент 'Processing' в настройках.");
            }
            //
            XmlDocument doc = new XmlDocument();
            // ImportNode is needed because the node belongs to docIni; the copy is placed under a
            // new MetaData root.
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"windows-1251\"?><MetaData></MetaData>");
            XmlNode node = doc.ImportNode(nNode, true);
            doc.DocumentElement.AppendChild(node);
            //
            int sec = 3000;
            while (IsProcessed)
            {
                Thread.Sleep(100);
                sec = sec - 1;
                if (sec < 0)
                {
                    throw new Exception("Таймаут ожидания окончания процесса истек.");
                }
            }
            // A non-zero result aborts with the library's error text, leaving Init or ReadSettings
            // to report it.
            ret = processingControlDll.Init(doc, out err);
            if (ret != 0)
            {
                throw new Exception(err);
            }
        }
        #endregion
        #region Private
        //
        private void ParseSettings()
        {
            //--------------------------
            LoadSettingsFromXML();
            //--------------------------
            RunSettings settings = Settings;
            //--------------------------
            XmlNode nNode;
            // This static flag is initialized true and never changed in this class, so the
            // SettingsRun block always runs.
            if (IsAutomaticRun)
            {
                //--------------------------
                nNode = docIni.DocumentElement.SelectSingleNode("SettingsRun/AutomaticRun");
                if (nNode != null && nNode.InnerText.Trim().Length > 0)
                {
                    // Any non-empty value is read as a flag that is true only for "TRUE" in any
                    // case, e.g. "True" gives true and "yes" gives false.
                    settings.IsAutomaticRun = false;
                    if (nNode.InnerText.Trim().ToUpper() == "TRUE")
                    {
                        settings.IsAutomaticRun = true;
                    }
                }
                //--------------------------
                if (settings.interval == 0)
                {
                    settings.interval = 3600;
                }
                nNode = docIni.DocumentElement.SelectSingleNode("SettingsRun/Interval");
                if (nNode != null && nNode.InnerText.Trim().Length > 0)
                {
                    // Int32.Parse throws a FormatException on text such as "1h"; zero or negative
                    // values are rejected explicitly.
                    settings.interval = Int32.Parse(nNode.InnerText.Trim());
                    if (settings.interval <= 0)
                    {
                        throw new Exception("Неверно задан интервал запуска обмена (" + settings.interval + ")");
                    }
                }
                //
                nNode = docIni.DocumentElement.SelectSingleNode("SettingsRun/ScheduleRun");
                if (nNode != null && nNode.InnerText.Trim().Length > 0)
                {
                    settings.IsScheduleRun = false;
                    if (nNode.InnerText.Trim().ToUpper() == "TRUE")
                    {
                        settings.IsScheduleRun = true;
                    }
                }
                if (settings.IsScheduleRun)
                {
                    string st = "";
                    string en = "";
                    DateTime date;
                    date = DateTime.Now;
                    //
                    settings.startTime = DateTime.MinValue;
                    nNode = docIni.DocumentElement.SelectSingleNode("SettingsRun/StartTime");
                    if (nNode != null && nNode.InnerText.Trim().Length > 0)
                    {
                        st = nNode.InnerText.Trim();
                        date = DateTime.Parse(st);
                        settings.startTime = date;
                    }
                    settings.endTime = DateTime.MinValue;
                    nNode = docIni.DocumentElement.SelectSingleNode("SettingsRun/EndTime");
                    if (nNode != null && nNode.InnerText.Trim().Length > 0)
                    {
                        en = nNode.InnerText.Trim();
                        date = DateTime.Parse(en);
                        settings.endTime = date;
                    }
                    // Exactly one bound given is rejected; giving neither passes this check.
                    if ((settings.startTime == DateTime.MinValue && settings.endTime != DateTime.MinValue) ||
                        (settings.startTime != DateTime.MinValue && settings.endTime == DateTime.MinValue))
                    {
                        throw new Exception("Неверно задано начальное (" + st + ") или конечное (" + en + ") время запуска.");
                    }
                    // The start must be strictly earlier than the end, so a window such as
                    // 22:00–06:00 is rejected.
                    if (settings.startTime != DateTime.MinValue && settings.endTime != DateTime.MinValue && settings.startTime >= settings.endTime)
                    {
                        throw new Exception("Неверно задано начальное (" + st + ") или конечное (" + en + ") время запуска.");
                    }
                }
            }
            //----------------------------
            Settings = settings;
            //
        }
        #endregion
        #region Command
        /// <summary>
        /// Forwards a command number to the library only when it implements ICustomCommand; any
        /// exception is logged with a "Command : " prefix and not rethrown.
        /// </summary>
        public void CustomCommand(int command)
        {
            try
            {
                if (processingControlDll is ICustomCommand)
                {
                    ((ICustomCommand)processingControlDll).SetCustomCommand(command);
                }
            }
            catch (Exception e)
            {
                Log.WriteLog("Command : " + e.Message);
            }
        }
        #endregion
    }
}
