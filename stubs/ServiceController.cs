// Stand-in for the Service Control Manager of the RMS (System.ServiceProcess.ServiceController),
// built where the real one cannot be had, with only the members that OMWacther_Service calls.
// It reads and writes the RMS's table of stubs/System.Management.cs; ServiceControllerStatus
// and the rest of System.ServiceProcess are the real ones.
using System.Management;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        public string MachineName { get; set; }

        public string ServiceName { get; set; }

        public ServiceControllerStatus Status
        {
            get
            {
                // Reads the table on every get, while the public class caches the status until
                // Refresh is called.
                string[] row = RmsTable.Row(MachineName, ServiceName);
                if (row == null)
                {
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '" + MachineName + "'.");
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), row[2]);
            }
        }

        // Running, or the state that a service which fails to start falls back to.
        string StateAfterStart()
        {
            string[] row = RmsTable.Row(MachineName, ServiceName);
            return row.Length > 3 ? row[3] : "Running";
        }

        public void Start()
        {
            RmsTable.Set(MachineName, ServiceName, 2, StateAfterStart());
        }

        public void Continue()
        {
            RmsTable.Set(MachineName, ServiceName, 2, StateAfterStart());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime until = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > until)
                {
                    throw new TimeoutException(ServiceName + " did not reach " + desiredStatus + " in time.");
                }
                Thread.Sleep(250);
            }
        }
    }
}
