/*
 * The sleep-screen catalogue and the shuffle bag that decides which painting comes next. Both are
 * plain .NET so they can be tested without the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace LostCamps.Logic
{
    [DataContract] public sealed class SleepEntry
    {
        /// <summary>
        /// Image is relative to the catalogue's folder. Quote may be empty.
        /// </summary>
        [DataMember(Name = "id")] public string Id; [DataMember(Name = "image")] public string Image; [DataMember(Name = "quote")] public string Quote;
    }

    /// <summary>
    /// Read from sleep_screens.json: { "schema": 1, "screens": [ { "id", "image", "quote" } ] }.
    /// </summary>
    [DataContract] public sealed class SleepCatalog
    {
        [DataMember] public int schema; [DataMember] public List<SleepEntry> screens;
        public List<SleepEntry> Entries = new List<SleepEntry>();
        public List<string> Problems = new List<string>();

        /// <summary>
        /// A bad entry is skipped and reported rather than failing the whole file, so one typo does
        /// not hide every painting. Only text that is no catalogue at all throws.
        /// </summary>
        public static SleepCatalog Parse(string json)
        {
            SleepCatalog c = JsonFiles.Decode<SleepCatalog>(json);
            if (c == null || c.schema != 1 || c.screens == null) throw new InvalidDataException("Not a schema 1 sleep-screen catalogue.");
            // The deserializer skips field initializers.
            c.Entries = new List<SleepEntry>(); c.Problems = new List<string>();
            // Ignoring case, as SleepScreens keys its entries that way.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < c.screens.Count; i++)
            {
                SleepEntry e = c.screens[i];
                string why = e == null || !Rules.ValidId(e.Id) ? "no valid id" : string.IsNullOrWhiteSpace(e.Image) ? "no image" : !seen.Add(e.Id) ? "an id seen before" : null;
                if (why == null) c.Entries.Add(e);
                else c.Problems.Add("screen " + (i + 1) + " ('" + e?.Id + "') has " + why + "; skipped");
            }
            return c;
        }
    }

    /// <summary>
    /// Deals every painting once before any repeats, so a short catalogue does not keep showing
    /// the same few. The round is an order plus a position: ids before the position were dealt.
    /// </summary>
    internal sealed class ShuffleBag
    {
        private readonly Random _random;
        private List<string> _order = new List<string>();
        private int _pos;

        public ShuffleBag(Random random) { _random = random; }

        /// <summary>
        /// Dealt ids stay in the order until the round ends, so one that leaves and comes back is
        /// not dealt twice in a round; a new id joins the undealt part.
        /// </summary>
        public string Next(List<string> pool)
        {
            if (pool.Count == 0) return null;
            for (int i = _order.Count - 1; i >= _pos; i--) if (!pool.Contains(_order[i])) _order.RemoveAt(i);
            foreach (string id in pool) if (!_order.Contains(id)) _order.Insert(_random.Next(_pos, _order.Count + 1), id);
            if (_pos == _order.Count)
            {
                string last = _pos > 0 ? _order[_pos - 1] : null;
                _order = pool.OrderBy(id => _random.Next()).ToList();
                _pos = 0;
                // A new round must not open with the id that closed the last one.
                if (_order.Count > 1 && _order[0] == last) { int j = _random.Next(1, _order.Count); _order[0] = _order[j]; _order[j] = last; }
            }
            return _order[_pos++];
        }

        /// <summary>
        /// The position, then one id a line; the last dealt id is the one before the position.
        /// </summary>
        public string Serialize() => _pos + "\n" + string.Join("\n", _order);

        /// <summary>
        /// Throws for text that is no saved bag, so the caller can start a fresh round.
        /// </summary>
        public void Restore(string text)
        {
            Reset();
            if (text.Trim().Length == 0) return;
            string[] lines = text.Replace("\r", "").TrimEnd('\n').Split('\n');
            List<string> ids = lines.Skip(1).ToList();
            int pos;
            if (!int.TryParse(lines[0], out pos) || pos < 0 || pos > ids.Count || !ids.All(Rules.ValidId) || ids.Distinct().Count() != ids.Count) throw new InvalidDataException("Not a saved shuffle bag.");
            _order = ids; _pos = pos;
        }

        public void Reset() { _order = new List<string>(); _pos = 0; }
    }
}
