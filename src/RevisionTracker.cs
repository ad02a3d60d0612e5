using System.Collections.Generic;

namespace VikingsPortals
{
    // Remembers the last revision pair seen for each key, so work repeated on a fixed interval
    // only runs when something actually changed.
    internal sealed class RevisionTracker<TKey>
    {
        /// <summary>
        /// Data revision and owner revision are compared together, so a change in either counts.
        /// </summary>
        private readonly Dictionary<TKey, (uint data, ushort owner)> _seen = new Dictionary<TKey, (uint, ushort)>();

        public int Count { get => _seen.Count; }

        // True when the pair differs from the last one recorded for this key, which also
        // records the new pair.
        public bool Changed(TKey key, uint dataRevision, ushort ownerRevision)
        {
            var pair = (dataRevision, ownerRevision);
            if (_seen.TryGetValue(key, out var previous) && previous == pair) return false;
            _seen[key] = pair;
            return true;
        }

        /// <summary>
        /// Drops keys absent from present, so a removed and later re-added key reports Changed
        /// again.
        /// </summary>
        public void Prune(ICollection<TKey> present)
        {
            // An empty tracker has nothing to drop and skips building the list.
            if (_seen.Count == 0) return;
            var gone = new List<TKey>();
            foreach (var key in _seen.Keys)
                if (!present.Contains(key)) gone.Add(key);
            foreach (var key in gone) _seen.Remove(key);
        }

        public void Remove(TKey key) { _seen.Remove(key); }

        public void Clear() { _seen.Clear(); }
    }
}
