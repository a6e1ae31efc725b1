/*
 * What a note may say about the places around its camp. Rules map a location's prefab name to a
 * plain description; Describe names the nearest place of each kind in one sentence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace LostCamps.Logic
{
    /// <summary>
    /// One generated location, copied out of the game so the descriptions need no Unity type.
    /// </summary>
    internal sealed class Place
    {
        public string Prefab;
        public double X, Z;
        public Place(string prefab, double x, double z) { Prefab = prefab; X = x; Z = z; }
    }

    [DataContract] public sealed class PoiRule
    {
        [DataMember] public string prefix = ""; [DataMember] public string text = "";
    }

    [DataContract] public sealed class PoiPack
    {
        [DataMember] public int schema = 1;
        [DataMember] public List<PoiRule> rules = new List<PoiRule>();
        /// <summary>
        /// Texts are kept to 80 characters so that even five kinds stay within
        /// CampRecord.MaxNearbyLength.
        /// </summary>
        public void Validate()
        {
            if (schema != 1 || rules == null || rules.Count < 1 || rules.Count > 200) throw new InvalidDataException("A place list needs schema 1 and 1..200 rules.");
            foreach (PoiRule r in rules) if (r == null || !Rules.ValidId(r.prefix) || string.IsNullOrWhiteSpace(r.text) || r.text.Length > 80) throw new InvalidDataException("Invalid place rule: " + r?.prefix);
        }
    }

    internal static class Pois
    {
        /// <summary>
        /// Dungeons and landmarks the game generates. The first matching rule wins, so a longer
        /// prefix must come before any shorter one it starts with.
        /// </summary>
        internal static readonly IList<PoiRule> Defaults = new[]
        {
            R("TrollCave", "a troll cave"), R("SunkenCrypt", "a sunken crypt"), R("Crypt", "a burial chamber"),
            R("MountainCave", "a frost cave"), R("InfestedMine", "an infested mine"), R("StoneTowerRuins", "a ruined tower"),
            R("Ruin", "ruins"), R("GoblinCamp", "a fuling camp"), R("StoneHenge", "a ring of standing stones"),
            R("ShipWreck", "a shipwreck"), R("WoodHouse", "an abandoned house"), R("DrakeNest", "a drake nest"),
        };

        /// <summary>
        /// The first rule whose prefix the prefab name starts with, or null; shared with the
        /// labels that fill {place}, so a note and its hints name a place alike.
        /// </summary>
        internal static PoiRule RuleFor(IList<PoiRule> rules, string prefab) => rules.FirstOrDefault(q => prefab.StartsWith(q.prefix, StringComparison.Ordinal));

        private static PoiRule R(string prefix, string text) => new PoiRule { prefix = prefix, text = text };

        /// <summary>
        /// The camp's own target is left out, since the note already speaks of it. Places no rule
        /// matches are not named, so unknown prefabs never show up in a note.
        /// </summary>
        internal static string Describe(double x, double z, double targetX, double targetZ, IList<Place> places, IList<PoiRule> rules, float radius, int maxKinds)
        {
            List<string> kinds = places
                .Select(p => new { p, d = Rules.Distance(x, z, p.X, p.Z), rule = RuleFor(rules, p.Prefab) })
                .Where(k => k.rule != null && k.d <= radius && Rules.Distance(k.p.X, k.p.Z, targetX, targetZ) >= 1)
                .GroupBy(k => k.rule.text).Select(g => g.OrderBy(k => k.d).First())
                .OrderBy(k => k.d).Take(maxKinds)
                .Select(k => k.rule.text + " to the " + Rules.Compass(x, z, k.p.X, k.p.Z)).ToList();
            return kinds.Count == 0 ? "" : "Nearby: " + string.Join(", ", kinds) + ".";
        }
    }
}
