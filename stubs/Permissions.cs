// Stand-in for Melmedex.Permissions.Core, the maker's permissions service (not served by any registry).
// Entries are kept in memory, readable by the host.
using System.Collections.Generic;
using Melmedex.Tools.Common;

namespace Melmedex.Permissions.Core
{
    public enum AccessType
    {
        Read,
        Write,
        Execute
    }

    public record PermissionEntry(string ResourceId, string ResourceType, string PrincipalId, AccessType Access, string OwnerId);

    public class PermissionsService : Service
    {
        public PermissionsService(ServiceSettings settings) : base(settings)
        {
        }

        public List<PermissionEntry> Entries { get; } = new List<PermissionEntry>();

        public void AddEntry(string resourceId, string resourceType, string principalId, AccessType access, string ownerId)
        {
            lock (Entries)
            {
                Entries.Add(new PermissionEntry(resourceId, resourceType, principalId, access, ownerId));
            }
        }

        public void DeleteResource(string resourceId)
        {
            lock (Entries)
            {
                Entries.RemoveAll(e => e.ResourceId == resourceId);
            }
        }
    }
}
