#nullable enable
using HarmonyLib;
using UnityEngine;

namespace VikingsPortals;

// Managed portals have the piece's target flags switched off while portal
// protection is enabled; every other portal gets the prefab's values back.
[HarmonyPatch(typeof(TeleportWorld), "Awake")]
internal static class TeleportWorld_Awake_Targeting
{
    private static void Postfix(TeleportWorld __instance)
    {
        // Objects created while network view initialisation is forced off are skipped and keep the
        // prefab's flags.
        if (ZNetView.m_forceDisableInit)
        {
            return;
        }

        PortalTargeting.Apply(__instance);
    }
}

internal static class PortalTargeting
{
    /// <summary>
    /// Can be called again on a live portal, so both branches write all three flags and leave
    /// nothing from an earlier call behind.
    /// </summary>
    public static void Apply(TeleportWorld portal)
    {
        if (portal == null)
        {
            return;
        }

        Piece piece = portal.GetComponent<Piece>();
        if (piece == null)
        {
            return;
        }

        if (PortalProtection.Enabled() && PortalRecord.IsManaged(portal))
        {
            piece.m_primaryTarget = false;
            piece.m_randomTarget = false;
            piece.m_targetNonPlayerBuilt = false;
        }
        else
        {
            // Values are restored from the registered prefab rather than stored per instance; when
            // the prefab cannot be found the flags are left as they are.
            Piece? original = Original(portal);
            if (original == null)
            {
                return;
            }

            piece.m_primaryTarget = original.m_primaryTarget;
            piece.m_randomTarget = original.m_randomTarget;
            piece.m_targetNonPlayerBuilt = original.m_targetNonPlayerBuilt;
        }
    }

    public static void ApplyAll()
    {
        // Refreshes every loaded portal; inactive ones are not covered, since this search finds
        // only active objects by default.
        foreach (TeleportWorld portal in Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
        {
            Apply(portal);
        }
    }

    private static Piece? Original(TeleportWorld portal)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null)
        {
            return null;
        }

        GameObject prefab = scene.GetPrefab(PortalRecord.PrefabHash(portal));
        if (prefab == null)
        {
            return null;
        }

        return prefab.GetComponent<Piece>();
    }
}
