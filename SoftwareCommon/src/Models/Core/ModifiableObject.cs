using System.Collections.Generic;
using System.Threading;

namespace SoftwareCommon.Models.Core
{
    /// <summary>
    /// Base of every device, component, user setting and settings item: a change counter that is propagated up the
    /// owner chain, a lock and a set of frozen properties.
    /// </summary>
    public abstract class ModifiableObject : IAdvancedModifiable, IPropertyFreezable
    {
        private int _modifiedVersion;
        private volatile IAdvancedModifiable _owner;
        private readonly HashSet<string> _frozenProperties = new HashSet<string>();

        public object ObjectLock { get; } = new object();

        public int ModifiedVersion
        {
            get => Volatile.Read(ref _modifiedVersion);
            protected set => Volatile.Write(ref _modifiedVersion, value);
        }

        public void SetOwner(IAdvancedModifiable owner)
        {
            _owner = owner;
        }

        protected T GetProperty<T>(ref T field)
        {
            lock (ObjectLock)
                return field;
        }

        protected void SetProperty<T>(ref T field, T value)
        {
            lock (ObjectLock)
            {
                if (EqualityComparer<T>.Default.Equals(field, value))
                    return;
                field = value;
            }
            OnModified();
        }

        /// <summary>
        /// Counts a change made in place and tells the owners; versions are bumped without taking owner locks.
        /// </summary>
        protected void OnModified()
        {
            Interlocked.Increment(ref _modifiedVersion);
            (_owner as ModifiableObject)?.OnModified();
        }

        public bool IsPropertyFrozen(string propertyName)
        {
            lock (_frozenProperties)
                return _frozenProperties.Contains(propertyName);
        }

        public void FreezeProperty(string propertyName)
        {
            lock (_frozenProperties)
                _frozenProperties.Add(propertyName);
        }

        public void UnfreezeProperty(string propertyName)
        {
            lock (_frozenProperties)
                _frozenProperties.Remove(propertyName);
        }
    }
}
