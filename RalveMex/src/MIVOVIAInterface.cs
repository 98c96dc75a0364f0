/*
 * Drives a card printer through LighterDll's Machine_Interface and turns its event-based replies
 * into blocking calls that return a success flag and an error message. SetConfig reads the XML
 * settings into a Machine_Configuration and then creates the interface object for the printer's
 * IP. Every command follows the same pattern: clear the shared reply, send the command, then poll
 * until lmi_Reply has recorded an answer or about ten seconds pass. Two AutoResetEvents end the
 * polling loops, and Disconnect sets both of them so that any wait in progress stops.
 */
using System;
using LighterDll;
using System.Threading;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace RalveMex
{
    public class MIVOVIAInterface
    {
        /// <summary>
        /// Holds the address most recently given to Init.
        /// </summary>
        private string IPPrinter = "";
        /// <summary>
        /// Created by Init. Every command method except the WaitForPrinterReady pair checks it
        /// before using it.
        /// </summary>
        private Machine_Interface lmi = null;
        /// <summary>
        /// Built by ParseConfig and set back to null whenever SetConfig fails at any step. Because
        /// of that, Connect and GetStatus refuse to run with a half-read configuration.
        /// </summary>
        private Machine_Configuration lmc = null;
        

        /// <summary>
        /// Ends the WaitForPrinterReady loops. That loop sets it itself on "ready", Disconnect also
        /// sets it, and Connect resets it.
        /// </summary>
        private AutoResetEvent stopEvent = null;
        /// <summary>
        /// Ends the WaitForReply loop. WaitForReply sets it once a reply is seen, and Disconnect
        /// sets it so that a pending wait ends early.
        /// </summary>
        private AutoResetEvent stopEventReply = null;

        /// <summary>
        /// Shared between lmi_Reply, which may run on another thread, and the polling code. Every
        /// access locks on this object.
        /// </summary>
        MIVOVIAReply prReply = new MIVOVIAReply();

        public MIVOVIAInterface()
        {
        }

        /// <summary>
        /// Returns an empty string while no configuration is loaded.
        /// </summary>
        public string GetJob()
        {
            if (lmc != null)
                return lmc.Template;
            return "";
        }

        /// <summary>
        /// Replaces any earlier interface object, disconnecting it first, and creates fresh
        /// unsignalled stop events.
        /// </summary>
        private void Init(string ip)
        {
            if (ip.Trim().Length <= 0)
                throw (new Exception("Не задан адрес принтера."));

            IPPrinter = ip;
            if (lmi != null)
                Disconnect();

            lmi = new Machine_Interface(true, IPPrinter);
            // Removing the handler before adding it keeps lmi_Reply subscribed exactly once, so
            // each reply is recorded once.
            lmi.Reply -= new LighterDll.Machine_Interface.ReplyEventHandler(lmi_Reply);
            lmi.Reply += new LighterDll.Machine_Interface.ReplyEventHandler(lmi_Reply);

            // As AutoResetEvents, each Set satisfies exactly one successful WaitOne and then
            // resets itself.
            stopEvent = new AutoResetEvent(false);
            stopEventReply = new AutoResetEvent(false);
        }

        public void SetConfig(string xmlFileName, string ip)
        {
            if (!File.Exists(xmlFileName))
                throw (new Exception("Файл настроек не найден"));

            XmlDocument xdDoc = new XmlDocument();
            xdDoc.Load(xmlFileName);

            // "//Lighter" searches the whole document at any depth, and only the first match is
            // used.
            XmlNodeList xnlList = xdDoc.DocumentElement.SelectNodes("//Lighter");
            if (xnlList.Count <= 0)
                throw (new Exception("Не найдены настройки конфигурации"));

            SetConfig(xnlList[0], ip);
        }

        /// <summary>
        /// Accepts either the Lighter element itself or any node of the document. XPath "//"
        /// searches from the document root, not just below parentNode.
        /// </summary>
        public void SetConfig(XmlNode parentNode, string ip)
        {
            try
            {
                if (parentNode == null)
                    throw (new Exception("Не заданы настройки конфигурации"));

                XmlNode xn = null;
                XmlNodeList xnlList = null;

                if (parentNode.Name == "Lighter")
                    xn = parentNode;
                else
                {
                    xnlList = parentNode.SelectNodes("//Lighter");
                    if (xnlList.Count <= 0)
                        throw (new Exception("Не найдены настройки конфигурации"));
                    xn = xnlList[0];
                }

                if (xn == null)
                    throw (new Exception("Не найдены настройки конфигурации"));

                // The configuration is parsed before Init, so a bad configuration throws before
                // any existing printer object is disconnected or replaced.
                ParseConfig(xn);


                // An explicit ip wins. A null or blank ip, such as " ", falls back to the first
                // Machine/Ip element anywhere in the document.
                if (ip == null || ip.Trim().Length <= 0)
                {
                    xnlList = parentNode.SelectNodes("//Machine/Ip");
                    if (xnlList.Count <= 0)
                        throw (new Exception("Не найдены настройки конфигурации"));
                    xn = xnlList[0];
                    Init(xn.InnerText);
                }
                else
                    Init(ip);
            }
            catch (Exception ex)
            {
                // Clears the partly filled configuration so that later calls see "no
                // configuration" instead of incomplete values.
                lmc = null;
                throw ex;
            }
        }

        /// <summary>
        /// Only Template, Laser_Front and Laser_Rear come from the XML, read from the Param child.
        /// All other options are fixed. A missing or blank element throws after lmc has already
        /// been replaced, and SetConfig then nulls it.
        /// </summary>
        private void ParseConfig(XmlNode parentNode)
        {
            lmc = new Machine_Configuration();

            XmlNode xn = null;

            xn = parentNode.SelectSingleNode("Param/Template");
            if (xn == null || xn.InnerText.Trim().Length <= 0)
                throw (new Exception("Не найден параметр конфигурации 'Template'"));
            lmc.Template = xn.InnerText.Trim();

            lmc.Layout_Sources = Machine_Configuration.Sources.Integrated_Printer;

            xn = parentNode.SelectSingleNode("Param/Laser_Front");
            if (xn == null || xn.InnerText.Trim().Length <= 0)
                throw (new Exception("Не найден параметр конфигурации 'Laser_Front'"));
            // Only "true" in any letter case gives true. Any other non-empty text, such as "1" or
            // "yes", gives false.
            if (xn.InnerText.Trim().ToUpper() == "TRUE")
                lmc.Laser_Front = true;
            else
                lmc.Laser_Front = false;

            xn = parentNode.SelectSingleNode("Param/Laser_Rear");
            if (xn == null || xn.InnerText.Trim().Length <= 0)
                throw (new Exception("Не найден параметр конфигурации 'Laser_Rear'"));
            if (xn.InnerText.Trim().ToUpper() == "TRUE")
                lmc.Laser_Rear = true;
            else
                lmc.Laser_Rear = false;

            // These options are fixed whatever the XML contains.
            lmc.Olographic = false;

            lmc.CLI_Horizontal_Shift = 0;

            lmc.Camera_Autopositioning.XY_Front = false;
            lmc.Camera_Autopositioning.XY_Rear = false;

            lmc.Camera_OCR.OCR_Front = false;
            lmc.Camera_OCR.OCR_Rear = false;

        }

        /// <summary>
        /// Records only the latest reply. A second reply that arrives before one is consumed
        /// overwrites the first.
        /// </summary>
        private void lmi_Reply(bool Executed, Machine_Interface.Comand Sender, string Message)
        {
            lock (prReply)
            {
                prReply.IsProcessed = true;
                prReply.Executed = Executed;
                prReply.Sender = Sender.ToString();
                prReply.Message = Message;
            }
        }

        private void ClearReply()
        {
            lock (prReply)
            {
                prReply.Clear();
            }
        }

        /// <summary>
        /// Polls the shared reply every 100 ms and returns its Executed flag and Message. The
        /// counter starts at 100 and the throw fires once it drops below zero, which is after 101
        /// sleeps, or roughly 10.1 s. The thrown "no reply" text then comes back as message with
        /// false. Once a reply is seen, the method sets stopEventReply. The loop condition consumes
        /// that signal, so the loop exits after one more sleep.
        /// </summary>
        private bool WaitForReply(string sCommand, out string message)
        {
            message = "";
            bool bRes = false;
            int iCount = 100;

            try
            {
                do
                {
                    if (iCount < 0)
                        throw (new Exception(sCommand + " : нет ответа от принтера."));

                    lock (prReply)
                    {
                        if (prReply.IsProcessed)
                        {
                            message = prReply.Message;
                            bRes = prReply.Executed;
                            // The WaitOne(0) in the loop condition consumes this signal. The next
                            // WaitForReply therefore starts unsignalled unless Disconnect sets the
                            // event in between.
                            stopEventReply.Set();
                        }
                    }

                    // Pumps the Windows message queue so the form stays responsive during the
                    // wait. UI handlers run here too, and one of them calling Disconnect ends the
                    // wait.
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(100);
                    System.Windows.Forms.Application.DoEvents();
                    iCount--;
                }
                while (!stopEventReply.WaitOne(0, false));
            }
            catch (Exception ex)
            {
                message = ex.Message;
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// Works in two steps, each with its own reply wait: connect, then send the configuration.
        /// The result is the LoadConfiguration reply once the connection succeeds.
        /// </summary>
        public bool Connect(out string errMessage)
        {
            errMessage = "";
            bool bRes = true;

            try
            {
                if (lmi == null)
                    throw (new Exception("Принтер не инициализирован."));

                if (lmc == null)
                    throw (new Exception("Не задана конфигурация принтера."));


                // The reply is cleared before each command so a stale reply from an earlier
                // command is not taken as this one's answer.
                // A Disconnect before leaves both stop events set.
                stopEvent.Reset();
                stopEventReply.Reset();
                ClearReply();
                lmi.Connect();
                bRes = this.WaitForReply("Connect", out errMessage);
                if (!bRes)
                    throw (new Exception(errMessage));

                // Cleared again so that the Connect reply is not read as the answer to
                // LoadConfiguration.
                ClearReply();
                lmi.LoadConfiguration(lmc);
                return this.WaitForReply("LoadConfiguration", out errMessage);

            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// Opens a fresh connection on every call. The code rises as the check gets further: a
        /// failed connect gives 2, a failed or unsuccessful GetStatus reply gives 3, and "ready"
        /// gives 4.
        /// </summary>
        public int GetStatus(out string errMessage)
        {
            // 1 - HOST UNKNOWN
            // 2 - СONNECT PROBLEM
            // 3 - INFORMATION UNAVAILABLE
            // 4 - READY

            errMessage = "";
            bool bConnRes = false;
            int iStatus = 1; // 1 - HOST UNKNOWN
 
            try
            {
                if (lmi == null)
                    throw (new Exception("Принтер не инициализирован."));

                if (lmc == null)
                    throw (new Exception("Не задана конфигурация принтера."));

                // Only the reply event is reset here. stopEvent is left as it is.
                stopEventReply.Reset(); // a Disconnect before leaves it set
                ClearReply();
                lmi.Connect();
                bConnRes = this.WaitForReply("Connect", out errMessage);
                if (!bConnRes)
                {
                    iStatus = 2; // 2 - СONNECT PROBLEM
                    throw (new Exception(errMessage));
                }

                try
                {
                    ClearReply();
                    string sStatus = "";
                    lmi.GetStatus();
                    if (!this.WaitForReply("GetStatus", out sStatus))
                    {
                        iStatus = 3; // 3 - INFORMATION UNAVAILABLE
                        throw (new Exception(sStatus));
                    }

                    // "ready", in any letter case, gives status 4; any other reply gives 3.
                    if (sStatus.ToLower() == "ready")
                        iStatus = 4; // 4 - READY
                    else
                        iStatus = 3; // 3 - INFORMATION UNAVAILABLE
                }
                finally
                {
                    // Runs whether or not the status query succeeds. A failed connect throws
                    // before this inner try and skips it.
                    lmi.Disconnect();
                }
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
            }
            return iStatus;
        }

        /// <summary>
        /// Like the other command methods below, this one requires an open connection and reports
        /// the printer's reply.
        /// </summary>
        public bool Abort(out string errMessage)
        {
            errMessage = "";
            bool bRes = true;

            try
            {
                if (lmi == null)
                    throw (new Exception("Принтер не инициализирован."));

                if (!lmi.Connected)
                    throw (new Exception("Нет соединения с принтером"));

                ClearReply();
                lmi.Abort();
                return this.WaitForReply("Abort", out errMessage);
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// Setting both events first makes any running poll loop stop at its next check. Every
        /// exception is swallowed, so this method never throws.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (stopEvent != null)
                    stopEvent.Set();
                if (stopEventReply != null)
                    stopEventReply.Set();

                if (lmi != null)
                    lmi.Disconnect();
            }
            catch { }
        }

        /// <summary>
        /// The protocol name goes through Enum.Parse, which is case-sensitive by default. "RFID"
        /// parses, while "rfid" fails and gives the unknown-value error. ChipEncode is then sent
        /// with an empty PDU.
        /// </summary>
        public bool MoveToProtocol(string protocol, out string errMessage)
        {
            errMessage = "";
            bool bRes = true;

            try
            {
                if (lmi == null)
                    throw (new Exception("Принтер не инициализирован."));

                if (!lmi.Connected)
                    throw (new Exception("Нет соединения с принтером"));

                Machine_Interface.Chip_Protocol cp = Machine_Interface.Chip_Protocol.T0;

                try
                {
                    cp = (Machine_Interface.Chip_Protocol)Enum.Parse(
                        typeof(Machine_Interface.Chip_Protocol), protocol);
                }
                catch
                {
                    throw (new Exception("Неизвестное значение для Machine_Interface.Chip_Protocol : " + protocol));
                }

                ClearReply();
                lmi.ChipEncode("", cp);
                return this.WaitForReply("ChipEncode", out errMessage);
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// Does the same as MoveToProtocol("T0").
        /// </summary>
        public bool MoveToContact(out string errMessage)
        {
            errMessage = "";
            bool bRes = true;

            try
            {
                if (lmi == null)
                    throw (new Exception("Принтер не инициализирован."));

                if (!lmi.Connected)
                    throw (new Exception("Нет соединения с принтером"));

                ClearReply();
                lmi.ChipEncode("", Machine_Interface.Chip_Protocol.T0);
                return this.WaitForReply("ChipEncode", out errMessage);
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// Does the same as MoveToProtocol("RFID").
        /// </summary>
        public bool MoveToContactless(out string errMessage)
        {
            errMessage = "";
            bool bRes = true;

            try
            {
                if (lmi == null)
                    throw (new Exception("Принтер не инициализирован."));

                if (!lmi.Connected)
                    throw (new Exception("Нет соединения с принтером"));

                ClearReply();
                lmi.ChipEncode("", Machine_Interface.Chip_Protocol.RFID);
                return this.WaitForReply("ChipEncode", out errMessage);
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                bRes = false;
            }
            return bRes;
        }

        public bool RunExtProcess(string ProcName, string WorkingDir, out string errMessage)
        {
            errMessage = "";
            bool bRes = true;

            try
            {
                if (lmi == null)
                    throw (new Exception("Принтер не инициализирован."));

                if (!lmi.Connected)
                    throw (new Exception("Нет соединения с принтером"));

                ClearReply();
                lmi.RunExtProcess(ProcName, WorkingDir);
                return this.WaitForReply("RunExtProcess", out errMessage);
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                bRes = false;
            }
            return bRes;
        }

        public bool Eject(out string errMessage)
        {
            errMessage = "";
            bool bRes = true;

            try
            {
                if (lmi == null)
                    throw (new Exception("Принтер не инициализирован."));

                if (!lmi.Connected)
                    throw (new Exception("Нет соединения с принтером"));

                ClearReply();
                lmi.Eject();
                return this.WaitForReply("Eject", out errMessage);
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// Success is decided by the string that lmi.LoadFile returns, where an empty string means
        /// success. This method does not wait for a Reply event.
        /// </summary>
        public bool LoadFile(string JobName, string[] FileNames, out string errMessage)
        {
            errMessage = "";
            bool bRes = true;

            try
            {
                if (lmi == null)
                    throw (new Exception("Принтер не инициализирован."));

                if (!lmi.Connected)
                    throw (new Exception("Нет соединения с принтером"));

                ClearReply();
                errMessage = lmi.LoadFile(JobName, FileNames);
                if (errMessage.Length > 0)
                    throw (new Exception(errMessage));
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// A reply that reports failure is turned into a false result, with the printer's message
        /// in errMessage.
        /// </summary>
        public bool PrintCard(string JobName, out string errMessage)
        {
            errMessage = "";
            bool bRes = true;

            try
            {
                if (lmi == null)
                    throw (new Exception("Принтер не инициализирован."));

                if (!lmi.Connected)
                    throw (new Exception("Нет соединения с принтером"));

                ClearReply();
                lmi.PrintCard(JobName);
                if (!this.WaitForReply("PrintCard", out errMessage))
                    throw (new Exception(errMessage));
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// Has no overall time limit. It repeats GetStatus until the reply is "ready" in any letter
        /// case, and each round can take up to about 10 s plus 100 ms. It stops with false if
        /// Disconnect sets stopEvent or a status wait fails.
        /// </summary>
        public bool WaitForPrinterReady(out string errMessage)
        {
            string message = "";
            errMessage = "";
            bool bRes = false;

            try
            {
                do
                {
                    ClearReply();
                    lmi.GetStatus();
                    if (!this.WaitForReply("GetStatus", out message))
                        throw (new Exception(message));

                    if (message.ToLower() == "ready")
                    {
                        bRes = true;
                        // The loop condition consumes this signal, which ends the loop with bRes
                        // true.
                        stopEvent.Set();
                    }

                    Application.DoEvents();
                    Thread.Sleep(100);
                    Application.DoEvents();
                }
                while (!stopEvent.WaitOne(0, false));

            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// Tells the caller whether a card run finished ready. Only the exact text "ready" returns
        /// true. "print position" or "onprinting" in any letter case keep polling. Any other reply,
        /// a failed wait or a Disconnect returns false.
        /// </summary>
        public bool WaitForPrinterReady2(out string errMessage)
        {
            string message = "";
            errMessage = "";

            try
            {
                do
                {
                    ClearReply();
                    lmi.GetStatus();
                    if (!this.WaitForReply("GetStatus", out message))
                        throw (new Exception(message));

                    if (message == "ready")
                        return true;

                    if (message.ToLower() != "print position" && message.ToLower() != "onprinting")
                        return false;

                    Application.DoEvents();
                    Thread.Sleep(100);
                    Application.DoEvents();
                }
                while (!stopEvent.WaitOne(0, false));

            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Holds the last reply from the printer. IsProcessed tells the polling code that an answer
        /// has arrived since the last Clear.
        /// </summary>
        public class MIVOVIAReply
        {
            public bool IsProcessed = false;
            public bool Executed = false;
            public string Sender = "";
            public string Message = "";
            public void Clear()
            {
                IsProcessed = false;
                Executed = false;
                Sender = "";
                Message = "";
            }
        }
    }
}
