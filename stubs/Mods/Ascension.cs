// Stand-in for the Ascension mod's API: whether its guilds are active, and the guild of each
// player and the guild names, as the host sets them.
using System.Collections.Generic;
using Splatform;

namespace VikingsAscensionAPI
{
    public static class AscensionAPI
    {
        public static bool GuildsActive;
        public static readonly Dictionary<string, int> PlayerGuilds = new Dictionary<string, int>();
        public static readonly Dictionary<int, string> GuildNames = new Dictionary<int, string>();

        public static bool AscensionIsGuildsActive() => GuildsActive;
        public static int AscensionGetOwnGuildId() => AscensionGetPlayerGuildId(PlatformManager.LocalId(), "");
        public static int AscensionGetPlayerGuildId(string playerId, string playerName) => PlayerGuilds.TryGetValue(playerId, out int guild) ? guild : 0;
        public static string AscensionGetGuildName(int guildId) => GuildNames.TryGetValue(guildId, out string name) ? name : "";
    }
}
