using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Text;
using System.Reflection;
using Telrino.Common.Utilities;
using Telrino.Common.Utilities.ExtensionMethods;

namespace Telrino.OnTime.Services {
	[RunInstaller(true)]
	public class ProjectInstaller : Installer {
		private IContainer components;

		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller serviceInstaller1;

		public ProjectInstaller() {
			InitializeComponent();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			serviceProcessInstaller1 = new ServiceProcessInstaller();
			serviceInstaller1 = new ServiceInstaller();

			// serviceProcessInstaller1
			serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
			serviceProcessInstaller1.Password = null;
			serviceProcessInstaller1.Username = null;

			// serviceInstaller1
			var version = Assembly.GetExecutingAssembly().GetAssemblyVersionMajMin();
			serviceInstaller1.ServiceName = "EvviTo" + version;

			var resourceManager = Utils.GetResourceManager();
			serviceInstaller1.Description = resourceManager.GetString("ServiceDescription");
			serviceInstaller1.DisplayName = resourceManager.GetString("ServiceName") + " " + version;
			serviceInstaller1.StartType = ServiceStartMode.Automatic;

			Installers.AddRange(new Installer[] {
				serviceProcessInstaller1,
				serviceInstaller1
			});

		}
	}
}
