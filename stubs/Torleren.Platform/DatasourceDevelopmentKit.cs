// Stand-in for the Torleren.Platform SDK's datasource development kit
// (Torleren.Platform.DatasourceDevelopmentKit): datasources and their tags, tag definitions, the
// checkers and resolvers a datasource asks, the asynchronous work items tags run on the datasource's
// invoker, subscriptions, and a file store for tag values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Enums;
using Torleren.Platform.Threading;

namespace Torleren.Platform.DatasourceDevelopmentKit
{
    public interface ITagExistsChecker
    {
        bool TagExists(TagReference reference, string datasource);
    }

    public interface ITagDefinitionResolver
    {
        TagDefinition GetTagDefinition(TagReference reference, string datasource);
    }

    /// <summary>Keeps tag values across restarts of a datasource in PersistMode.</summary>
    public interface ITagValueStorer
    {
        void Store(string tagName, TagValue value);

        bool TryLoad(string tagName, out TagValue value);
    }

    /// <summary>Stores each tag's value, quality and timestamp in one binary file at Path.</summary>
    public class BinaryTagValueStorer : ITagValueStorer
    {
        private readonly Dictionary<string, object[]> values = new Dictionary<string, object[]>();

        public BinaryTagValueStorer(string path)
        {
            Path = path;
            if (File.Exists(path))
            {
                using (FileStream file = File.OpenRead(path))
                {
                    values = (Dictionary<string, object[]>)new BinaryFormatter().Deserialize(file);
                }
            }
        }

        public string Path { get; private set; }

        public void Store(string tagName, TagValue value)
        {
            lock (values)
            {
                values[tagName] = new object[] { value.Value == null ? null : value.Value.Value, (int)value.Quality.GeneralStatus, value.Quality.Specific, (long)value.Timestamp };
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)));
                using (FileStream file = File.Create(Path))
                {
                    new BinaryFormatter().Serialize(file, values);
                }
            }
        }

        public bool TryLoad(string tagName, out TagValue value)
        {
            object[] entry;
            lock (values)
            {
                if (!values.TryGetValue(tagName, out entry))
                {
                    value = new TagValue();
                    return false;
                }
            }
            Array items = entry[0] as Array;
            IPSIValue stored = entry[0] == null ? null : items == null
                ? IPSIValue.CreatePSIValue(Type.GetTypeCode(entry[0].GetType()), entry[0])
                : (IPSIValue)Activator.CreateInstance(typeof(PSIValueArray<>).MakeGenericType(items.GetType().GetElementType()), items);
            value = new TagValue(stored, new Quality { GeneralStatus = (QualityGeneral)(int)entry[1], Specific = (ushort)entry[2] }, new Timestamp((long)entry[3]));
            return true;
        }
    }

    /// <summary>What a resolver knows of a tag: its reference, value type and property values.</summary>
    public class TagDefinition
    {
        protected TagReference reference;
        protected TypeDescriptor type;
        protected Dictionary<PropertyId, IPSIValue> properties = new Dictionary<PropertyId, IPSIValue>();

        public TagReference Reference { get { return reference; } }

        public TypeDescriptor Type { get { return type; } }

        public IDictionary<PropertyId, IPSIValue> Properties { get { return properties; } }
    }

    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(bool online, short priority)
        {
            Online = online;
            Priority = priority;
        }

        public bool Online { get; private set; }

        public short Priority { get; private set; }
    }

    public class TagEventArgs : EventArgs
    {
    }

    /// <summary>The outcome of a write: the platform's status and the device's own status value.</summary>
    public class TagWriteStatus
    {
        public TagWriteStatus(OperationStatus status, IPSIValue deviceStatus, bool logWrite)
        {
            Status = status;
        }

        public OperationStatus Status { get; private set; }
    }

    /// <summary>
    /// A datasource's tags, created on first use from the definition its resolvers give. Checkers and
    /// resolvers are asked in priority order (lowest first).
    /// </summary>
    public class Datasource<T> : IDatasource where T : Tag, new()
    {
        private readonly SortedList<short, ITagExistsChecker> checkers = new SortedList<short, ITagExistsChecker>(new DuplicateKeys());
        private readonly SortedList<short, ITagDefinitionResolver> resolvers = new SortedList<short, ITagDefinitionResolver>(new DuplicateKeys());
        private readonly Dictionary<TagReference, T> tags = new Dictionary<TagReference, T>();

        public Datasource(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public bool MemoryMode { get; set; }

        public bool PersistMode { get; set; }

        public ITagValueStorer TagValueStorer { get; set; }

        public MethodInvoker Invoker { get; set; }

        public bool Online { get; private set; }

        public short Priority { get; private set; }

        public void AddTagExistsChecker(ITagExistsChecker checker, short priority)
        {
            checkers.Add(priority, checker);
        }

        public void AddTagResolver(ITagDefinitionResolver resolver, short priority)
        {
            resolvers.Add(priority, resolver);
        }

        public bool TagExists(TagReference reference)
        {
            return checkers.Values.Any(checker => checker.TagExists(reference, Name));
        }

        public TagDefinition GetTagDefinition(TagReference reference)
        {
            return resolvers.Values.Select(resolver => resolver.GetTagDefinition(reference, Name)).FirstOrDefault(definition => definition != null);
        }

        /// <summary>The datasource's tag, or null when no resolver defines it; a stored value is restored in PersistMode.</summary>
        public T GetTag(TagReference reference)
        {
            lock (tags)
            {
                T tag;
                if (!tags.TryGetValue(reference, out tag))
                {
                    TagDefinition definition = GetTagDefinition(reference);
                    if (definition == null)
                    {
                        return null;
                    }
                    tag = new T();
                    tag.Attach(this, definition);
                    TagValue stored;
                    if (PersistMode && TagValueStorer != null && TagValueStorer.TryLoad(reference.TagName, out stored))
                    {
                        tag.Restore(stored);
                    }
                    tags[reference] = tag;
                }
                return tag;
            }
        }

        internal void Evict(Tag tag)
        {
            lock (tags)
            {
                tags.Remove(tag.Reference);
            }
        }

        internal void Persist(Tag tag)
        {
            if (PersistMode && TagValueStorer != null)
            {
                TagValueStorer.Store(tag.Reference.TagName, tag.Value);
            }
        }

        protected void updateTagStatus(StatusChangedEventArgs e)
        {
            Online = e.Online;
            Priority = e.Priority;
        }

        private class DuplicateKeys : IComparer<short>
        {
            public int Compare(short x, short y)
            {
                return x < y ? -1 : 1;
            }
        }
    }

    /// <summary>
    /// A datasource's tag. Reads, writes and property reads run as work items on the datasource's
    /// invoker; subscribers get each value the datasource gives the tag.
    /// </summary>
    public abstract class Tag : ITag
    {
        protected TagValue value;
        protected MethodInvoker invoker;
        private TagDefinition definition;
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        public event EventHandler<PropertyChangedEventArgs> OnPropertyChanged;

        protected IDatasource Owner { get; private set; }

        public TagReference Reference { get { return definition.Reference; } }

        public IList<PropertyId> Properties { get { return definition.Properties.Keys.ToList(); } }

        public TypeDescriptor DataType { get { return definition.Type; } }

        public bool IsEvicted { get; private set; }

        public TagValue Value { get { return value; } }

        internal TagDefinition Definition { get { return definition; } }

        internal void Attach<T>(Datasource<T> owner, TagDefinition tagDefinition) where T : Tag, new()
        {
            Owner = owner;
            definition = tagDefinition;
            invoker = owner.Invoker;
            evict = () => owner.Evict(this);
            persist = () => owner.Persist(this);
        }

        private Action evict, persist;

        internal void Restore(TagValue stored)
        {
            value = stored;
        }

        public void Unresolve()
        {
            IsEvicted = true;
            evict();
        }

        public ICancellableAsyncResult BeginRead(CancellableAsyncCallback callback, object asyncState)
        {
            return Run(CreateReadWorkItem(MethodBase.GetCurrentMethod(), callback, asyncState, new Func<ICancellableAsyncResult, TagValue>(EndRead), new List<PSIAttribute>()));
        }

        public TagValue EndRead(ICancellableAsyncResult result)
        {
            return ((TagReadAsyncWorkItem)End(result)).Result;
        }

        public ICancellableAsyncResult BeginWrite(IPSIValue newValue, CancellableAsyncCallback callback, object asyncState)
        {
            return Run(CreateWriteWorkItem(MethodBase.GetCurrentMethod(), callback, asyncState, new Func<ICancellableAsyncResult, TagWriteStatus>(EndWrite), newValue, null, new List<PSIAttribute>(), this));
        }

        public TagWriteStatus EndWrite(ICancellableAsyncResult result)
        {
            return ((TagWriteAsyncWorkItem)End(result)).Status;
        }

        public ICancellableAsyncResult BeginReadProperties(IList<PropertyId> propertyIds, CancellableAsyncCallback callback, object asyncState)
        {
            return Run(CreateReadPropertiesWorkItem(MethodBase.GetCurrentMethod(), callback, asyncState, new Func<ICancellableAsyncResult, IDictionary<PropertyId, IPSIValue>>(EndReadProperties), propertyIds));
        }

        public IDictionary<PropertyId, IPSIValue> EndReadProperties(ICancellableAsyncResult result)
        {
            return ((TagReadPropsAsyncWorkItem)End(result)).Result;
        }

        private ICancellableAsyncResult Run(AsyncWorkItem workItem)
        {
            invoker.Invoke(() => workItem.Execute(invoker));
            return workItem;
        }

        private static AsyncWorkItem End(ICancellableAsyncResult result)
        {
            AsyncWorkItem workItem = (AsyncWorkItem)result;
            workItem.AsyncWaitHandle.WaitOne();
            if (workItem.Error != null)
            {
                throw new InvalidOperationException(workItem.Error.Message, workItem.Error);
            }
            return workItem;
        }

        /// <summary>A new subscription, starting from the parameters initSubscriptionParams gives.</summary>
        public ISubscription Subscribe(IList<PSIAttribute> attributes)
        {
            double deadband = 0;
            IPSIValue scaledValue = value.Value;
            Quality valueQuality = value.Quality;
            SubscriptionQuality quality = new SubscriptionQuality(value.Quality.GeneralStatus);
            initSubscriptionParams(ref deadband, ref scaledValue, ref valueQuality, ref quality, attributes);
            Subscription subscription = new Subscription(this, new TagValue(scaledValue, valueQuality, value.Timestamp));
            lock (subscriptions)
            {
                subscriptions.Add(subscription);
            }
            SubscriptionCreation(subscription);
            return subscription;
        }

        public virtual void Unsubscribe(ISubscriptionAccessor subscription)
        {
            lock (subscriptions)
            {
                subscriptions.Remove((Subscription)subscription);
            }
            ((Subscription)subscription).State = SubscriptionState.Idle;
        }

        /// <summary>Takes a new value; subscribers get it when it differs from the last one, or always when forced.</summary>
        protected void UpdateTagValue(TagValue newValue, SubscriptionUpdateMode mode)
        {
            bool changed = mode == SubscriptionUpdateMode.ForceTopologicalUpdate
                || !StructuralComparisons.StructuralEqualityComparer.Equals(value.Value == null ? null : value.Value.Value, newValue.Value == null ? null : newValue.Value.Value)
                || value.Quality.GeneralStatus != newValue.Quality.GeneralStatus || value.Quality.Specific != newValue.Quality.Specific;
            value = newValue;
            persist();
            if (changed)
            {
                lock (subscriptions)
                {
                    subscriptions.ForEach(subscription => subscription.Update(newValue));
                }
            }
        }

        protected virtual void SubscriptionCreation(ISubscriptionAccessor subscription)
        {
        }

        protected virtual void initSubscriptionParams(ref double subDeadband, ref IPSIValue subScaledValue, ref Quality subValueQuality, ref SubscriptionQuality subQuality, IList<PSIAttribute> attributes)
        {
        }

        protected abstract TagReadAsyncWorkItem CreateReadWorkItem(MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, IList<PSIAttribute> attributes);

        protected abstract TagWriteAsyncWorkItem CreateWriteWorkItem(MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, IPSIValue value, int[] indices, IList<PSIAttribute> attributes, object sender);

        protected abstract TagReadPropsAsyncWorkItem CreateReadPropertiesWorkItem(MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, IList<PropertyId> propertyIds);

        /// <summary>One subscriber's view of the tag: its latest value and quality.</summary>
        private class Subscription : ISubscriptionAccessor, ISubscription
        {
            private readonly Tag tag;
            private TagValue latest;

            public Subscription(Tag tag, TagValue initial)
            {
                this.tag = tag;
                latest = initial;
                State = SubscriptionState.Active;
            }

            public SubscriptionState State { get; set; }

            public ITag Tag { get { return tag; } }

            public SubscriptionQuality Quality { get { return new SubscriptionQuality(latest.Quality.GeneralStatus); } }

            public void Update(TagValue newValue)
            {
                latest = newValue;
            }

            public void ReadValue(ref TagValue value)
            {
                value = latest;
            }

            public void Unsubscribe()
            {
                tag.Unsubscribe(this);
            }
        }
    }

    /// <summary>
    /// An asynchronous call on a tag. Execute runs DoExecute on the invoker; the item completes when
    /// FinaliseCall is given its result, and then calls back.
    /// </summary>
    public abstract class AsyncWorkItem : ICancellableAsyncResult
    {
        private readonly CancellableAsyncCallback callback;
        private readonly ManualResetEvent completed = new ManualResetEvent(false);

        protected AsyncWorkItem(MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, Tag tag)
        {
            this.callback = callback;
            AsyncState = asyncState;
            Tag = tag;
        }

        public Tag Tag { get; private set; }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle { get { return completed; } }

        public bool CompletedSynchronously { get { return false; } }

        public bool IsCompleted { get; private set; }

        /// <summary>What made the call fail, or null.</summary>
        public Exception Error { get; private set; }

        internal void Execute(MethodInvoker invoker)
        {
            try
            {
                bool finalised = false;
                if (DoExecute(invoker, ref finalised) && !finalised)
                {
                    Executed();
                }
            }
            catch (Exception e)
            {
                Error = e;
                Complete();
            }
        }

        /// <summary>Starts the call; true when it was started, false when there was nothing to do.</summary>
        protected abstract bool DoExecute(MethodInvoker invoker, ref bool bFinalised);

        /// <summary>Runs after DoExecute started the call and left it open.</summary>
        protected virtual void Executed()
        {
        }

        protected void Complete()
        {
            IsCompleted = true;
            completed.Set();
            if (callback != null)
            {
                callback(this);
            }
        }
    }

    public abstract class TagReadAsyncWorkItem : AsyncWorkItem
    {
        protected TagReadAsyncWorkItem(MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, IList<PSIAttribute> attributes, Tag tag)
            : base(executingMethod, callback, asyncState, method, tag)
        {
        }

        public TagValue Result { get; private set; }

        public void FinaliseCall(TagValue result)
        {
            Result = result;
            Complete();
        }
    }

    public abstract class TagWriteAsyncWorkItem : AsyncWorkItem
    {
        protected TagWriteAsyncWorkItem(MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, IPSIValue value, int[] indices, IList<PSIAttribute> attributes, Tag tag, object sender)
            : base(executingMethod, callback, asyncState, method, tag)
        {
            Value = value;
        }

        public IPSIValue Value { get; private set; }

        public TagWriteStatus Status { get; private set; }

        public void FinaliseCall(TagWriteStatus status)
        {
            Status = status;
            Complete();
        }
    }

    /// <summary>A property read; once started, it is answered from the tag's definition.</summary>
    public abstract class TagReadPropsAsyncWorkItem : AsyncWorkItem
    {
        protected TagReadPropsAsyncWorkItem(MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, IList<PropertyId> propertyIds, Tag tag)
            : base(executingMethod, callback, asyncState, method, tag)
        {
            PropertyIds = propertyIds;
        }

        public IList<PropertyId> PropertyIds { get; private set; }

        public IDictionary<PropertyId, IPSIValue> Result { get; private set; }

        public void FinaliseCall(IDictionary<PropertyId, IPSIValue> result)
        {
            Result = result;
            Complete();
        }

        protected override void Executed()
        {
            IDictionary<PropertyId, IPSIValue> known = Tag.Definition.Properties;
            FinaliseCall(PropertyIds.Where(known.ContainsKey).ToDictionary(id => id, id => known[id]));
        }
    }
}
