/*
 * Converts between per-account (count, limit) pairs and the text the server publishes to clients.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VikingsPortals
{
    internal static class LimitSync
    {
        // One line per account, fields joined by pipes and their keys URI-escaped.
        public static string Write(IReadOnlyDictionary<string, (int count, int limit)> data)
        {
            var builder = new StringBuilder();
            foreach (var item in data)
            {
                // Newlines go only between entries, so an empty dictionary gives the empty string.
                if (builder.Length > 0) builder.Append('\n');
                // Escaping stops a '|' or a newline inside a key from splitting fields. For
                // example, "a|b" is written as "a%7Cb".
                builder.Append(Uri.EscapeDataString(item.Key)).Append('|')
                    .Append(item.Value.count.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(item.Value.limit.ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        public static Dictionary<string, (int count, int limit)> Read(string text)
        {
            var data = new Dictionary<string, (int, int)>();
            if (string.IsNullOrEmpty(text)) return data;
            foreach (string line in text.Split('\n'))
            {
                string[] fields = line.Split('|');
                // Any malformed line throws away the whole result, so a client never uses partial
                // data.
                if (fields.Length != 3)
                    return new Dictionary<string, (int, int)>();
                if (!int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)
                    || !int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int limit))
                    return new Dictionary<string, (int, int)>();
                string key;
                try { key = Uri.UnescapeDataString(fields[0]); }
                catch (Exception) { return new Dictionary<string, (int, int)>(); }
                // An empty key also rejects the whole text.
                if (key.Length == 0) return new Dictionary<string, (int, int)>();
                // When a key appears twice, the later line wins.
                data[key] = (count, limit);
            }
            return data;
        }
    }
}
