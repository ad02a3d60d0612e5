/*
 * Turns hex color text into Unity Colors and gives each portal mode a built-in default color.
 * Parse accepts an optional leading '#' followed by exactly six or eight hex digits, read as RR GG
 * BB and an optional AA.
 */
using System.Globalization;
using UnityEngine;

namespace VikingsPortals
{
    internal static class ModeColors
    {
        // Unparseable or empty input keeps the fallback.
        public static Color Parse(string hex, Color fallback)
        {
            if (string.IsNullOrEmpty(hex)) return fallback;
            string s = hex.Trim();
            if (s.StartsWith("#")) s = s.Substring(1);
            // Other lengths, such as three-digit shorthand, return the fallback.
            if (s.Length != 6 && s.Length != 8) return fallback;
            // Every character is checked before byte.Parse runs, so bad text returns the fallback
            // instead of throwing.
            foreach (char c in s)
            {
                bool hexDigit = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hexDigit) return fallback;
            }

            byte r = byte.Parse(s.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte g = byte.Parse(s.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte b = byte.Parse(s.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Six digits give full opacity, so "40FF60" becomes (64/255, 1, 96/255, 1).
            byte a = s.Length == 8 ? byte.Parse(s.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) : (byte)255;
            return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
        }

        // Built-in defaults per mode.
        public static Color Default(PortalMode mode)
        {
            Color white = new Color(1f, 1f, 1f, 1f);
            switch (mode)
            {
                case PortalMode.Public: return Parse("#FFC830", white);
                case PortalMode.Private: return Parse("#3DA5FF", white);
                case PortalMode.Group: return Parse("#40FF60", white);
                case PortalMode.Guild: return Parse("#B040FF", white);
                case PortalMode.Admin: return Parse("#FF4040", white);
                // Any mode value outside the five named modes gets plain white.
                default: return white;
            }
        }
    }
}
