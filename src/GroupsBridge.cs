using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using UnityEngine;

namespace VikingsPortals
{
    // Soft dependency on the Groups mod (org.bepinex.plugins.groups). Every access to
    // Groups.API sits in a [MethodImpl(NoInlining)] method so the CLR resolves that type
    // only when that code actually runs - when Groups is present. With the plugin absent
    // every entry point short-circuits and Groups.API is never referenced.
    //
    // GroupPlayers() returns the local player's group members, so "owner is in the same
    // group" means searching that list.
    internal static class GroupsBridge
    {
        private const string PluginId = "org.bepinex.plugins.groups";

        public static bool Loaded()
        {
            // The plugin registry is checked first, so Groups.API is never touched when the mod is
            // not installed.
            if (!Chainloader.PluginInfos.ContainsKey(PluginId)) return false;
            // Any exception from the API, including a failed type load, counts as not loaded.
            try { return ApiLoaded(); }
            catch { return false; }
        }

        public static bool SameGroupAsOwner(string ownerId)
        {
            if (string.IsNullOrEmpty(ownerId) || !Loaded()) return false;
            // The owner must be online. An offline owner is never in the group, because the
            // reference is built from the live player list.
            if (!FindOnlinePlayer(ownerId, out ZNet.PlayerInfo owner)) return false;
            try { return GroupContains(owner); }
            catch { return false; }
        }

        private static bool FindOnlinePlayer(string playerId, out ZNet.PlayerInfo found)
        {
            found = default;
            if (ZNet.instance == null) return false;
            System.Collections.Generic.List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
            if (players == null) return false;
            foreach (ZNet.PlayerInfo info in players)
            {
                // The stored owner id must match the string form of m_userInfo.m_id exactly.
                if (!string.Equals(info.m_userInfo.m_id.ToString(), playerId, System.StringComparison.Ordinal))
                    continue;
                found = info;
                return true;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ApiLoaded() => Groups.API.IsLoaded();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool GroupContains(ZNet.PlayerInfo owner)
        {
            var group = Groups.API.GroupPlayers();
            // A null member list counts as not in the group.
            return group != null && group.Contains(Groups.PlayerReference.fromPlayerInfo(owner));
        }
    }
}
