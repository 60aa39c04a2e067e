using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;

namespace Galdezo.Agent
{
    [RunInstaller(true)]
    public class ServiceInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller processInstaller;
        private global::System.ServiceProcess.ServiceInstaller serviceInstaller;

        public ServiceInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.processInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new global::System.ServiceProcess.ServiceInstaller();

            // 
            // processInstaller
            // 
            this.processInstaller.Account = ServiceAccount.LocalSystem;
            this.processInstaller.Password = null;
            this.processInstaller.Username = null;

            // 
            // serviceInstaller
            // 
            this.serviceInstaller.DisplayName = "Galdezo Agent";
            this.serviceInstaller.ServiceName = "GaldezoAgent";
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;

            // 
            // Installers
            // 
            this.Installers.AddRange(new Installer[] { this.processInstaller, this.serviceInstaller });
        }
    }
}
