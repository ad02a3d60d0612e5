/*
 * Decides whether a viewer may use or edit a portal, or change its mode. It works from the
 * portal's mode and owner id and the viewer's id and admin flag. Group and guild membership arrive
 * as callbacks that run only when the portal's mode reaches them.
 */
using System;

namespace VikingsPortals
{
    internal static class AccessRules
    {
        public static bool IsOwner(PortalFacts portal, ViewerFacts viewer)
        {
            // An empty owner id never matches, even when the viewer's id is also empty.
            return !string.IsNullOrEmpty(portal.OwnerId)
                && string.Equals(portal.OwnerId, viewer.Id, StringComparison.Ordinal);
        }

        public static bool CanUse(PortalFacts portal, ViewerFacts viewer, Func<bool> sameGroup, Func<bool> sameGuild)
        {
            if (IsOwner(portal, viewer) || viewer.IsAdmin) return true;
            // Private and Admin portals fall to false here, so only owners and admins can use
            // them.
            return portal.Mode switch
            {
                PortalMode.Public => true,
                PortalMode.Group => sameGroup(),
                PortalMode.Guild => sameGuild(),
                _ => false
            };
        }

        public static bool CanEdit(PortalFacts portal, ViewerFacts viewer, bool adminBypass,
            bool groupAccess, bool guildAccess, Func<bool> sameGroup, Func<bool> sameGuild)
        {
            // An unowned portal can be edited only by admins, whatever adminBypass says.
            if (string.IsNullOrEmpty(portal.OwnerId)) return viewer.IsAdmin;
            if (IsOwner(portal, viewer)) return true;
            if (viewer.IsAdmin && adminBypass) return true;
            // Edit rights for group and guild portals need both the matching access flag and
            // membership. The membership callback is skipped when the flag is false.
            if (portal.Mode == PortalMode.Group) return groupAccess && sameGroup();
            if (portal.Mode == PortalMode.Guild) return guildAccess && sameGuild();
            return false;
        }

        public static bool CanChangeMode(PortalFacts portal, ViewerFacts viewer)
        {
            return IsOwner(portal, viewer) || viewer.IsAdmin;
        }
    }
}
