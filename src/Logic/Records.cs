/*
 * Data-contract records for lore packs, the camps of a world and a character's journal, each with
 * checks that reject malformed data by throwing InvalidDataException. LorePack.Validate checks a
 * whole pack for limits, uniqueness and placeholders. CampRecord.IsPlausible applies the same day,
 * author and text limits to a single camp, and WorldState and Journal rely on it after checking
 * schema and the expected world or character. Journal also keeps learned camps unique per pack and
 * entry and returns them in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace LostCamps.Logic
{
    [DataContract] public sealed class LorePack
    {
        /// <summary>
        /// Limits shared with CampRecord.IsPlausible, which applies the day and text limits to a
        /// single camp.
        /// </summary>
        public const int MaxEntries = 1000, MaxTextLength = 6000, MaxDay = 1000000;
        [DataMember] public int schema = 1;
        [DataMember] public string id = "", title = "";
        [DataMember] public List<LoreEntry> entries = new List<LoreEntry>();
        public void Validate()
        {
            if (schema != 1 || !Rules.ValidId(id)) throw new System.IO.InvalidDataException("Unsupported pack schema or ID.");
            if (entries == null || entries.Count < 1 || entries.Count > MaxEntries) throw new System.IO.InvalidDataException("A pack needs 1.." + MaxEntries + " entries.");
            // Entry IDs must be unique, and so must entry bodies once normalized.
            var ids = new HashSet<string>(StringComparer.Ordinal); var bodies = new HashSet<string>(StringComparer.Ordinal);
            foreach (LoreEntry e in entries)
            {
                if (e == null || !Rules.ValidId(e.id) || !ids.Add(e.id)) throw new System.IO.InvalidDataException("Missing or duplicate entry ID.");
                if (e.day < 0 || e.day > MaxDay || string.IsNullOrWhiteSpace(e.author) || e.author.Length > 80 || string.IsNullOrWhiteSpace(e.text) || e.text.Length > MaxTextLength) throw new System.IO.InvalidDataException("Invalid day, author or text: " + e.id);
                if (e.targets == null || e.targets.Count == 0 || e.targets.Any(t => !Rules.ValidId(t))) throw new System.IO.InvalidDataException("Entry needs explicit target location IDs: " + e.id);
                // Bodies are trimmed and runs of whitespace collapsed, so "a  b\n" and "a b" count
                // as the same body and are rejected.
                if (!bodies.Add(Regex.Replace(e.text.Trim(), @"\s+", " "))) throw new System.IO.InvalidDataException("Repeated lore body: " + e.id);
                // Every {name} must name a token in Rules.Tokens, compared as the exact text
                // between the braces.
                foreach (Match m in Regex.Matches(e.text, @"\{([^{}]+)\}")) if (!Rules.Tokens.Contains(m.Groups[1].Value)) throw new System.IO.InvalidDataException("Unknown placeholder: " + m.Value);
                // After well-formed placeholders are removed, any brace left over is an error. For
                // example "{a" or "{{x}}", which leaves "{}", fails here.
                if (Regex.Replace(e.text, @"\{[^{}]+\}", "").IndexOfAny(new[] { '{', '}' }) >= 0) throw new System.IO.InvalidDataException("Unbalanced placeholders.");
            }
        }
    }

    [DataContract] public sealed class LoreEntry
    {
        [DataMember] public int day; [DataMember] public string id = ""; [DataMember] public string author = "";
        [DataMember] public string text = ""; [DataMember] public List<string> targets = new List<string>();
    }

    /// <summary>
    /// One camp as stored per world and copied into journals. New records start with status
    /// "reserved".
    /// </summary>
    [DataContract] public sealed class CampRecord
    {
        public const int MaxNearbyLength = 800;
        [DataMember] public string id = ""; [DataMember] public string pack = ""; [DataMember] public string entry = ""; [DataMember] public int day; [DataMember] public string author = ""; [DataMember] public string text = "";
        [DataMember] public double x, z, targetX, targetZ; [DataMember] public string target = ""; [DataMember] public string nearby = ""; [DataMember] public string status = "reserved";
        /// <summary>
        /// A null nearby passes, but a null author or text fails. Unlike LorePack, an empty author
        /// or text is allowed here.
        /// </summary>
        public bool IsPlausible() => Rules.ValidId(id) && Rules.ValidId(pack) && Rules.ValidId(entry) && day >= 0 && day <= LorePack.MaxDay && author != null && author.Length <= 80 && text != null && text.Length <= LorePack.MaxTextLength && (nearby == null || nearby.Length <= MaxNearbyLength);
    }

    [DataContract] public sealed class WorldState
    {
        [DataMember] public int schema = 1; [DataMember] public string world = ""; [DataMember] public List<CampRecord> camps = new List<CampRecord>();
        public void Validate(string expectedWorld)
        {
            if (schema != 1 || world != expectedWorld || camps == null) throw new System.IO.InvalidDataException("World-state identity or schema mismatch.");
            // Both the camp ID and the pack:entry pair must be unique, so one lore entry can be
            // assigned to at most one camp per world.
            if (camps.Select(c => c.id).Distinct().Count() != camps.Count || camps.Select(c => c.pack + ":" + c.entry).Distinct().Count() != camps.Count) throw new System.IO.InvalidDataException("Duplicate camp or lore assignment.");
            // Coordinates must pass Rules.Finite, and status must be one of the four listed words.
            foreach (CampRecord c in camps) if (!c.IsPlausible() || !Rules.Finite(c.x) || !Rules.Finite(c.z) || !Rules.Finite(c.targetX) || !Rules.Finite(c.targetZ) || (c.status != "reserved" && c.status != "placed" && c.status != "removed" && c.status != "failed")) throw new System.IO.InvalidDataException("Invalid camp record.");
        }
    }

    [DataContract] public sealed class Journal
    {
        public const int MaxEntries = 1000;
        [DataMember] public int schema = 1; [DataMember] public string world = ""; [DataMember] public string character = ""; [DataMember] public List<CampRecord> entries = new List<CampRecord>();
        /// <summary>
        /// Returns false and changes nothing when the same pack and entry are already learned, even
        /// if the camp ID differs.
        /// </summary>
        public bool Learn(CampRecord c) { if (entries.Any(e => e.pack == c.pack && e.entry == c.entry)) return false; entries.Add(c); return true; }
        /// <summary>
        /// Sorted by day, then pack, then entry with ordinal comparison, so the order does not
        /// depend on culture or insertion order.
        /// </summary>
        public List<CampRecord> Ordered() => entries.OrderBy(c => c.day).ThenBy(c => c.pack, StringComparer.Ordinal).ThenBy(c => c.entry, StringComparer.Ordinal).ToList();
        /// <summary>
        /// Identity is checked against both the expected world and the expected character, and at
        /// most 1000 entries are allowed.
        /// </summary>
        public void Validate(string expectedWorld, string expectedCharacter) { if (schema != 1 || world != expectedWorld || character != expectedCharacter || entries == null || entries.Count > MaxEntries) throw new System.IO.InvalidDataException("Journal identity or schema invalid."); if (entries.Any(e => e == null || !e.IsPlausible())) throw new System.IO.InvalidDataException("Journal holds an invalid entry."); }
    }
}
