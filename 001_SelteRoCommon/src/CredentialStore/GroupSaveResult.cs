/*
 * Copies a saved group's id and name, and flags whether the group carries a portal id, falling
 * back to defaults when no group is given.
 */
using SelteRo.Common.CredentialStore;

namespace SelteRo.Common.CredentialStore
{
    public class GroupSaveResult
    {
        public GroupSaveResult(Group group)
        {
            // A null group yields id -1, a null name and currentPortal left false.
            groupId = group?.Id ?? -1;
            groupName = group?.Name;

            if (group != null)
            {
                if (group.PortalId.HasValue)
                    currentPortal = true;
            }
        }

        public int groupId { get; set; }

        public string groupName { get; set; }

        public bool currentPortal { get; set; }
    }
}
