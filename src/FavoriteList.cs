/*
 * Keeps a set of favorite keys as one semicolon-separated string and builds the keys from world
 * positions. Read and Write round-trip. Write trims the keys, drops empty ones and duplicates, and
 * sorts ordinally, so the same set always yields the same string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace VikingsPortals
{
    internal static class FavoriteList
    {
        private const char Separator = ';';

        public static HashSet<string> Read(string stored)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(stored)) return set;
            foreach (string part in stored.Split(Separator))
            {
                string key = part.Trim();
                if (key.Length > 0) set.Add(key);
            }
            return set;
        }

        public static string Write(IEnumerable<string> keys)
        {
            if (keys == null) return "";
            var ordered = keys.Where(k => !string.IsNullOrEmpty(k)).Select(k => k.Trim()).Where(k => k.Length > 0)
                              .Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal);
            return string.Join(Separator.ToString(), ordered);
        }

        /// <summary>
        /// Each axis is rounded to one decimal, so (12.25, -0.04, 3) gives "12.3,0.0,3.0".
        /// </summary>
        public static string Key(Vector3 position)
        {
            return Axis(position.x) + "," + Axis(position.y) + "," + Axis(position.z);
        }

        public static IReadOnlyList<T> Favorites<T>(IEnumerable<T> items, Func<T, string> name, Func<T, bool> isFavorite)
        {
            if (items == null) return new List<T>();
            // Items are sorted case-insensitively by name, with ties broken ordinally so "Alpha"
            // comes before "alpha". A null name sorts as empty.
            return items.Where(isFavorite)
                        .OrderBy(item => name(item) ?? "", StringComparer.InvariantCultureIgnoreCase)
                        .ThenBy(item => name(item) ?? "", StringComparer.Ordinal)
                        .ToList();
        }

        private static string Axis(float value)
        {
            double rounded = Math.Round(value, 1, MidpointRounding.AwayFromZero);
            // Rounding -0.04 gives -0.0, which compares equal to zero and is replaced by positive
            // zero.
            if (rounded == 0d) rounded = 0d; // normalize -0.0 so "-0.0" can never happen
            return rounded.ToString("F1", CultureInfo.InvariantCulture);
        }
    }
}
