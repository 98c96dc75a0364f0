/*
 * Entry point that passes a single DPService instance to ServiceBase.Run, which returns only once
 * the service stops.
 */
namespace DPService
{
    using ServiceInterfaces;
    using System.ServiceProcess;

    internal static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] 
			{ 
				new DPService()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
