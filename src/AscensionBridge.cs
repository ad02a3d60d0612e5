using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;

namespace VikingsPortals
{
    // Bridge to Ascension's guild system. Each read of the Ascension API sits in a
    // separate NoInlining method so the CLR can JIT AscensionBridge without loading
    // the API assembly up front. Supports the guild portal type and the access mode.
    internal static class AscensionBridge
    {
        /// <summary>
        /// Guild system state as Ascension reports it. GuildBridge checks this before reading own
        /// or player guild ids.
        /// </summary>
        public static bool GuildsActive() => ReadGuildsActive();

        public static int OwnGuildId() => ReadOwnGuildId();

        /// <summary>
        /// An empty player id returns 0 (no guild) without calling Ascension. A null name is passed
        /// on as "".
        /// </summary>
        public static int PlayerGuildId(string playerId, string playerName)
            => string.IsNullOrEmpty(playerId) ? 0 : ReadPlayerGuildId(playerId, playerName ?? "");

        /// <summary>
        /// Id 0 means no guild, so Ascension is not asked for a name.
        /// </summary>
        public static string GuildName(int id) => id == 0 ? "" : ReadGuildName(id);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadGuildsActive() => VikingsAscensionAPI.AscensionAPI.AscensionIsGuildsActive();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ReadOwnGuildId() => VikingsAscensionAPI.AscensionAPI.AscensionGetOwnGuildId();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ReadPlayerGuildId(string playerId, string playerName)
            => VikingsAscensionAPI.AscensionAPI.AscensionGetPlayerGuildId(playerId, playerName);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReadGuildName(int id) => VikingsAscensionAPI.AscensionAPI.AscensionGetGuildName(id) ?? "";
    }
}
