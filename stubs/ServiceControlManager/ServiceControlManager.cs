// Stand-in for the Windows service control manager under Mono on Linux, where ServiceController and
// ServiceInstaller are not implemented and mono-service delivers no custom commands. Its database is the
// registry key of each service (HKLM System\CurrentControlSet\Services\<name>: ImagePath and Start); it
// also hosts the service, in a process of its own, as the manager does, its process ID in a lock file.
//
//   ServiceControlManager.exe install <service exe>   creates the service's key, runs its installer
//   ServiceControlManager.exe start <name>            starts the service (the host below)
//   ServiceControlManager.exe stop <name>             stops it
//   ServiceControlManager.exe run <name>              the host: OnStart, then each control it is sent
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;

namespace ServiceControl
{
    public static class ServiceControlManager
    {
        /// <summary>The Win32 values of the controls, states and start type used here.</summary>
        public const int ControlStop = 1, Stopped = 1, Running = 4, Disabled = 4;
        private const string ServicesPath = @"System\CurrentControlSet\Services\";
        private const int ControlTimeout = 30000;

        public static void Main(string[] args)
        {
            switch (args[0])
            {
                case "install": Install(args[1]); break;
                case "start": Start(args[1]); break;
                case "stop": Control(args[1], ControlStop); break;
                case "run": Run(args[1]); break;
            }
        }

        /// <summary>
        /// Adds the service of the exe as its ServiceInstaller describes it, then runs its installer with
        /// the installers that need the real manager (service, account, event source) left out.
        /// </summary>
        public static void Install(string imagePath)
        {
            Type installerType = Assembly.LoadFrom(imagePath).GetTypes().First(type => Attribute.IsDefined(type, typeof(RunInstallerAttribute)));
            Installer installer = (Installer)Activator.CreateInstance(installerType);
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().First();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesPath + service.ServiceName))
            {
                key.SetValue("ImagePath", Path.GetFullPath(imagePath));
                key.SetValue("Start", (int)service.StartType, RegistryValueKind.DWord);
            }
            installer.Installers.Clear();
            installer.Install(new Hashtable());
        }

        public static int GetStatus(string name)
        {
            return ProcessId(name) != 0 ? Running : Stopped;
        }

        public static void SetStartType(string name, int startType)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesPath + name, true))
            {
                key.SetValue("Start", startType, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Starts the host of the service; InvalidOperationException when the service is disabled.
        /// </summary>
        public static void Start(string name)
        {
            if ((int)GetValue(name, "Start", 0) == Disabled)
            {
                throw new InvalidOperationException("The service " + name + " is disabled.");
            }
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" run {1}", typeof(ServiceControlManager).Assembly.Location, name));
            startInfo.UseShellExecute = false;
            Process.Start(startInfo).Dispose();
        }

        /// <summary>
        /// Sends a control (Stop, or a custom command 128..255) to the running service, through its host's
        /// pipe; InvalidOperationException when the service is not running.
        /// </summary>
        public static void Control(string name, int control)
        {
            int processId = ProcessId(name);
            if (processId == 0)
            {
                throw new InvalidOperationException("The service " + name + " is not running.");
            }
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", name + "." + processId, PipeDirection.Out))
            {
                pipe.Connect(ControlTimeout);
                pipe.WriteByte((byte)control);
            }
        }

        /// <summary>
        /// The host: runs the service of the key's ImagePath in its folder, as mono-service -d: does, and
        /// hands it each control until Stop.
        /// </summary>
        private static void Run(string name)
        {
            string imagePath = (string)GetValue(name, "ImagePath", null);
            Directory.SetCurrentDirectory(Path.GetDirectoryName(imagePath));
            Type serviceType = Assembly.LoadFrom(imagePath).GetTypes().First(type => type.IsSubclassOf(typeof(ServiceBase)));
            ServiceBase service = (ServiceBase)Activator.CreateInstance(serviceType, true);
            Call(service, "OnStart", new object[] { new string[0] });
            int processId = Process.GetCurrentProcess().Id;
            File.WriteAllText(LockFile(name), processId.ToString());
            try
            {
                for (int control = 0; control != ControlStop; )
                {
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(name + "." + processId, PipeDirection.In))
                    {
                        pipe.WaitForConnection();
                        control = pipe.ReadByte();
                    }
                    if (control >= 128)
                    {
                        Call(service, "OnCustomCommand", control);
                    }
                }
                Call(service, "OnStop");
            }
            finally
            {
                File.Delete(LockFile(name));
            }
        }

        /// <summary>
        /// The process ID of the service's running host, or 0.
        /// </summary>
        private static int ProcessId(string name)
        {
            try
            {
                return Process.GetProcessById(int.Parse(File.ReadAllText(LockFile(name)))).Id;
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is FormatException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Holds the host's process ID while the service runs, beside the service's exe as mono-service's
        /// lock file; kept out of the registry, which Mono rewrites whole, so that reading the key never
        /// meets a write.
        /// </summary>
        private static string LockFile(string name)
        {
            return Path.ChangeExtension((string)GetValue(name, "ImagePath", ""), ".lock");
        }

        /// <summary>
        /// A value of the service's key. The key is closed at once, so that other processes see changes,
        /// and read by one thread at a time: Mono's registry loses the values of a key that two threads of
        /// a process have open at once.
        /// </summary>
        private static object GetValue(string name, string valueName, object defaultValue)
        {
            lock (Registry.LocalMachine)
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesPath + name))
            {
                return key == null ? defaultValue : key.GetValue(valueName, defaultValue);
            }
        }

        private static void Call(object target, string method, params object[] arguments)
        {
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, arguments);
        }
    }
}
