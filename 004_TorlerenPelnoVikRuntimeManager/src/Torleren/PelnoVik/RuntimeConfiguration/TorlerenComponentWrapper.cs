namespace Torleren.PelnoVik.RuntimeConfiguration
{
    /// <summary>
    /// The kinds of server a cluster runs.
    /// </summary>
    public enum ServerTypeWrapper
    {
        mlFAULT,
        mlIO,
        mlREPORT,
        mlTREND
    }

    /// <summary>
    /// One runtime component of this machine, run on a zero-based CPU; a client has no cluster.
    /// </summary>
    public class TorlerenComponentWrapper
    {
        private readonly string cluster;
        private readonly string name;
        private readonly int cpu;

        public TorlerenComponentWrapper(string cluster, string name, int cpu)
        {
            this.cluster = cluster;
            this.name = name;
            this.cpu = cpu;
        }

        public int GetCPU()
        {
            return cpu;
        }

        public string GetCluster()
        {
            return cluster;
        }

        public string GetName()
        {
            return name;
        }
    }

    public class TorlerenClientWrapper : TorlerenComponentWrapper
    {
        public TorlerenClientWrapper(string name, int cpu) : base(string.Empty, name, cpu)
        {
        }
    }

    public class TorlerenServerWrapper : TorlerenComponentWrapper
    {
        private readonly ServerTypeWrapper type;

        public TorlerenServerWrapper(string cluster, string name, ServerTypeWrapper type, int cpu) : base(cluster, name, cpu)
        {
            this.type = type;
        }

        /// <summary>
        /// The server type. It hides object.GetType, which still gives the runtime type through a
        /// TorlerenComponentWrapper reference.
        /// </summary>
        public new ServerTypeWrapper GetType()
        {
            return type;
        }
    }

    public class TorlerenConnectorWrapper : TorlerenComponentWrapper
    {
        private readonly bool isInternal;

        public TorlerenConnectorWrapper(string cluster, string name, bool isInternal, int cpu) : base(cluster, name, cpu)
        {
            this.isInternal = isInternal;
        }

        public bool GetInternal()
        {
            return isInternal;
        }
    }
}
