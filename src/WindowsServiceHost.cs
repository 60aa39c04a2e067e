using System.ServiceProcess;

namespace Galdezo.Agent
{
    /// <summary>
    /// Runs the agent as the Windows service "GaldezoAgent": the service control manager starts and stops it.
    /// </summary>
    internal sealed class WindowsServiceHost : ServiceBase
    {
        private readonly Service service = new Service();

        internal WindowsServiceHost()
        {
            this.ServiceName = "GaldezoAgent";
            this.CanStop = true;
            this.CanShutdown = true;
        }

        internal void Run()
        {
            ServiceBase.Run(this);
        }

        protected override void OnStart(string[] args)
        {
            this.service.StartThread(args);
        }

        protected override void OnStop()
        {
            this.service.Shutdown();
        }

        protected override void OnShutdown()
        {
            this.service.Shutdown();
        }
    }
}
