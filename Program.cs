using System.ServiceProcess;

namespace OMWatcher
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main()
		{
			ServiceBase[] ServicesToRun;
			
			ServicesToRun = new ServiceBase[] { new OMWacther_Service() };
			// Blocks until the service stops; must be launched by the Service Control Manager.
			ServiceBase.Run(ServicesToRun);
		}
	}
}
