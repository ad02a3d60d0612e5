#nullable enable
using HarmonyLib;
using UnityEngine;

namespace VikingsPortals;

// Stops terrain from being changed near a managed portal that the local
// player is not allowed to edit.
[HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.ApplyOperation), typeof(TerrainOp))]
internal static class TerrainComp_ApplyOperation_BlockNearPortal
{
    /// <summary>
    /// Returning false skips the game's own ApplyOperation, so the change is dropped rather than
    /// undone afterwards.
    /// </summary>
    private static bool Prefix(TerrainOp modifier)
    {
        if (!PortalProtection.Enabled() || modifier == null)
        {
            return true;
        }

        return !TerrainGuard.Blocks(modifier);
    }
}

internal static class TerrainGuard
{
    // The same operation can be applied several times in a row, so the
    // verdict for the last one is remembered by reference.
    private static TerrainOp? _lastOp;

    private static bool _lastBlocked;

    // True when a protected portal stands near enough that the change has
    // to be refused.
    public static bool Blocks(TerrainOp op)
    {
        // A repeated call with the same operation returns the cached verdict without scanning
        // portals again or sending the notice a second time.
        if (ReferenceEquals(op, _lastOp))
        {
            return _lastBlocked;
        }

        _lastOp = op;
        _lastBlocked = NearForeignPortal(op.transform.position);
        if (_lastBlocked)
        {
            PortalProtection.Notify("$vportals_terrain");
        }

        return _lastBlocked;
    }

    private static bool NearForeignPortal(Vector3 point)
    {
        // A radius of zero or less turns the check off entirely.
        float radius = VikingsPortalsPlugin.ProtectTerrainRadius.Value;
        if (radius <= 0f)
        {
            return false;
        }

        // Distances are compared squared to avoid a square root; a radius of 4 gives 16, and a
        // portal exactly on the edge still counts as near.
        float radiusSqr = radius * radius;
        foreach (ZDO zdo in PortalRegistry.All)
        {
            // Any one nearby portal the local player cannot edit is enough to refuse the change.
            if ((zdo.GetPosition() - point).sqrMagnitude <= radiusSqr && !PortalRecord.LocalCanEdit(zdo))
            {
                return true;
            }
        }

        return false;
    }
}
