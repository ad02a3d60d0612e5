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

        Piece component = portal.GetComponent<Piece>();
        if (component == null)
        {
            return;
        }

        if (PortalProtection.Enabled() && PortalRecord.IsManaged(portal))
        {
            component.m_primaryTarget = false;
            component.m_randomTarget = false;
            component.m_targetNonPlayerBuilt = false;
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

            component.m_primaryTarget = original.m_primaryTarget;
            component.m_randomTarget = original.m_randomTarget;
            component.m_targetNonPlayerBuilt = original.m_targetNonPlayerBuilt;
        }
    }

    public static void ApplyAll()
    {
        // Refreshes every loaded portal, including inactive ones are not covered since this search
        // finds only active objects by default.
        foreach (TeleportWorld item in global::UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
        {
            Apply(item);
        }
    }

    private static Piece? Original(TeleportWorld portal)
    {
        ZNetScene instance = ZNetScene.instance;
        if (instance == null)
        {
            return null;
        }

        GameObject prefab = instance.GetPrefab(PortalRecord.PrefabHash(portal));
        if (!(prefab != null))
        {
            return null;
        }

        return prefab.GetComponent<Piece>();
    }
}
