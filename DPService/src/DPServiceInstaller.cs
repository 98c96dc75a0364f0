namespace DPService
{
    using ServiceInterfaces;
    using System.ServiceProcess;

    using System.Configuration.Install;
}
