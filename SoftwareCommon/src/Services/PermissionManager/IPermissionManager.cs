/*
 * Declares named-permission lookup and change with a change counter, and implements them with an
 * in-memory set guarded by a lock. The counter rises only when a call actually adds or removes a
 * name, so polling ModifiedVersion reveals changes.
 */
using System.Collections.Generic;
using System.Threading;
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Services.PermissionManager
{
    /// <summary>
    /// Grants named permissions; ModifiedVersion counts their changes.
    /// </summary>
    public interface IPermissionManager : IModifiable
    {
        bool IsService { get; }

        bool HasPermission(string permission);

        void SetPermission(string permission, bool value);
    }

    /// <summary>
    /// Keeps the granted permissions in memory.
    /// </summary>
    public class SimplePermissionManager : IPermissionManager
    {
        private readonly HashSet<string> _permissions = new HashSet<string>();
        private int _modifiedVersion;

        public SimplePermissionManager(bool isService)
        {
            IsService = isService;
        }

        public bool IsService { get; }

        public int ModifiedVersion => Volatile.Read(ref _modifiedVersion);

        public bool HasPermission(string permission)
        {
            lock (_permissions)
                return _permissions.Contains(permission);
        }

        public void SetPermission(string permission, bool value)
        {
            lock (_permissions)
            {
                // Add and Remove return false when the name is already present or absent; such
                // calls return early and leave the version unchanged.
                if (!(value ? _permissions.Add(permission) : _permissions.Remove(permission)))
                    return;
            }
            Interlocked.Increment(ref _modifiedVersion);
        }
    }
}
