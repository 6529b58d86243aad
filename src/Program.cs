using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Telrino.OnTime.DataLayer;

namespace Telrino.OnTime.Services {
	internal static class Program {
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		private static void Main() {
			// When initialisation fails the process exits without creating the service.
			if (!ServiceHelper.InitService()) {
				return;
			}

			var service = new OnTimeService();
			// Interactive runs keep the workers going until Enter is pressed, then stop them.
			if (Environment.UserInteractive) {
				// Running as console app
				service.Start(null);

				Console.WriteLine("Press ENTER to end...");
				Console.ReadLine();

				service.Stop();
			}
			else {
				// Running as service
				ServiceBase[] ServicesToRun = new ServiceBase[] {
					service
				};
				ServiceBase.Run(ServicesToRun);
			}
		}
	}
}
