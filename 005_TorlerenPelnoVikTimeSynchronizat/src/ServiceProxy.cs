using System;
using System.Management;
using System.ServiceProcess;
using Microsoft.Win32;
using ServiceControl;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// The Time Synchronization Service as the service control manager has it: its status and startup
    /// type, starting and stopping it and sending it commands. Under Mono on Linux, where ServiceController
    /// is not implemented, the stand-in of the manager (stubs/ServiceControlManager) is asked instead.
    /// </summary>
    internal class ServiceProxy
    {
        private const string ServiceName = "TimeSyncService";
        private static readonly bool _standIn = Environment.OSVersion.Platform == PlatformID.Unix;

        /// <summary>
        /// The service is installed when the manager holds its key. The key is read by one thread at a
        /// time, as the manager's stand-in reads it: the status timer and a progress box's work both ask,
        /// and Mono's registry loses the values of a key that two threads of a process have open at once.
        /// </summary>
        public bool ServiceIsInstalled
        {
            get
            {
                lock (Registry.LocalMachine)
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceRegistrySettings.RegServicePath))
                {
                    return key != null;
                }
            }
        }

        /// <summary>
        /// Read afresh from the manager on each call.
        /// </summary>
        public ServiceStatusType StatusType
        {
            get
            {
                if (!ServiceIsInstalled)
                {
                    return ServiceStatusType.NotInstalled;
                }
                if (_standIn)
                {
                    return (ServiceStatusType)ServiceControlManager.GetStatus(ServiceName);
                }
                using (ServiceController service = new ServiceController(ServiceName))
                {
                    return (ServiceStatusType)service.Status;
                }
            }
        }

        public ServiceStartupType StartupType
        {
            get
            {
                // The manager keeps it in the Start value of the service's key.
                lock (Registry.LocalMachine)
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceRegistrySettings.RegServicePath))
                {
                    return (ServiceStartupType)(int)key.GetValue("Start");
                }
            }
            set
            {
                if (_standIn)
                {
                    ServiceControlManager.SetStartType(ServiceName, (int)value);
                    return;
                }
                using (ManagementObject service = new ManagementObject("Win32_Service.Name='" + ServiceName + "'"))
                {
                    service.InvokeMethod("ChangeStartMode", new object[] { value.ToString() });
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the service cannot be started.
        /// </summary>
        public void Start()
        {
            if (_standIn)
            {
                ServiceControlManager.Start(ServiceName);
                return;
            }
            using (ServiceController service = new ServiceController(ServiceName))
            {
                service.Start();
            }
        }

        public void Stop()
        {
            if (_standIn)
            {
                ServiceControlManager.Control(ServiceName, ServiceControlManager.ControlStop);
                return;
            }
            using (ServiceController service = new ServiceController(ServiceName))
            {
                service.Stop();
            }
        }

        public void SyncNow()
        {
            SendCommand(ServiceCommand.SyncNow);
        }

        public void SyncIfConfigChanged()
        {
            SendCommand(ServiceCommand.ConfigChanged);
        }

        /// <summary>
        /// Commands go only to a running service.
        /// </summary>
        private void SendCommand(ServiceCommand command)
        {
            if (StatusType != ServiceStatusType.Running)
            {
                return;
            }
            if (_standIn)
            {
                ServiceControlManager.Control(ServiceName, (int)command);
                return;
            }
            using (ServiceController service = new ServiceController(ServiceName))
            {
                service.ExecuteCommand((int)command);
            }
        }
    }
}
