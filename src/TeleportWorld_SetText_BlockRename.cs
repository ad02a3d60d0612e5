#nullable enable
using HarmonyLib;

namespace VikingsPortals;

// Refuses renaming a managed portal that the local player is not allowed
// to edit.
[HarmonyPatch(typeof(TeleportWorld), "SetText")]
internal static class TeleportWorld_SetText_BlockRename
{
    /// <summary>
    /// Only managed portals are guarded; unmanaged ones can be renamed as before.
    /// </summary>
    private static bool Prefix(TeleportWorld __instance)
    {
        if (!PortalProtection.Enabled())
        {
            return true;
        }

        ZDO? zdo = PortalProtection.ManagedZdo(__instance);
        if (zdo == null || PortalRecord.LocalCanEdit(zdo))
        {
            return true;
        }

        PortalProtection.Notify("$vportals_protected");
        // Returning false skips the game's SetText, so the name stays unchanged.
        return false;
    }
}
