/*
 * Reads the marks stored on a portal's ZDO and answers whether a portal is managed and what the
 * local player may do with it. Facts, OwnerName and Guild turn the raw keys into values with
 * defaults for missing data. IsManaged depends on PortalVanillaOnly and on the prefab hash. The
 * Local* methods build the local viewer and pass it, with the config flags and deferred group and
 * guild lookups, to AccessRules.
 */
using UnityEngine;

namespace VikingsPortals
{
    // Reads the marks a portal carries and answers the local player's rights on it.
    internal static class PortalRecord
    {
        /// <summary>
        /// The patches in Ownership write these same keys. Renaming one would stop stored portals
        /// from reading their old marks.
        /// </summary>
        public const string ModeKey = "VPortals_Mode";
        public const string OwnerIdKey = "VPortals_OwnerId";
        public const string OwnerNameKey = "VPortals_OwnerName";
        public const string GuildIdKey = "VPortals_GuildId";
        public const string GuildSourceKey = "VPortals_GuildSource";

        /// <summary>
        /// Both hashes are computed once and then compared against the ZDO prefab hash.
        /// </summary>
        private static readonly int WoodPortalHash = "portal_wood".GetStableHashCode();
        private static readonly int StonePortalHash = "portal_stone".GetStableHashCode();

        public static bool IsManaged(TeleportWorld portal)
        {
            if (portal == null) return false;
            // With PortalVanillaOnly off, every portal is managed; with it on, only the wood and
            // stone prefabs are.
            if (!VikingsPortalsPlugin.PortalVanillaOnly.Value) return true;
            return IsManagedPrefab(PrefabHash(portal));
        }

        public static ZDO ZdoOf(Component component)
        {
            ZNetView nview = component != null ? component.GetComponent<ZNetView>() : null;
            // Returns null when the component has no view or the view is not valid.
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        public static int PrefabHash(TeleportWorld portal)
        {
            ZDO zdo = ZdoOf(portal);
            // Without a ZDO, the hash is taken from the GameObject's prefab name, so the prefab
            // check still works.
            return zdo != null ? zdo.GetPrefab() : Utils.GetPrefabName(portal.gameObject).GetStableHashCode();
        }

        public static bool IsManagedPrefab(int prefabHash)
        {
            if (!VikingsPortalsPlugin.PortalVanillaOnly.Value) return true;
            return prefabHash == WoodPortalHash || prefabHash == StonePortalHash;
        }

        // Unknown stored modes read as Private; with the mode system off every portal is Public.
        public static PortalFacts Facts(ZDO zdo)
        {
            // A null ZDO reads as a Public portal with no owner.
            if (zdo == null) return new PortalFacts(PortalMode.Public, "");
            string ownerId = zdo.GetString(OwnerIdKey, "");
            if (!VikingsPortalsPlugin.ModeSystemEnabled.Value) return new PortalFacts(PortalMode.Public, ownerId);
            int stored = zdo.GetInt(ModeKey, 0);
            // Any stored value that ModeRules.IsValid rejects reads as Private.
            PortalMode mode = ModeRules.IsValid(stored) ? (PortalMode)stored : PortalMode.Private;
            return new PortalFacts(mode, ownerId);
        }

        public static string OwnerName(ZDO zdo)
        {
            return zdo == null ? "" : zdo.GetString(OwnerNameKey, "");
        }

        public static (int, int) Guild(ZDO zdo)
        {
            if (zdo == null) return (0, 0);
            // The tuple holds the guild id first and the source second, the order the hover-text
            // patch unpacks it in.
            return (zdo.GetInt(GuildIdKey, 0), zdo.GetInt(GuildSourceKey, 0));
        }

        public static ViewerFacts LocalViewer()
        {
            return new ViewerFacts(Identity.Local, VikingsPortalsPlugin.IsLocalAdmin());
        }

        public static bool LocalCanUse(ZDO zdo)
        {
            PortalFacts facts = Facts(zdo);
            // The lookups are passed as lambdas, so the group and guild checks run only if
            // AccessRules calls them.
            return AccessRules.CanUse(facts, LocalViewer(),
                () => GroupsBridge.SameGroupAsOwner(facts.OwnerId),
                () => GuildBridge.LocalInGuild(zdo));
        }

        public static bool LocalCanEdit(ZDO zdo)
        {
            PortalFacts facts = Facts(zdo);
            return AccessRules.CanEdit(facts, LocalViewer(),
                VikingsPortalsPlugin.ProtectAdminBypass.Value, VikingsPortalsPlugin.ProtectGroupEdit.Value, VikingsPortalsPlugin.ProtectGuildEdit.Value,
                () => GroupsBridge.SameGroupAsOwner(facts.OwnerId),
                () => GuildBridge.LocalInGuild(zdo));
        }

        public static bool LocalCanChangeMode(ZDO zdo)
        {
            return AccessRules.CanChangeMode(Facts(zdo), LocalViewer());
        }
    }
}
