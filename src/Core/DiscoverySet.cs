using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SpellBrigadeMinimap.Core
{
    /// <summary>
    /// A set of discovered keys that can be written to and merged from a text value. It does
    /// no I/O itself; the caller decides when and where the text is stored.
    /// </summary>
    public sealed class DiscoverySet
    {
        /// <summary>
        /// Duplicates collapse, so merging the same text twice adds nothing.
        /// </summary>
        readonly HashSet<ulong> keys = new HashSet<ulong>();

        public int Count => keys.Count;
        public bool Contains(ulong key) => keys.Contains(key);
        public bool Add(ulong key) => keys.Add(key);
        public bool Remove(ulong key) => keys.Remove(key);
        public void Clear() => keys.Clear();

        /// <summary>
        /// The keys as lowercase hex, sorted and separated by commas.
        /// </summary>
        public string Serialize() => string.Join(",", keys.OrderBy(k => k).Select(k => k.ToString("x", CultureInfo.InvariantCulture)));

        /// <summary>Adds the hex keys of a serialized value and returns how many were new;
        /// pieces that do not parse are skipped.</summary>
        public int Merge(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return 0;
            int added = 0;
            foreach (string piece in payload.Split(','))
            {
                string t = piece.Trim();
                // Surrounding spaces are trimmed. A 0x prefix or a value wider than 64 bits fails
                // to parse, and keys already held are not counted as added.
                if (t.Length > 0 && ulong.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong v) && keys.Add(v))
                    added++;
            }
            return added;
        }
    }
}
