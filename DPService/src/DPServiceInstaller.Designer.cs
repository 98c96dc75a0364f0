namespace DPService
{
    using System.ServiceProcess;

    using System.Configuration.Install;
    
    [System.ComponentModel.RunInstaller(true)]
    public class DPServiceInstaller : System.Configuration.Install.Installer
    {
        /// <summary> 
        /// Обязательная переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором компонентов

        /// <summary> 
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion

        public DPServiceInstaller()
        {
            InitializeComponent();
            ServiceProcessInstaller serviceProcessInstaller;

            //# Instantiate Installer for service
            serviceProcessInstaller = new ServiceProcessInstaller();

            //# Set Account for installer.
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            //# Instantiate installer for processes
            //# Specify information about the service.
            System.ServiceProcess.ServiceInstaller serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            ServiceInterfaces.IProcessingControl svc = ServiceInterfaces.CommonFunctions.LoadDllProcessingControl(ServiceInterfaces.DPConstNames.DP_ProcessingControlDll, ServiceInterfaces.DPConstNames.DP_ProcessingControlClass);
            
            //# Standard process.
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            
            //# Name of the process under wich the service will run.
            serviceInstaller.ServiceName = svc.GetServiceName();
            serviceInstaller.DisplayName = svc.GetDisplayName();
            serviceInstaller.Description = svc.GetDescription();
            //# Add installers to collection. Order is not important.
            Installers.Add(serviceInstaller);
            Installers.Add(serviceProcessInstaller);
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            InstallService();
        }

        private void InstallService()
        {
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            try
            {
                base.Uninstall(savedState);
            }
            catch
            { }
        }
    }
}
