using System;

namespace VikingsPortals
{
    internal static class Identity
    {
        // Local player's platform user id; empty when no distribution platform is active.
        public static string Local => Splatform.PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID.ToString() ?? "";

        // Splatform user ids render as "Steam_<id>"; this strips the prefix and returns the
        // bare number. Null for anything that is not a digits-only id.
        public static string? SteamNumber(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // An id without the prefix must itself be all digits to be returned.
            string body = id.StartsWith("Steam_", StringComparison.Ordinal) ? id.Substring(6) : id;
            // A bare "Steam_" returns null. For example, "Steam_7656" gives "7656" and "Xbox_1"
            // gives null.
            if (body.Length == 0) return null;
            foreach (char c in body)
            {
                if (c < '0' || c > '9') return null;
            }
            return body;
        }
    }
}
