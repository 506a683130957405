namespace SoftwareCommon.Models.Core
{
    /// <summary>
    /// An object whose changes are counted, so that observers can poll for them.
    /// </summary>
    public interface IModifiable
    {
        int ModifiedVersion { get; }
    }

    /// <summary>
    /// A modifiable object with a lock for consistent multi-field access and an owner that is told of its changes.
    /// </summary>
    public interface IAdvancedModifiable : IModifiable
    {
        object ObjectLock { get; }

        void SetOwner(IAdvancedModifiable owner);
    }

    /// <summary>
    /// An object whose single properties can be frozen (e.g. while a time-lapse run reads them).
    /// </summary>
    public interface IPropertyFreezable
    {
        bool IsPropertyFrozen(string propertyName);
    }
}
