// Stand-in for the Torleren.Platform SDK's tag layer (Torleren.Platform.PSI, Torleren.Platform.PSI.Enums):
// tags, references, qualities, timestamps and typed values with real conversions.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Torleren.Platform.PSI
{
    /// <summary>General quality; both spellings used by the platform's callers name the same values.</summary>
    public enum QualityGeneral
    {
        Bad = 0,
        BAD = Bad,
        Uncertain = 1,
        UNCERTAIN = Uncertain,
        NA = 2,
        Good = 3,
        GOOD = Good
    }

    /// <summary>Status of a platform operation.</summary>
    public enum OperationStatus
    {
        Success = 0,
        /// <summary>The operation failed with no more specific status.</summary>
        Failed = 1
    }

    public struct Quality
    {
        public QualityGeneral GeneralStatus { get; set; }

        public int Substatus { get; set; }

        public int ExtendedSubstatus { get; set; }

        public ushort Specific { get; set; }

        /// <summary>The general quality as a number.</summary>
        public int Generic
        {
            get { return (int)GeneralStatus; }
        }

        public static Quality GoodGeneral
        {
            get { return new Quality { GeneralStatus = QualityGeneral.Good }; }
        }

        public static Quality BadWaitingForInitalData
        {
            get { return new Quality { GeneralStatus = QualityGeneral.Bad }; }
        }
    }

    public struct SubscriptionQuality
    {
        public SubscriptionQuality(QualityGeneral general)
        {
            General = general;
        }

        public QualityGeneral General { get; private set; }
    }

    /// <summary>A point in time as a 64-bit tick count.</summary>
    public struct Timestamp
    {
        private readonly long ticks;

        public Timestamp(long ticks)
        {
            this.ticks = ticks;
        }

        public static explicit operator long(Timestamp timestamp)
        {
            return timestamp.ticks;
        }
    }

    public struct TagValue
    {
        public TagValue(IPSIValue value, Quality quality, Timestamp timestamp)
        {
            Value = value;
            Quality = quality;
            Timestamp = timestamp;
        }

        public IPSIValue Value { get; private set; }

        public Quality Quality { get; private set; }

        public Timestamp Timestamp { get; private set; }
    }

    /// <summary>Names a tag within a cluster; equal when both names are equal.</summary>
    public sealed class TagReference : IEquatable<TagReference>
    {
        public TagReference(string clusterName, string tagName)
        {
            ClusterName = clusterName;
            TagName = tagName;
        }

        public string ClusterName { get; private set; }

        public string TagName { get; private set; }

        public bool Equals(TagReference other)
        {
            return other != null && ClusterName == other.ClusterName && TagName == other.TagName;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TagReference);
        }

        public override int GetHashCode()
        {
            return (ClusterName ?? "").GetHashCode() ^ (TagName ?? "").GetHashCode();
        }

        public override string ToString()
        {
            return ClusterName + "." + TagName;
        }
    }

    public struct PropertyId : IEquatable<PropertyId>
    {
        private readonly ushort id;

        private PropertyId(ushort id)
        {
            this.id = id;
        }

        public static explicit operator PropertyId(ushort id)
        {
            return new PropertyId(id);
        }

        public bool Equals(PropertyId other)
        {
            return id == other.id;
        }

        public override bool Equals(object obj)
        {
            return obj is PropertyId && Equals((PropertyId)obj);
        }

        public override int GetHashCode()
        {
            return id;
        }
    }

    public class TypeDescriptor
    {
        public TypeDescriptor(TypeCode valueType)
        {
            ValueType = valueType;
        }

        public TypeDescriptor(TypeCode valueType, int arraySize)
        {
            ValueType = valueType;
            IsArray = true;
            ArraySize = arraySize;
        }

        public TypeCode ValueType { get; private set; }

        public bool IsArray { get; private set; }

        public int ArraySize { get; private set; }
    }

    public class PropertyChangedEventArgs : EventArgs
    {
    }

    public interface ITag
    {
        TagReference Reference { get; }

        IList<PropertyId> Properties { get; }

        TypeDescriptor DataType { get; }

        bool IsEvicted { get; }

        event EventHandler<PropertyChangedEventArgs> OnPropertyChanged;

        void Unresolve();
    }

    public interface ISubscription
    {
        ITag Tag { get; }

        SubscriptionQuality Quality { get; }

        void ReadValue(ref TagValue value);

        void Unsubscribe();
    }

    /// <summary>
    /// A typed scalar or array value. Reads convert the element to the asked type and throw
    /// OverflowException, FormatException or InvalidCastException when it does not fit; an index
    /// outside the value throws IndexOutOfRangeException.
    /// </summary>
    public abstract class IPSIValue
    {
        public abstract bool IsArray { get; }

        /// <summary>The type of the value, or of each element of an array.</summary>
        public abstract TypeCode TypeInformation { get; }

        /// <summary>The scalar itself, or the element array.</summary>
        protected abstract object Raw { get; }

        /// <summary>The scalar itself, or the element array.</summary>
        public object Value
        {
            get { return Raw; }
        }

        public int GetAsInt32(int index)
        {
            return Convert.ToInt32(Element(index), CultureInfo.InvariantCulture);
        }

        public uint GetAsUInt32(int index)
        {
            return Convert.ToUInt32(Element(index), CultureInfo.InvariantCulture);
        }

        public double GetAsDouble(int index)
        {
            return Convert.ToDouble(Element(index), CultureInfo.InvariantCulture);
        }

        private object Element(int index)
        {
            if (IsArray)
                return ((Array)Raw).GetValue(index);
            if (index != 0)
                throw new IndexOutOfRangeException("A scalar value has only index 0");
            return Raw;
        }

        /// <summary>An empty scalar of the type (0, false or "").</summary>
        public static IPSIValue CreatePSIValue(TypeCode type)
        {
            return CreatePSIValue(type, type == TypeCode.String ? (object)"" : 0);
        }

        /// <summary>A scalar of the type holding value converted to it.</summary>
        public static IPSIValue CreatePSIValue(TypeCode type, object value)
        {
            Type t = TypeOf(type);
            return (IPSIValue)Activator.CreateInstance(typeof(PSIValue<>).MakeGenericType(t),
                new object[] { Convert.ChangeType(value, t, CultureInfo.InvariantCulture) });
        }

        /// <summary>An array of size empty elements of the type.</summary>
        public static IPSIValue CreatePSIValueArray(TypeCode type, int size)
        {
            Type t = TypeOf(type);
            Array items = Array.CreateInstance(t, size);
            if (type == TypeCode.String)
                for (int i = 0; i < size; i++)
                    items.SetValue("", i);
            return (IPSIValue)Activator.CreateInstance(typeof(PSIValueArray<>).MakeGenericType(t), new object[] { items });
        }

        /// <summary>A copy of array with the element at indices replaced by element converted to the array's type.</summary>
        public static IPSIValue CreatePSIValueArray(IPSIValue array, int[] indices, IPSIValue element)
        {
            if (!array.IsArray)
                throw new ArgumentException("Not an array value", "array");
            Array items = (Array)((Array)array.Raw).Clone();
            items.SetValue(Convert.ChangeType(element.Raw, items.GetType().GetElementType(), CultureInfo.InvariantCulture), indices);
            return (IPSIValue)Activator.CreateInstance(array.GetType(), new object[] { items });
        }

        private static Type TypeOf(TypeCode type)
        {
            Type t = (type == TypeCode.Empty || type == TypeCode.Object || type == TypeCode.DBNull) ? null : Type.GetType("System." + type);
            if (t == null)
                throw new ArgumentException("No PSI value type for " + type, "type");
            return t;
        }
    }

    public class PSIValue<T> : IPSIValue
    {
        private readonly T value;

        public PSIValue(T value)
        {
            this.value = value;
        }

        public override bool IsArray
        {
            get { return false; }
        }

        public override TypeCode TypeInformation
        {
            get { return Type.GetTypeCode(typeof(T)); }
        }

        protected override object Raw
        {
            get { return value; }
        }
    }

    public class PSIValueArray<T> : IPSIValue
    {
        private readonly T[] values;

        public PSIValueArray(T[] values)
        {
            this.values = values;
        }

        public override bool IsArray
        {
            get { return true; }
        }

        public override TypeCode TypeInformation
        {
            get { return Type.GetTypeCode(typeof(T)); }
        }

        protected override object Raw
        {
            get { return values; }
        }
    }
}

namespace Torleren.Platform.PSI.Enums
{
    using Torleren.Platform.PSI;

    /// <summary>The general quality values under the name some callers give them.</summary>
    public static class GeneralStatus
    {
        public const QualityGeneral Good = QualityGeneral.Good;
    }
}
