/*
 * Registers the Windows service at install time. The constructor builds a process installer and a
 * service installer, then adds both to Installers so that the install tool runs them together.
 */
namespace RWSchedulerService1
{
    using System.Configuration;
    using System.Configuration.Install;
    using System.ComponentModel;
    using System.ServiceProcess;

    /// <summary>
    /// RunInstaller(true) lets the install tool find this class in the assembly and run it.
    /// </summary>
    [RunInstallerAttribute(true)]
    public class ServiceInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Username and Password are null, so the installer prompts for an account during
        /// installation.
        /// </summary>
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        /// <summary>
        /// Its ServiceName is the key the service control manager registers. DisplayName and
        /// Description are only shown to users.
        /// </summary>
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ServiceInstaller()
        {
            InitializeComponent();
        }

        /// Clean up any resources being used.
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
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Setup RWScheduler Tasks";
            this.serviceInstaller1.DisplayName = "RWScheduler";
            this.serviceInstaller1.ServiceName = "RWSchedulerService1";
            // 
            // ServiceInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
    }
}
