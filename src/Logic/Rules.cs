/*
 * Plain rules shared by the records and the camp logic: ID and number checks, a stable hash, ground
 * distance and compass words, which lore entry a location gets next, and filling a text's
 * placeholders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LostCamps.Logic
{
    internal static class Rules
    {
        /// <summary>
        /// The placeholders Resolve knows how to fill, so LorePack.Validate rejects any other.
        /// </summary>
        internal static readonly HashSet<string> Tokens = new HashSet<string>(StringComparer.Ordinal) { "place", "direction", "distance" };

        private static readonly string[] Words = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

        /// <summary>
        /// IDs end up in keys and file names, so only a short plain ASCII set is allowed.
        /// </summary>
        internal static bool ValidId(string s) => s != null && s.Length >= 1 && s.Length <= 64 && s.All(c => c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.'));

        internal static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>
        /// 32-bit FNV-1a over UTF-8. Camp spots and target order hang on it, so unlike
        /// string.GetHashCode it must give the same value on every machine and run.
        /// </summary>
        internal static uint Hash(string s)
        {
            uint h = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(s)) h = unchecked((h ^ b) * 16777619);
            return h;
        }

        /// <summary>
        /// Height is left out, since a note speaks of ground distance.
        /// </summary>
        internal static double Distance(double x1, double z1, double x2, double z2) => Math.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1));

        /// <summary>
        /// The compass word from one point towards another, with +z as north and +x as east. Shared
        /// by Resolve and Pois so both speak of directions alike.
        /// </summary>
        internal static string Compass(double x, double z, double toX, double toZ) => Words[((int)Math.Round(Math.Atan2(toX - x, toZ - z) * 4 / Math.PI) + 8) % 8];

        /// <summary>
        /// Entries already recorded in this world are skipped, so each page is handed out once. The
        /// salt picks among the rest, so the choice is the same on every run.
        /// </summary>
        internal static LoreEntry Next(LorePack pack, WorldState state, string prefab, string salt)
        {
            List<LoreEntry> open = pack.entries.Where(e => e.targets.Contains(prefab) && !state.camps.Any(c => c.pack == pack.id && c.entry == e.id)).ToList();
            return open.Count == 0 ? null : open[(int)(Hash(salt) % (uint)open.Count)];
        }

        /// <summary>
        /// One pass over the text, so a label that itself holds "{distance}" is left as it is.
        /// </summary>
        internal static string Resolve(string text, double x, double z, double targetX, double targetZ, string label) =>
            Regex.Replace(text, @"\{(place|direction|distance)\}", m => m.Groups[1].Value == "place" ? label
                : m.Groups[1].Value == "direction" ? Compass(x, z, targetX, targetZ)
                : Distance(x, z, targetX, targetZ).ToString("0", CultureInfo.InvariantCulture));
    }
}
