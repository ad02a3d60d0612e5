// Stand-in for the Groups mod: its plug-in entry (so the chainloader lists it) and the API the
// bridge calls, answering from the groups the host sets.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Splatform;

namespace Groups
{
    [BepInPlugin(PluginId, "Groups", "1.0.0")]
    public class GroupsPlugin : BaseUnityPlugin
    {
        public const string PluginId = "org.bepinex.plugins.groups";
    }

    public record PlayerReference(string id, string name)
    {
        public static PlayerReference fromPlayerInfo(ZNet.PlayerInfo playerInfo) => new PlayerReference(playerInfo.m_userInfo.m_id.ToString(), playerInfo.m_name);
    }

    public static class API
    {
        // Each group is the list of its members; the host fills it.
        public static readonly List<List<PlayerReference>> AllGroups = new List<List<PlayerReference>>();

        public static bool IsLoaded() => Chainloader.PluginInfos.ContainsKey(GroupsPlugin.PluginId);

        // The members of the local player's group; empty when the player is in none.
        public static List<PlayerReference> GroupPlayers()
        {
            string local = PlatformManager.LocalId();
            return AllGroups.FirstOrDefault(group => group.Any(member => member.id == local))?.ToList() ?? new List<PlayerReference>();
        }
    }
}
