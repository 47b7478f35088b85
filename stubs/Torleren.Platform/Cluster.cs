// Stand-in for the Torleren.Platform SDK's cluster manager: in-memory clusters, each with named connector
// sessions and the tags it serves.
using System;
using System.Collections.Generic;
using Torleren.Platform.PSI;

namespace Torleren.Platform.Net.Session
{
    public enum ClusterState
    {
        Disabled,
        Enabling,
        Enabled,
        Disabling
    }

    public interface IClusterManager
    {
        /// <summary>The named cluster, or null when no cluster has that name.</summary>
        ICluster GetCluster(string name);
    }

    public interface ICluster
    {
        ClusterState State { get; }

        IList<string> ConnectorSessions { get; }

        void Enable();

        void Disable();

        ISession GetConnectorSession(string connectorName);
    }

    public class ClusterManager : IClusterManager
    {
        private readonly Dictionary<string, Cluster> clusters = new Dictionary<string, Cluster>();

        public Cluster Add(string name)
        {
            Cluster cluster = new Cluster(name);
            lock (clusters)
                clusters.Add(name, cluster);
            return cluster;
        }

        public ICluster GetCluster(string name)
        {
            Cluster cluster = null;
            if (name != null)
                lock (clusters)
                    clusters.TryGetValue(name, out cluster);
            return cluster;
        }
    }

    public class Cluster : ICluster
    {
        private readonly Dictionary<string, ISession> sessions = new Dictionary<string, ISession>();
        private readonly List<string> connectors = new List<string>();

        public Cluster(string name)
        {
            Name = name;
            State = ClusterState.Disabled;
        }

        public string Name { get; private set; }

        public ClusterState State { get; set; }

        public IList<string> ConnectorSessions
        {
            get { lock (sessions) return connectors.ToArray(); }
        }

        public void AddConnector(string connectorName, ISession session)
        {
            lock (sessions)
            {
                sessions.Add(connectorName, session);
                connectors.Add(connectorName);
            }
        }

        public void Enable()
        {
            State = ClusterState.Enabled;
        }

        public void Disable()
        {
            State = ClusterState.Disabled;
        }

        public ISession GetConnectorSession(string connectorName)
        {
            ISession session;
            lock (sessions)
                sessions.TryGetValue(connectorName, out session);
            return session;
        }

        /// <summary>Resolves a tag of this cluster; values are written to it by the serving side.</summary>
        public ClusterTag ResolveTag(string tagName, TypeDescriptor dataType)
        {
            return new ClusterTag(new TagReference(Name, tagName), dataType);
        }
    }
}

namespace Torleren.Platform.PSI
{
    /// <summary>A resolved tag of an in-memory cluster, holding its current value and properties.</summary>
    public class ClusterTag : ITag
    {
        private IList<PropertyId> properties = new List<PropertyId>();
        private TagValue value;

        public ClusterTag(TagReference reference, TypeDescriptor dataType)
        {
            Reference = reference;
            DataType = dataType;
            IsResolved = true;
        }

        public TagReference Reference { get; private set; }

        public TypeDescriptor DataType { get; private set; }

        public IList<PropertyId> Properties
        {
            get { return properties; }
        }

        public bool IsEvicted { get; private set; }

        public bool IsResolved { get; private set; }

        public TagValue Value
        {
            get { lock (this) return value; }
            set { lock (this) this.value = value; }
        }

        public event EventHandler<PropertyChangedEventArgs> OnPropertyChanged;

        public void SetProperties(IList<PropertyId> newProperties, TypeDescriptor newDataType)
        {
            properties = newProperties;
            DataType = newDataType;
            RaisePropertyChanged();
        }

        /// <summary>The platform drops the tag from its cache; holders are told through OnPropertyChanged.</summary>
        public void Evict()
        {
            IsEvicted = true;
            RaisePropertyChanged();
        }

        public ISubscription Subscribe()
        {
            if (!IsResolved)
                throw new InvalidOperationException("Tag " + Reference + " is not resolved");
            return new TagSubscription(this);
        }

        public void Unresolve()
        {
            if (!IsResolved)
                throw new InvalidOperationException("Tag " + Reference + " is already unresolved");
            IsResolved = false;
        }

        private void RaisePropertyChanged()
        {
            EventHandler<PropertyChangedEventArgs> handler = OnPropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs());
        }
    }

    /// <summary>A subscription to a cluster tag; reads give the tag's current value until unsubscribed.</summary>
    public class TagSubscription : ISubscription
    {
        private readonly ClusterTag tag;

        public TagSubscription(ClusterTag tag)
        {
            this.tag = tag;
            IsActive = true;
        }

        public bool IsActive { get; private set; }

        public ITag Tag
        {
            get { return tag; }
        }

        public SubscriptionQuality Quality
        {
            get { return new SubscriptionQuality(tag.Value.Quality.GeneralStatus); }
        }

        public void ReadValue(ref TagValue value)
        {
            if (!IsActive)
                throw new InvalidOperationException("Subscription to " + tag.Reference + " is closed");
            value = tag.Value;
        }

        public void Unsubscribe()
        {
            IsActive = false;
        }
    }
}
