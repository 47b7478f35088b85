// Stand-in for the Torleren.Platform SDK's runtime connector (Torleren.Platform.Net.Session): the
// connection of a runtime connector to the platform, which keeps the datasources registered over it,
// and the kind of service a connector offers (Torleren.Platform.Net).
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Torleren.Platform.PluginFramework;
using Torleren.Platform.PSI;

namespace Torleren.Platform.Net
{
    /// <summary>What a runtime connector offers the cluster.</summary>
    public enum ClusterServiceType
    {
        ClientOnly,
        ReadWriteServer
    }
}

namespace Torleren.Platform.Net.Session
{
    public interface IConnector
    {
        /// <summary>Connects to the platform; throws ServiceInitialisationException when it cannot.</summary>
        void InitialiseService();

        void FinaliseService();

        void RegisterDatasource(string name, short priority, IDatasource datasource);

        void UpdateStaticTags(IDatasource datasource, IList<string> tagNames);
    }

    /// <summary>Connects to the platform's endpoint over TCP and holds what is registered over it.</summary>
    public class Connector : IConnector
    {
        private readonly string host;
        private readonly int port;
        private TcpClient client;

        public Connector(string host, int port)
        {
            this.host = host;
            this.port = port;
            Datasources = new Dictionary<string, IDatasource>();
            Priorities = new Dictionary<string, short>();
            StaticTags = new Dictionary<IDatasource, IList<string>>();
        }

        public IDictionary<string, IDatasource> Datasources { get; private set; }

        public IDictionary<string, short> Priorities { get; private set; }

        public IDictionary<IDatasource, IList<string>> StaticTags { get; private set; }

        public void InitialiseService()
        {
            try
            {
                client = new TcpClient(host, port);
            }
            catch (SocketException e)
            {
                throw new ServiceInitialisationException("Connector: cannot start",
                    new IOException("Connector: cannot reach the platform at " + host + ":" + port, e));
            }
        }

        public void FinaliseService()
        {
            client.Close();
            client = null;
            Datasources.Clear();
            Priorities.Clear();
            StaticTags.Clear();
        }

        public void RegisterDatasource(string name, short priority, IDatasource datasource)
        {
            Datasources[name] = datasource;
            Priorities[name] = priority;
        }

        public void UpdateStaticTags(IDatasource datasource, IList<string> tagNames)
        {
            StaticTags[datasource] = new List<string>(tagNames);
        }
    }
}
