// Stand-in for the Torleren.Platform SDK's datasource contracts (Torleren.Platform.PSI,
// Torleren.Platform.PSI.Enums): what the platform holds of a registered datasource and of a
// subscription a datasource serves.
namespace Torleren.Platform.PSI
{
    using Torleren.Platform.PSI.Enums;

    /// <summary>A source of tags the platform can register.</summary>
    public interface IDatasource
    {
    }

    /// <summary>A datasource's view of one subscription to one of its tags.</summary>
    public interface ISubscriptionAccessor
    {
        SubscriptionState State { get; }
    }

    /// <summary>An attribute of a read or subscription request.</summary>
    public class PSIAttribute
    {
    }
}

namespace Torleren.Platform.PSI.Enums
{
    public enum SubscriptionState
    {
        Idle,
        Active
    }

    /// <summary>How a new tag value reaches subscribers: when it differs from the last one, or always.</summary>
    public enum SubscriptionUpdateMode
    {
        ProcessValueChanged,
        ForceTopologicalUpdate
    }
}
