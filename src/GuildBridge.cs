using UnityEngine;

namespace VikingsPortals
{
    // Source-agnostic guild helpers. The settings page, access checks and minimap
    // tinting always go through here and never name a specific guild mod: the
    // ActiveSource()/source-int dispatch is plain code, so the guild types are resolved
    // only inside the matching bridge's own NoInlining methods.
    internal static class GuildBridge
    {
        public const int SourceNone = 0;
        public const int SourceGuilds = 1;
        public const int SourceAscension = 2;

        // Ascension wins when both are present.
        public static int ActiveSource()
        {
            // Ascension is checked first, so it wins when both mods are present.
            if (AscensionBridge.GuildsActive()) return SourceAscension;
            if (GuildsBridge.Loaded()) return SourceGuilds;
            return SourceNone;
        }

        public static int OwnGuildId(int source)
        {
            switch (source)
            {
                // The source may come from a stored portal record, so Ascension is checked again
                // here instead of relying on ActiveSource.
                case SourceAscension: return AscensionBridge.GuildsActive() ? AscensionBridge.OwnGuildId() : 0;
                case SourceGuilds: return GuildsBridge.OwnGuildId();
                default: return 0;
            }
        }

        public static int PlayerGuildId(int source, string playerId, string playerName)
        {
            switch (source)
            {
                case SourceAscension:
                    return AscensionBridge.GuildsActive() ? AscensionBridge.PlayerGuildId(playerId, playerName) : 0;
                case SourceGuilds:
                    return GuildsBridge.PlayerGuildId(playerId, playerName);
                default: return 0;
            }
        }

        public static string GuildName(int source, int id)
        {
            // Id 0 means no guild for every source, so no bridge is asked.
            if (id == 0) return "";
            switch (source)
            {
                case SourceAscension: return AscensionBridge.GuildName(id);
                case SourceGuilds: return GuildsBridge.GuildName(id);
                default: return "";
            }
        }

        // Maintaining a guild portal: same guild, tracked by guild id (robust against
        // guild renames). Binding guild id and bound source must both match the local
        // player's own guild/source - otherwise maintaining a guild portal would be
        // possible cross-source (Guilds owner with an Ascension player maintaining it).
        public static bool LocalInGuild(ZDO zdo)
        {
            (int record, int source) = PortalRecord.Guild(zdo);
            // An unbound portal must fail here. Otherwise a guildless player, whose own id is 0,
            // would match a record of 0.
            if (record == 0 || source == SourceNone) return false;
            // Own guild is read from the portal's bound source, not the active one, so ids from
            // different mods are never compared.
            return OwnGuildId(source) == record;
        }
    }
}
