// Stand-in for the Guilds mod: its plug-in entry (so the chainloader lists it) and the API the
// bridge calls, answering from the guilds and members the host sets.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Splatform;

namespace Guilds
{
    [BepInPlugin(PluginId, "Guilds", "1.0.0")]
    public class GuildsPlugin : BaseUnityPlugin
    {
        public const string PluginId = "org.bepinex.plugins.guilds";
    }

    public record PlayerReference
    {
        public string id;
        public string name;
    }

    public class GuildGeneral
    {
        public int id;
    }

    public class Guild
    {
        public string Name = "";
        public GuildGeneral General = new GuildGeneral();
        public List<PlayerReference> Members = new List<PlayerReference>();
    }

    public static class API
    {
        public static readonly List<Guild> AllGuilds = new List<Guild>();

        public static bool IsLoaded() => Chainloader.PluginInfos.ContainsKey(GuildsPlugin.PluginId);

        public static Guild GetOwnGuild() => GetPlayerGuild(new PlayerReference { id = PlatformManager.LocalId(), name = Player.m_localPlayer?.GetPlayerName() ?? "" });
        public static Guild GetPlayerGuild(PlayerReference player) => AllGuilds.FirstOrDefault(guild => guild.Members.Contains(player));
        public static Guild GetGuild(int id) => AllGuilds.FirstOrDefault(guild => guild.General.id == id);
    }
}
