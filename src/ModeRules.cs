/*
 * Parses, names and cycles portal access modes. Parsing ignores case and surrounding spaces.
 * Unknown names fail, and their out value is Private. Next and Initial both take the fixed mode
 * order and keep only the modes the player has been granted, with admins getting all of them.
 * Group needs groups to be loaded and Guild needs guilds to be available.
 */
using System.Collections.Generic;

namespace VikingsPortals
{
    internal static class ModeRules
    {
        /// <summary>
        /// This order sets the cycle order in Next and which mode is used first in Initial.
        /// </summary>
        private static readonly PortalMode[] AllModes = { PortalMode.Public, PortalMode.Private, PortalMode.Group, PortalMode.Guild, PortalMode.Admin };

        public static bool TryParse(string text, out PortalMode mode)
        {
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "public": mode = PortalMode.Public; return true;
                case "private": mode = PortalMode.Private; return true;
                case "group": mode = PortalMode.Group; return true;
                case "guild": mode = PortalMode.Guild; return true;
                case "admin": mode = PortalMode.Admin; return true;
            }
            // The out value is Private on failure, so callers must check the return value before
            // using it.
            mode = PortalMode.Private;
            return false;
        }

        public static bool IsValid(int value) { return value >= 0 && value <= 4; }

        public static string Key(PortalMode mode)
        {
            switch (mode)
            {
                case PortalMode.Public: return "public";
                case PortalMode.Private: return "private";
                case PortalMode.Group: return "group";
                case PortalMode.Guild: return "guild";
                case PortalMode.Admin: return "admin";
            }
            // Any value not listed is named "private".
            return "private";
        }

        // Unknown, missing and duplicate entries are dropped rather than rejected.
        public static IReadOnlyList<PortalMode> ParseList(string text)
        {
            var result = new List<PortalMode>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            foreach (string part in text.Split(','))
            {
                if (!TryParse(part, out var mode)) continue;
                // The first occurrence sets the order, so "guild, public, guild" gives [Guild,
                // Public].
                if (!result.Contains(mode)) result.Add(mode);
            }
            return result;
        }

        private static List<PortalMode> Allowed(IReadOnlyList<PortalMode> playerModes, bool isAdmin, bool groupsLoaded, bool guildAvailable)
        {
            var allowed = new List<PortalMode>();
            foreach (var mode in AllModes)
            {
                // Admins skip the player's list but are still limited by group and guild
                // availability.
                if (!isAdmin && !Contains(playerModes, mode)) continue;
                if (mode == PortalMode.Group && !groupsLoaded) continue;
                if (mode == PortalMode.Guild && !guildAvailable) continue;
                allowed.Add(mode);
            }
            return allowed;
        }

        private static bool Contains(IReadOnlyList<PortalMode> modes, PortalMode mode)
        {
            for (int i = 0; i < modes.Count; i++)
                if (modes[i] == mode) return true;
            return false;
        }

        public static PortalMode Next(PortalMode current, IReadOnlyList<PortalMode> playerModes, bool isAdmin, bool groupsLoaded, bool guildAvailable)
        {
            var allowed = Allowed(playerModes, isAdmin, groupsLoaded, guildAvailable);
            // When nothing is allowed, the current mode is kept.
            if (allowed.Count == 0) return current;
            foreach (var mode in allowed)
                if (mode > current) return mode;
            return allowed[0];
        }

        public static PortalMode Initial(PortalMode configured, IReadOnlyList<PortalMode> playerModes, bool isAdmin, bool groupsLoaded, bool guildAvailable)
        {
            var allowed = Allowed(playerModes, isAdmin, groupsLoaded, guildAvailable);
            if (allowed.Contains(configured)) return configured;
            // When the configured mode is not allowed, the first allowed mode is used, and Private
            // when no mode is allowed.
            return allowed.Count > 0 ? allowed[0] : PortalMode.Private;
        }
    }
}
