/*
 * Checks the logic types with no game running: lore pack and world state validation, the journal's
 * learning and order, handing out entries and filling placeholders, nearby-place descriptions, the
 * sleep screen catalog, the shuffle bag, and the data files copied beside the tests. Entry, Pack
 * and Camp build minimal objects holding only the fields that a test varies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LostCamps.Logic;
using Xunit;

namespace LostCamps.Tests
{
    public class LogicTests
    {
        private static LoreEntry Entry(string id, string text, params string[] targets) => new LoreEntry { id = id, day = 1, author = "A", text = text, targets = targets.ToList() };
        private static LorePack Pack(params LoreEntry[] entries) => new LorePack { id = "p", title = "T", entries = entries.ToList() };
        private static CampRecord Camp(string id, string pack, string entry) => new CampRecord { id = id, pack = pack, entry = entry };

        [Fact]
        public void LorePackRejectsBadEntries()
        {
            // One entry using the three placeholders passes; a duplicate id, texts differing only
            // in spacing, an unknown placeholder and an unclosed brace each make Validate throw.
            Pack(Entry("a", "At {place}, {distance} m {direction}.", "X")).Validate();
            foreach (LorePack bad in new[]
            {
                Pack(Entry("a", "one", "X"), Entry("a", "two", "X")),
                Pack(Entry("a", "same  text", "X"), Entry("b", " same text\n", "X")),
                Pack(Entry("a", "At {camp}.", "X")),
                Pack(Entry("a", "At {place.", "X")),
            })
                Assert.Throws<InvalidDataException>(bad.Validate);
        }

        [Fact]
        public void WorldStateRejectsAnEntryAssignedTwice()
        {
            // Two camps in one world hold the same pack and entry.
            var state = new WorldState { world = "w", camps = { Camp("c1", "p", "e"), Camp("c2", "p", "e") } };
            Assert.Throws<InvalidDataException>(() => state.Validate("w"));
        }

        [Fact]
        public void JournalLearnsEachEntryOnceInOrder()
        {
            var j = new Journal();
            Assert.True(j.Learn(new CampRecord { id = "c1", pack = "p", entry = "b", day = 5 }));
            // Entry b is already learned, so a second record of it is refused even with another
            // day.
            Assert.False(j.Learn(new CampRecord { id = "c2", pack = "p", entry = "b", day = 1 }));
            Assert.True(j.Learn(new CampRecord { id = "c3", pack = "p", entry = "a", day = 5 }));
            Assert.True(j.Learn(new CampRecord { id = "c4", pack = "q", entry = "z", day = 2 }));
            // Day 2 comes first; the two day-5 pages are not in learning order, as c3, learned
            // after c1, comes before it.
            Assert.Equal(new[] { "c4", "c3", "c1" }, j.Ordered().Select(c => c.id));
        }

        [Fact]
        public void NextHandsOutFreeEntriesAndResolveFillsPlaceholders()
        {
            LorePack pack = Pack(Entry("a", "1", "Cave"), Entry("b", "2", "Crypt"), Entry("c", "3", "Cave", "Crypt"));
            // A record of another pack does not take this pack's entry.
            var state = new WorldState { camps = { Camp("c1", "p", "a"), Camp("c2", "other", "c") } };
            // Entry a is taken, b targets only Crypt, and c's other record belongs to another
            // pack, so c is the free Cave entry; once c3 takes c, Next returns null.
            Assert.Equal("c", Rules.Next(pack, state, "Cave", "any").id);
            state.camps.Add(Camp("c3", "p", "c"));
            Assert.Null(Rules.Next(pack, state, "Cave", "any"));
            // FNV-1a of "a": saved worlds depend on this value never changing.
            Assert.Equal(0xe40c292cu, Rules.Hash("a"));
            // The point 35.36, 35.36 from the origin is about 50.006 m away, shown as 50, toward
            // +x and +z, which reads north-east.
            Assert.Equal("a cave, 50 m to the north-east", Rules.Resolve("{place}, {distance} m to the {direction}", 0, 0, 35.36, 35.36, "a cave"));
            // Placeholders are filled once, so a place name that itself reads {distance} stays
            // literal.
            Assert.Equal("west of {distance}", Rules.Resolve("{direction} of {place}", 0, 0, -10, 0.5, "{distance}"));
        }

        [Fact]
        public void DescribeNamesTheNearestOfEachKind()
        {
            var places = new List<Place>
            {
                new Place("TrollCave02", -300, 0), new Place("TrollCave02", -100, 0), new Place("Crypt3", 200, 200),
                new Place("Crypt4", 0, 50), new Place("Ruin1", 0, -400), new Place("Unknown", 5, 5), new Place("MountainCave02", 900, 0),
            };
            // Crypt4 at (0, 50) is the camp's own target.
            Assert.Equal("Nearby: a troll cave to the west, a burial chamber to the north-east, ruins to the south.", Pois.Describe(0, 0, 0, 50, places, Pois.Defaults, 700, 5));
            // A cap of 1 keeps only the troll cave.
            Assert.Equal("Nearby: a troll cave to the west.", Pois.Describe(0, 0, 0, 50, places, Pois.Defaults, 700, 1));
            // From 5000, 0 nothing is in range, and the result is an empty string.
            Assert.Equal("", Pois.Describe(5000, 0, 0, 50, places, Pois.Defaults, 700, 3));
        }

        [Fact]
        public void CatalogSkipsBadEntries()
        {
            SleepCatalog cat = SleepCatalog.Parse("{\"schema\":1,\"screens\":[{\"id\":\"a\",\"image\":\"a.png\"},{\"id\":\"b c\",\"image\":\"b.png\"},{\"id\":\"c\"},{\"id\":\"A\",\"image\":\"d.png\"}]}");
            // Only a is kept; the three rejected entries are reported in Problems instead of being
            // thrown, while a wrong schema or bad JSON throws.
            Assert.Equal(new[] { "a" }, cat.Entries.Select(e => e.Id));
            Assert.Equal(3, cat.Problems.Count);
            Assert.ThrowsAny<Exception>(() => SleepCatalog.Parse("{\"schema\":2,\"screens\":[]}"));
            Assert.ThrowsAny<Exception>(() => SleepCatalog.Parse("not json"));
        }

        [Fact]
        public void ShuffleBagDealsWholeRoundsAcrossRestarts()
        {
            var pool = new List<string> { "a", "b", "c", "d", "e" };
            var bag = new ShuffleBag(new Random(1));
            List<string> dealt = Enumerable.Range(0, 20).Select(_ => bag.Next(pool)).ToList();
            for (int i = 0; i < dealt.Count; i++)
            {
                // Each run of five that starts at a multiple of five deals every item once, and no
                // item comes twice in a row, even where two rounds meet.
                if (i % 5 == 0) Assert.Equal(pool, dealt.Skip(i).Take(5).OrderBy(s => s));
                if (i > 0) Assert.NotEqual(dealt[i - 1], dealt[i]);
            }
            bag.Next(pool);
            bag.Next(pool);
            var copy = new ShuffleBag(new Random(2));
            // Two more deals leave the bag in the middle of a round; a bag with another seed,
            // restored from it, deals the same next three items.
            copy.Restore(bag.Serialize());
            Assert.Equal(Enumerable.Range(0, 3).Select(_ => bag.Next(pool)).ToList(), Enumerable.Range(0, 3).Select(_ => copy.Next(pool)).ToList());
            Assert.ThrowsAny<Exception>(() => copy.Restore("not a bag"));
        }

        [Fact]
        public void ShippedDataIsValid()
        {
            // Reads the copies in the test output folder: the lore pack validates, the catalog has
            // entries and no problems, and every image it names exists in the sleep folder.
            JsonFiles.Read<LorePack>(Path.Combine(AppContext.BaseDirectory, "lore.json")).Validate();
            string dir = Path.Combine(AppContext.BaseDirectory, "sleep");
            SleepCatalog cat = SleepCatalog.Parse(File.ReadAllText(Path.Combine(dir, "sleep_screens.json")));
            Assert.Empty(cat.Problems);
            Assert.NotEmpty(cat.Entries);
            Assert.All(cat.Entries, e => Assert.True(File.Exists(Path.Combine(dir, e.Image)), e.Image));
        }
    }
}
