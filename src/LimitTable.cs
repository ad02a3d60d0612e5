/*
 * Reads the limits YAML into a table of Steam numbers and their limits, and looks up an owner's
 * limit in it. Parse walks the root mapping with YamlDotNet's event parser and collects raw key
 * and value strings first. Then each entry is checked: keys must be ASCII digits, values must be
 * non-negative integers, and the first of any duplicate keys is kept. Rejected entries become
 * warnings instead of errors. Any parser exception throws away every entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using YamlDotNet.Core;

namespace VikingsPortals
{
    internal static class LimitTable
    {
        public static Dictionary<string, int> Parse(string yaml, List<string> warnings)
        {
            var table = new Dictionary<string, int>();
            if (string.IsNullOrWhiteSpace(yaml)) return table;

            var entries = new List<KeyValuePair<string, string>>();
            try
            {
                var parser = new Parser(new StringReader(yaml));
                parser.Consume<YamlDotNet.Core.Events.StreamStart>();
                // A stream with no document, such as a file with only comments, gives an empty
                // table with no warning.
                if (!parser.TryConsume<YamlDotNet.Core.Events.DocumentStart>(out _)) return table;
                if (!parser.TryConsume<YamlDotNet.Core.Events.MappingStart>(out _))
                {
                    warnings.Add("PortalLimits.yml could not be read: the root is not a mapping");
                    return table;
                }
                while (!parser.TryConsume<YamlDotNet.Core.Events.MappingEnd>(out _))
                {
                    // A key that is not a scalar throws here, and the catch below rejects the
                    // whole file.
                    string key = parser.Consume<YamlDotNet.Core.Events.Scalar>().Value;
                    string value = "";
                    if (parser.TryConsume<YamlDotNet.Core.Events.Scalar>(out var scalar))
                        value = scalar.Value;
                    else
                        SkipNode(parser);
                    entries.Add(new KeyValuePair<string, string>(key, value));
                }
            }
            catch (Exception ex)
            {
                warnings.Add("PortalLimits.yml could not be read: " + ex.Message);
                // A new empty table is returned, so entries read before the error are dropped too.
                return new Dictionary<string, int>();
            }

            foreach (var entry in entries)
            {
                string key = (entry.Key ?? "").Trim();
                if (!IsDigits(key))
                {
                    warnings.Add("Invalid Steam ID in PortalLimits.yml: " + key);
                    continue;
                }
                // Zero is accepted, and CanPlace treats a limit of zero as no limit.
                if (!int.TryParse((entry.Value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < 0)
                {
                    warnings.Add("Invalid limit for " + key + " in PortalLimits.yml: " + entry.Value);
                    continue;
                }
                if (table.ContainsKey(key))
                {
                    warnings.Add("Duplicate Steam ID in PortalLimits.yml, later entry ignored: " + key);
                    continue;
                }
                table[key] = value;
            }
            return table;
        }

        public static int LimitFor(string ownerId, int defaultLimit, IReadOnlyDictionary<string, int> table)
        {
            string steam = Identity.SteamNumber(ownerId);
            // An owner with no Steam number, or one missing from the table, gets the default
            // limit.
            if (steam != null && table.TryGetValue(steam, out int limit)) return limit;
            return defaultLimit;
        }

        // Skips a whole mapping or sequence so a malformed entry cannot leave the parser mid-node.
        private static void SkipNode(Parser parser)
        {
            // For a value of "[1, [2]]" the depth goes 1, 2, then 1 and 0 on the two ends, so the
            // loop stops after the outer sequence closes.
            int depth = 0;
            do
            {
                var ev = parser.Consume<YamlDotNet.Core.Events.ParsingEvent>();
                if (ev is YamlDotNet.Core.Events.SequenceStart || ev is YamlDotNet.Core.Events.MappingStart) depth++;
                else if (ev is YamlDotNet.Core.Events.SequenceEnd || ev is YamlDotNet.Core.Events.MappingEnd) depth--;
            } while (depth > 0);
        }

        private static bool IsDigits(string text)
        {
            if (text.Length == 0) return false;
            foreach (char c in text)
                if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
