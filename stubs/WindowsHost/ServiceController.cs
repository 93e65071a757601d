// Stand-in for the Windows service control manager. A service's state is the status name in
// <ServiceName>.status in the working directory.
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private ServiceControllerStatus? status;

        public string ServiceName { get; set; }

        // Read when first asked and again after each Refresh, as the real one does.
        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                {
                    status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StatusFile).Trim());
                }
                return status.Value;
            }
        }

        private string StatusFile { get { return ServiceName + ".status"; } }

        public void Refresh()
        {
            status = null;
        }

        public void Start()
        {
            File.WriteAllText(StatusFile, ServiceControllerStatus.Running.ToString());
        }
    }
}
