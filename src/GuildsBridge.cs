using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;

namespace VikingsPortals
{
    // Soft dependency on the Guild mod (org.bepinex.plugins.guilds). Every read of
    // Guilds.API sits in its own [MethodImpl(NoInlining)] method, so GuildsBridge can be
    // JIT-compiled and called when the assembly is absent - the CLR loads Guilds.API only
    // once one of these methods actually runs, which never happens without Guilds.
    internal static class GuildsBridge
    {
        private const string PluginId = "org.bepinex.plugins.guilds";

        public static bool Loaded()
        {
            // The registry check comes first, so Guilds.API is only referenced when the plugin is
            // installed.
            if (!Chainloader.PluginInfos.ContainsKey(PluginId)) return false;
            try { return ApiLoaded(); }
            catch { return false; }
        }

        public static int OwnGuildId()
        {
            if (!Loaded()) return 0;
            // Any failure reads as 0, which means no guild.
            try { return ReadOwnGuildId(); }
            catch { return 0; }
        }

        public static int PlayerGuildId(string playerId, string playerName)
        {
            // An empty player id returns 0 without calling the API. A null name is sent as "".
            if (string.IsNullOrEmpty(playerId) || !Loaded()) return 0;
            try { return ReadPlayerGuildId(playerId, playerName ?? ""); }
            catch { return 0; }
        }

        public static string GuildName(int id)
        {
            if (id == 0 || !Loaded()) return "";
            try { return ReadGuildName(id); }
            catch { return ""; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ApiLoaded() => Guilds.API.IsLoaded();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ReadOwnGuildId() => Guilds.API.GetOwnGuild()?.General.id ?? 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ReadPlayerGuildId(string playerId, string playerName)
        {
            var player = new Guilds.PlayerReference { id = playerId, name = playerName };
            // An unknown player or one without a guild gets 0.
            return Guilds.API.GetPlayerGuild(player)?.General.id ?? 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReadGuildName(int id) => Guilds.API.GetGuild(id)?.Name ?? "";
    }
}
