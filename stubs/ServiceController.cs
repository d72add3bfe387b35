// Stand-in for the Windows service manager (System.ServiceProcess), which Mono lacks. Each
// service's status is kept in memory, a service starts Running, and every Stop and Start writes
// one line to standard error, so a run shows which services were restarted.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private static readonly Dictionary<string, ServiceControllerStatus> statuses = new Dictionary<string, ServiceControllerStatus>();
        private readonly string serviceName;

        public ServiceController(string name)
        {
            this.serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                lock (statuses)
                {
                    ServiceControllerStatus status;
                    return statuses.TryGetValue(this.serviceName, out status) ? status : ServiceControllerStatus.Running;
                }
            }
        }

        public void Stop()
        {
            this.setStatus(ServiceControllerStatus.Stopped, "stopped");
        }

        public void Start()
        {
            this.setStatus(ServiceControllerStatus.Running, "running");
        }

        /// <summary>
        /// Like the real call, waits with no timeout.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (this.Status != desiredStatus)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Holds no service handle, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        private void setStatus(ServiceControllerStatus status, string word)
        {
            lock (statuses)
            {
                statuses[this.serviceName] = status;
            }
            Console.Error.WriteLine("{0} {1}", this.serviceName, word);
        }
    }
}
