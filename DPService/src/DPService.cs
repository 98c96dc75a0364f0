/*
 * Runs a DPThread as a Windows service. OnStart and OnStop, and the OCServiceBase entry points
 * ServiceStart and ServiceStop, all start or stop the same static thread and log the outcome.
 * Custom commands are routed to that thread: 200 starts remoting, 202 sets DPThread.Started, 203
 * rereads settings, and any other code goes to thread.CustomCommand. Start failures are rethrown
 * after logging, while OnStop only logs its failures.
 */
using System;
using System.ServiceProcess;
using System.Runtime.Remoting;
using System.Security;
using ServiceInterfaces;

namespace DPService
{
    public class DPService : OCServiceBase
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Because this is static, every DPService instance and every ServiceStart or ServiceStop
        /// call act on this one DPThread.
        /// </summary>
        internal static DPThread thread = new DPThread();

        public DPService()
        {
            InitializeComponent();
            // With AutoLog off, ServiceBase writes no start or stop entries of its own, so the
            // Log.WriteLog calls below are the only record of these events.
            AutoLog = false;
        }


        /// <summary>
        /// Start the Windows Service.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // A start failure is logged and rethrown, so the service does not report as running.
            try
            {
                thread.Start();
                Log.WriteLog("Служба успешно запущена.");

            }
            catch (Exception ee)
            {
                Log.WriteLog("Ошибка запуска службы : " + ee.Message);
                throw;
            }

        }

        /// <summary>
        /// Stop the Windows Service.
        /// </summary>
        protected override void OnStop()
        {
            // A stop failure is logged and not rethrown, so OnStop always returns normally.
            try
            {
                thread.Stop();
                Log.WriteLog("Служба успешно остановлена.");

            }
            catch (Exception ee)
            {
                Log.WriteLog("Ошибка остановки службы : " + ee.Message);

            }

        }

        #region Overrides of OCServiceBase
        #region Разделяемые сборки

        /// <summary>
        /// Запуск потока проверки рассписаний.
        /// </summary>
        public override void ServiceStart(string[] args)
        {
            // As in OnStart, failures are rethrown after logging so the caller sees them.
            try
            {
                thread.Start();
                Log.WriteLog("Программа успешно запущена.");
            }
            catch (Exception ex)
            {
                Log.WriteLog("Ошибка запуска программы : " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Stop the Windows Service or stop the console program.
        /// </summary>
        public override void ServiceStop()
        {
            // Unlike OnStop, a failure here is rethrown to the caller after logging.
            try
            {
                thread.Stop();

            Log.WriteLog("Программа успешно остановлена.");
            }
            catch (Exception ex)
            {

                Log.WriteLog("Ошибка остановки программы : " + ex.Message);
                throw ex;
            }

        }

        #endregion
        #region Именованные члены
        /// <summary>
        /// Реакция на пользовательскую команду.
        /// </summary>
        /// <param name="command">Код команды.</param>
        protected override void OnCustomCommand(int command)
        {
            try
            {
                // Base handling runs first; codes 200, 202 and 203 are then handled here, and
                // every other code is passed to the thread.
                base.OnCustomCommand(command);
                switch (command)
                {
                    #region команды

                    case 200:
                        {
                            thread.StartRemoting();
                            break;
                        }
                    case 202:
                        {
                            // Code 202 only sets the static DPThread.Started flag; no thread
                            // method is called.
                            DPThread.Started = true;
                            break;
                        }
                    case 203:
                        {
                            thread.ReadSettings();
                            break;
                        }
                    default:
                        {
                            thread.CustomCommand(command);
                            break;
                        }
                        #endregion
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any command, including the base call, are logged and swallowed,
                // so they never leave OnCustomCommand.
                Log.WriteLog("Command : " + ex.Message);
            }
        }


        #endregion

        protected override void Dispose(bool disposing)
        {
            // components is created in InitializeComponent; the check skips disposal when it was
            // never assigned or when called with disposing false.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private void InitializeComponent() 
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
        #endregion
    }
}
