// Stand-in for System.ServiceProcess: a service of the stand-in Windows machine is its record
// $windir/services/<name> (DisplayName, Path, ServiceAccountName, Status=Stopped|Running).
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

using WindowsStandIns;

namespace System.ServiceProcess
{
    /// <summary>
    /// This stub has only two states and never reports any other; the real enum also has the
    /// pending and paused states.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController
    {
        const int ErrorServiceDoesNotExist = 1060;
        const int ErrorServiceAlreadyRunning = 1056;
        const int ErrorServiceNotActive = 1062;

        readonly string m_serviceName;

        public ServiceController(string name)
        {
            m_serviceName = name;
        }

        /// <summary>
        /// Throws InvalidOperationException when the service is not installed.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Record()["Status"]);
            }
        }

        /// <summary>
        /// Start and Stop write the new status at once. The real methods only send the request, and
        /// the status then passes through a pending state.
        /// </summary>
        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running, ErrorServiceAlreadyRunning);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped, ErrorServiceNotActive);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Close()
        {
        }

        Dictionary<string, string> Record()
        {
            Dictionary<string, string> record = MachineFiles.Read("services", m_serviceName);
            if (record == null)
                throw new InvalidOperationException("Service " + m_serviceName + " was not found on computer '.'.",
                    new Win32Exception(ErrorServiceDoesNotExist));
            return record;
        }

        /// <summary>
        /// As the service control manager does, refuses to start a running service or to stop a
        /// stopped one with the given Win32 error.
        /// </summary>
        void SetStatus(ServiceControllerStatus status, int errorWhenAlreadySo)
        {
            Dictionary<string, string> record = Record();
            if (record["Status"] == status.ToString())
                throw new InvalidOperationException("Cannot change the status of service " + m_serviceName + ".",
                    new Win32Exception(errorWhenAlreadySo));
            record["Status"] = status.ToString();
            MachineFiles.Write("services", m_serviceName, record);
        }
    }
}
