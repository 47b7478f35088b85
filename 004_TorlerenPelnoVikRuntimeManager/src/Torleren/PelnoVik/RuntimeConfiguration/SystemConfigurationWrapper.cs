using System;
using System.Collections.Generic;
using System.IO;

namespace Torleren.PelnoVik.RuntimeConfiguration
{
    /// <summary>
    /// The runtime configuration of this computer, held in the [Components] section of the product
    /// INI: MultiProcess=0|1 and Component1, Component2, ... (numbered without gaps), each
    /// "Kind,Cluster,Name,CPU[,Internal]". Kind is Client, Connector or a server type
    /// (mlIO, mlFAULT, mlREPORT, mlTREND); a client has no cluster; Internal marks a connector
    /// that runs inside PelnoVik. Every call reads the file afresh.
    /// </summary>
    public class SystemConfigurationWrapper : IDisposable
    {
        private const string componentSection = "Components";
        private readonly string iniPath;
        private bool initialised = false;

        /// <param name="iniPath">The product INI, as DiskAid reports it.</param>
        /// <param name="computerName">The computer whose components are read; empty for this one,
        /// the only one the INI describes.</param>
        public SystemConfigurationWrapper(string iniPath, string computerName)
        {
            this.iniPath = iniPath;
        }

        /// <summary>
        /// Loads the configuration; false when the INI can't be found.
        /// </summary>
        public bool Initialise()
        {
            if (String.IsNullOrEmpty(iniPath) || !File.Exists(iniPath))
            {
                return false;
            }
            initialised = true;
            TorlerenParameterWrapper.Initialised = true;
            return true;
        }

        public void Dispose()
        {
            initialised = false;
        }

        public bool IsMultiProcess()
        {
            checkInitialised();
            return TorlerenParameterWrapper.GetEnvBoolean(componentSection, "MultiProcess", false);
        }

        /// <summary>
        /// True when this computer is given the same server (type, cluster and name) twice.
        /// </summary>
        public bool IsMyDuplicateServer()
        {
            List<TorlerenServerWrapper> servers = new List<TorlerenServerWrapper>();
            foreach (TorlerenComponentWrapper component in GetMyComponentList())
            {
                TorlerenServerWrapper server = component as TorlerenServerWrapper;
                if (server != null)
                {
                    if (servers.Exists(s => s.GetType() == server.GetType() &&
                        String.Equals(s.GetCluster(), server.GetCluster(), StringComparison.OrdinalIgnoreCase) &&
                        String.Equals(s.GetName(), server.GetName(), StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                    servers.Add(server);
                }
            }
            return false;
        }

        /// <summary>
        /// This computer's components in INI order. An entry of an unknown kind is left out; a CPU
        /// that isn't a number is given as -1, which the caller reports as invalid.
        /// </summary>
        public List<TorlerenComponentWrapper> GetMyComponentList()
        {
            checkInitialised();
            List<TorlerenComponentWrapper> list = new List<TorlerenComponentWrapper>();
            for (int number = 1; ; number++)
            {
                string entry = TorlerenParameterWrapper.GetEnvStr(componentSection, "Component" + number, String.Empty);
                if (entry.Trim().Length == 0)
                {
                    break;
                }

                string[] fields = entry.Split(',');
                string kind = field(fields, 0);
                string cluster = field(fields, 1);
                string name = field(fields, 2);
                int cpu;
                if (!int.TryParse(field(fields, 3), out cpu))
                {
                    cpu = -1;
                }

                if (String.Equals(kind, "Client", StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(new TorlerenClientWrapper(name, cpu));
                }
                else if (String.Equals(kind, "Connector", StringComparison.OrdinalIgnoreCase))
                {
                    bool isInternal = String.Equals(field(fields, 4), "Internal", StringComparison.OrdinalIgnoreCase);
                    list.Add(new TorlerenConnectorWrapper(cluster, name, isInternal, cpu));
                }
                else if (Enum.IsDefined(typeof(ServerTypeWrapper), kind))
                {
                    list.Add(new TorlerenServerWrapper(cluster, name, (ServerTypeWrapper)Enum.Parse(typeof(ServerTypeWrapper), kind), cpu));
                }
            }
            return list;
        }

        private static string field(string[] fields, int index)
        {
            return index < fields.Length ? fields[index].Trim() : String.Empty;
        }

        private void checkInitialised()
        {
            if (!initialised)
            {
                throw new NotInitialisedException();
            }
        }
    }
}
