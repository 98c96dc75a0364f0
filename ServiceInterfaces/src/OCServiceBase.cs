using System.ServiceProcess;

namespace ServiceInterfaces
{
    /// <summary>
    /// Exposes the protected ServiceBase start and custom-command hooks as public methods, so a
    /// host can drive the service outside the Service Control Manager.
    /// </summary>
    public class OCServiceBase : ServiceBase
    {
        /// <summary>
        /// Конструктор класса
        /// </summary>
        public OCServiceBase()
        {
        }


        /// <summary>
        /// Метод, выполняемый при запуске сервиса.
        /// </summary>
        /// <param name="args"></param>
        public virtual void ServiceStart(string[] args)
        {
            OnStart(args);
        }

        public virtual void ServiceStop()
        {
            // Unlike ServiceStart, this calls Stop rather than OnStop, so the stop goes through
            // the ServiceBase stop path.
            Stop();
        }

        public void ServiceCustomCommand(int command)
        {
            OnCustomCommand(command);
        }

       
    }

}
