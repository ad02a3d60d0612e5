/*
 * Keeps this client's view of per-account portal limits and blocks portal placement that would go
 * over them. Mine() re-reads the server-published text only when it changes, and adds placements
 * that succeeded here but are not yet counted there. The TryPlacePiece prefix checks the world
 * limit first and then the account limit, and the postfix records each successful portal placement
 * as pending. Resetting on ZNet Awake and Shutdown keeps counts from one session out of the next.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VikingsPortals
{
    internal static class LimitClient
    {
        private static string _lastText = "";
        private static Dictionary<string, (int count, int limit)> _data = new Dictionary<string, (int, int)>();
        /// <summary>
        /// Portal placements that succeeded on this client but may not yet be included in the
        /// published count for this account.
        /// </summary>
        private static int _pending;

        public static void Reset()
        {
            _pending = 0;
            _lastText = "";
            _data = new Dictionary<string, (int, int)>();
        }

        public static void AddPending() { _pending++; }

        public static (int count, int limit) Mine()
        {
            string text = LimitServer.Published.Value ?? "";
            if (!string.Equals(text, _lastText, StringComparison.Ordinal))
            {
                _lastText = text;
                // A risen own count means the server has counted that many of our placements,
                // so as many pending ones are dropped.
                int before = _data.TryGetValue(Identity.Local, out var previous) ? previous.count : -1;
                _data = LimitSync.Read(text);
                int after = _data.TryGetValue(Identity.Local, out var current) ? current.count : -1;
                // A missing earlier entry counts as zero. For example, with before 2, after 4 and
                // pending 3, pending becomes max(0, 3 - 2) = 1.
                if (after > before) _pending = Math.Max(0, _pending - (after - Math.Max(before, 0)));
            }
            int fallback = VikingsPortalsPlugin.LimitPerAccount.Value;
            // With no published entry for this account, only the pending placements count, against
            // the configured default limit.
            if (!_data.TryGetValue(Identity.Local, out var mine)) return (_pending, fallback);
            return (mine.count + _pending, mine.limit);
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) })]
    internal static class Player_TryPlacePiece_Limits
    {
        private static bool Prefix(Piece piece, ref bool __result)
        {
            // Pieces that are not portals go straight to the original method.
            if (piece == null || piece.GetComponent<TeleportWorld>() == null) return true;
            if (VikingsPortalsPlugin.IsLocalAdmin()) return true;
            // A world limit of zero or less means no world limit, because CanPlace allows it.
            if (!LimitRules.CanPlace(PortalRegistry.Count, VikingsPortalsPlugin.LimitWorld.Value, false))
            {
                PortalProtection.Notify("$vportals_world_limit");
                // Returning false skips the original method, and __result reports the placement as
                // failed.
                __result = false;
                return false;
            }
            var mine = LimitClient.Mine();
            if (!LimitRules.CanPlace(mine.count, mine.limit, false))
            {
                string notice = Localization.instance.Localize("$vportals_account_limit", mine.limit.ToString(CultureInfo.InvariantCulture));
                PortalProtection.Notify(notice);
                __result = false;
                return false;
            }
            return true;
        }

        private static void Postfix(Piece piece, bool __result)
        {
            // A blocked attempt leaves __result false here, so only real placements raise the
            // pending count.
            if (__result && piece != null && piece.GetComponent<TeleportWorld>() != null) LimitClient.AddPending();
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_ResetLimitClient
    {
        private static void Postfix() { LimitClient.Reset(); }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class ZNet_Shutdown_ResetLimitClient
    {
        private static void Postfix() { LimitClient.Reset(); }
    }
}
