/*
 * Applies portal protection through Harmony prefixes while ProtectEnabled is on. Damage to managed
 * portals is always cancelled. Removal, and the plain interaction that opens renaming, are
 * cancelled unless PortalRecord.LocalCanEdit allows them. ManagedZdo is the shared filter: any
 * object that is not a managed portal gets null and falls through to the game's own code. A prefix
 * that returns false skips the original method.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingsPortals
{
    // Shared checks of the portal protection.
    internal static class PortalProtection
    {
        public static bool Enabled()
        {
            return VikingsPortalsPlugin.ProtectEnabled.Value;
        }

        // The ZDO of a managed portal, null for anything else.
        public static ZDO ManagedZdo(Component component)
        {
            if (component == null) return null;
            // Anything without a TeleportWorld, or a portal that is not managed, is treated as
            // unprotected.
            if (component.GetComponent<TeleportWorld>() is not { } portal || !PortalRecord.IsManaged(portal)) return null;
            return PortalRecord.ZdoOf(portal);
        }

        public static void Notify(string token)
        {
            Player player = Player.m_localPlayer;
            if (player != null) player.Message(MessageHud.MessageType.Center, token);
        }
    }

    // Managed portals take no damage while protection is on.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    internal static class WearNTear_Damage_BlockPortal
    {
        private static bool Prefix(WearNTear __instance)
        {
            if (!PortalProtection.Enabled()) return true;
            // Non-portals return true and take damage as usual; managed portals return false, so
            // the damage is skipped.
            return PortalProtection.ManagedZdo(__instance) == null;
        }
    }

    // Damage applied directly is blocked the same way.
    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    internal static class WearNTear_ApplyDamage_BlockPortal
    {
        private static bool Prefix(WearNTear __instance)
        {
            if (!PortalProtection.Enabled()) return true;
            return PortalProtection.ManagedZdo(__instance) == null;
        }
    }

    // Only players who may edit a portal can remove it.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Remove))]
    internal static class WearNTear_Remove_BlockPortal
    {
        private static bool Prefix(WearNTear __instance)
        {
            if (!PortalProtection.Enabled()) return true;
            // An unmanaged object, or a player allowed to edit, lets the original removal run.
            if (PortalProtection.ManagedZdo(__instance) is not { } zdo || PortalRecord.LocalCanEdit(zdo)) return true;

            PortalProtection.Notify("$vportals_protected");
            return false;
        }
    }

    // Only players who may edit a portal can rename it; the mode toggle is left to its own patch.
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
    internal static class TeleportWorld_Interact_BlockRename
    {
        private static bool Prefix(TeleportWorld __instance, bool hold, ref bool __result)
        {
            if (!PortalProtection.Enabled() || hold) return true;
            // While the switch key is held, this prefix lets the call through. The toggle patch on
            // the same method then handles rights and messages.
            if (PortalOwnership.ToggleEnabled() && PortalOwnership.ModifierHeld()) return true;

            if (PortalProtection.ManagedZdo(__instance) is not { } zdo || PortalRecord.LocalCanEdit(zdo)) return true;

            PortalProtection.Notify("$vportals_protected");
            // Setting the result to true reports the interaction as handled once the original is
            // skipped.
            __result = true;
            return false;
        }
    }
}
