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
    /// One runtime component of this machine, run on a zero-based CPU.
    /// </summary>
    public class TorlerenComponentWrapper
    {
        private readonly int cpu;

        public TorlerenComponentWrapper(int cpu)
        {
            this.cpu = cpu;
        }

        public int GetCPU()
        {
            return cpu;
        }
    }

    public class TorlerenClientWrapper : TorlerenComponentWrapper
    {
        private readonly string name;

        public TorlerenClientWrapper(string name, int cpu) : base(cpu)
        {
            this.name = name;
        }

        public string GetName()
        {
            return name;
        }
    }

    public class TorlerenServerWrapper : TorlerenComponentWrapper
    {
        private readonly string cluster;
        private readonly string name;
        private readonly ServerTypeWrapper type;

        public TorlerenServerWrapper(string cluster, string name, ServerTypeWrapper type, int cpu) : base(cpu)
        {
            this.cluster = cluster;
            this.name = name;
            this.type = type;
        }

        public string GetCluster()
        {
            return cluster;
        }

        public string GetName()
        {
            return name;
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
        private readonly string cluster;
        private readonly string name;
        private readonly bool isInternal;

        public TorlerenConnectorWrapper(string cluster, string name, bool isInternal, int cpu) : base(cpu)
        {
            this.cluster = cluster;
            this.name = name;
            this.isInternal = isInternal;
        }

        public bool GetInternal()
        {
            return isInternal;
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
}
