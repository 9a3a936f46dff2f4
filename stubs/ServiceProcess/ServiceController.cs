// Stand-in for the framework's System.ServiceProcess (Windows' service manager), which Mono does not
// implement: only the members HardwareDeviceManagerInterfaceControl.StopTTK1Service calls. This machine
// has no Windows services, so GetServices() returns none.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.ServiceProcess
{
    /// <summary>
    /// States a service can be in.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4,
        ContinuePending = 5
    }

    /// <summary>
    /// One installed service.
    /// </summary>
    public class ServiceController
    {
        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status { get; private set; }

        /// <summary>
        /// Returns the services installed on this machine: none here.
        /// </summary>
        public static ServiceController[] GetServices()
        {
            return new ServiceController[0];
        }

        public void Stop()
        {
            Status = ServiceControllerStatus.Stopped;
        }
    }
}
