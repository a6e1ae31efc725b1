/*
 * Runs the plug-in end to end through the start's GameHost: each test makes a fresh temporary
 * folder and world file, drives the game with text commands, and checks the captured output, the
 * .cfg, the JSON files and CampManager's statics. Start must run before Run, Set or any read of
 * Cfg, as it makes the host. Set edits the .cfg on disk the way a user would, and the tests then
 * call CampManager.ScanFromHarness before checking the result. Dispose stops the host and deletes
 * the folder.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Host;
using LostCamps.Camps;
using LostCamps.Logic;
using Xunit;

// The plug-in, like the game, keeps its state in statics, so one game runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LostCamps.Tests
{
    /// <summary>
    /// One job each, through the start's own GameHost, on a temporary game folder and a world
    /// written here: a troll cave that the story pack aims at, and a ruined tower for the hints.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        // Each game gets a world of its own, as the plug-in keeps the last world's state.
        private static long _nextWorld = 1000;
        /// <summary>
        /// A new folder for each test instance, so files written by one test never reach another;
        /// Dispose deletes it with everything in it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lostcamps-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Pre-incremented from 1000, so the first test gets world 1001; the number goes into the
        /// world file's first line and into the record and journal file names.
        /// </summary>
        private readonly long _world = ++_nextWorld;
        /// <summary>
        /// The host writes here instead of to the console; Run clears it first, so each call
        /// returns only its own commands' text.
        /// </summary>
        private readonly StringWriter _out = new StringWriter();
        /// <summary>
        /// Null until Start; Dispose uses ?. because one test disposes and nulls it itself.
        /// </summary>
        private GameHost _game;

        private string Config => Path.Combine(_dir, "BepInEx", "config");
        private string Cfg => Path.Combine(Config, "com.braderix.lostcamps.cfg");
        /// <summary>
        /// Named by this test's world number, so it is the record that the world written in Start
        /// uses.
        /// </summary>
        private string Record => Path.Combine(Config, "LostCamps", "worlds", "world-" + _world + ".json");

        /// <summary>
        /// Writes a three-line world: a name line with this test's number, then two locations with
        /// x and z coordinates, the cave and the tower.
        /// </summary>
        private void Start()
        {
            Directory.CreateDirectory(_dir);
            string world = Path.Combine(_dir, "world.txt");
            File.WriteAllLines(world, new[] { "world Test " + _world, "location TrollCave02 150 40", "location StoneTowerRuins04 300 200" });
            // The player name Tester shows up again in the journal file's name.
            _game = new GameHost(_dir, world, "Tester", _out);
        }

        /// <summary>
        /// Runs the commands in order against the one host and returns the output of just this
        /// batch.
        /// </summary>
        private string Run(params string[] commands)
        {
            _out.GetStringBuilder().Clear();
            foreach (string c in commands) _game.Run(c);
            return _out.ToString();
        }

        /// <summary>Edits one value in the .cfg on disk, as a user does while the game runs.</summary>
        private void Set(string section, string key, string value)
        {
            string text = File.ReadAllText(Cfg);
            // Searches for newline + key + " = " starting at the section header, so the same key
            // under an earlier section is skipped; +1 moves past the newline to the line's start.
            // The key must occur after the header and must not be the file's first line.
            int line = text.IndexOf("\n" + key + " = ", text.IndexOf("[" + section + "]")) + 1;
            // Keeps the text before the line and from that line's own newline on, so only the one
            // line is replaced; the line needs a newline after it.
            File.WriteAllText(Cfg, text.Substring(0, line) + key + " = " + value + text.Substring(text.IndexOf('\n', line)));
        }

        /// <summary>Turns placement on, walks the player to the cave's first spot and scans.</summary>
        private CampRecord PlaceCamp()
        {
            Start();
            Set("Server", "PlacementEnabled", "true");
            // Proposal 0 for the first current target; the out value is unused here.
            UnityEngine.Vector3 spot = CampManager.Propose(CampManager.CurrentTargets[0], 0, out _);
            // Puts the player within range of the spot before the scan.
            Run("goto " + spot.x + " " + spot.z);
            // Exactly one camp comes from this scan, so Camps[0] is its record.
            Assert.Equal(1, CampManager.ScanFromHarness());
            return CampManager.Camps[0];
        }

        public void Dispose()
        {
            _game?.Dispose();
            // The recursive delete also removes the cfg, lore, records and journals written during
            // the test.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void StartBindsConfigCopiesLoreAndPatches()
        {
            Start();
            // Looked up by name because OnEnable is private.
            var onEnable = AccessTools.Method(typeof(SleepText), "OnEnable");
            Assert.Contains("PlacementEnabled = false", File.ReadAllText(Cfg));
            JsonFiles.Read<LorePack>(Path.Combine(Config, "LostCamps", "lore.json")).Validate();
            // One postfix while the host runs and none after disposing it, so the host's disposal
            // removes its patch.
            Assert.Single(Harmony.GetPatchInfo(onEnable).Postfixes);
            _game.Dispose();
            // Nulled so the test's Dispose does not dispose the host a second time.
            _game = null;
            Assert.Empty(Harmony.GetPatchInfo(onEnable).Postfixes);
        }

        [Fact]
        public void SleepShowsPaintingAndLineAndKeepsDreamTextOnlyWhenAsked()
        {
            Start();
            // Asleep, the screen shows a 1440 by 1080 painting and a Quote line, while the
            // DreamText line reads hidden.
            string asleep = Run("sleep", "screen");
            Assert.Contains("painting (1440, 1080)", asleep);
            Assert.Contains("\nQuote \"", asleep);
            Assert.Contains(" hidden", asleep.Split('\n').Single(l => l.StartsWith("DreamText")));
            Assert.True(File.Exists(Path.Combine(Config, "LostCamps", "sleep-state.txt")));
            Assert.DoesNotContain("painting", Run("wake", "screen"));

            // The new TextMode is checked only after a scan; then the painting stays, the quote
            // goes and the dream text is shown.
            Set("SleepScreens", "TextMode", "VanillaDream");
            CampManager.ScanFromHarness();
            string dreaming = Run("sleep", "screen");
            Assert.Contains("painting", dreaming);
            Assert.DoesNotContain("Quote", dreaming);
            Assert.Contains(" shown", dreaming.Split('\n').Single(l => l.StartsWith("DreamText")));
        }

        [Fact]
        public void PlacementRecordsTheCampAndItsSignCarriesTheNote()
        {
            CampRecord camp = PlaceCamp();
            Assert.Equal("placed", camp.status);
            // The target id joins the location's name with its x and z: TrollCave02 at 150 40
            // gives TrollCave02_150_40.
            Assert.Equal("TrollCave02_150_40", camp.target);
            Assert.Contains("a ruined tower", camp.nearby);
            Assert.Contains("\"placed\"", File.ReadAllText(Record));
            Assert.Contains("sign at", Run("goto " + camp.x + " " + camp.z, "look"));
        }

        [Fact]
        public void UsingACampSignLearnsThePageAndOpensTheJournal()
        {
            CampRecord camp = PlaceCamp();
            // A held use must leave the journal closed; a plain use then shows the page text and
            // the nearby line and stores exactly one entry.
            Assert.DoesNotContain("== Journal ==", Run("goto " + camp.x + " " + camp.z, "use hold", "screen"));
            string read = Run("use", "screen");
            Assert.Contains("== Journal ==", read);
            Assert.Contains(camp.text, read);
            Assert.Contains(camp.nearby, read);
            // Journal files are named by world number and player name.
            string journal = Path.Combine(Config, "LostCamps", "journals", "world-" + _world + "-Tester.json");
            Assert.Single(JsonFiles.Read<Journal>(journal).entries);
        }

        [Fact]
        public void JournalKeyTogglesTheWindow()
        {
            Start();
            // The first J opens an empty journal, the second closes it again.
            Assert.Contains("No pages yet", Run("key J", "screen"));
            Assert.DoesNotContain("== Journal ==", Run("key J", "screen"));
        }

        [Fact]
        public void CleanupPreviewThenConfirmRemovesTheCamp()
        {
            CampRecord camp = PlaceCamp();
            // Standing at the camp keeps its objects loaded, and the status counts only loaded
            // objects.
            Run("goto " + camp.x + " " + camp.z);
            Set("Server", "PlacementEnabled", "false");
            Set("Maintenance", "CleanupPreview", "true");
            CampManager.ScanFromHarness();
            // The preview and the removal report the same count, after which look shows nothing
            // and both flags are written back as false.
            Assert.StartsWith("Cleanup preview: 19 loaded object(s)", CampManager.Status);
            Set("Maintenance", "CleanupConfirm", "true");
            CampManager.ScanFromHarness();
            Assert.StartsWith("Removed 19 loaded camp object(s)", CampManager.Status);
            Assert.Equal("", Run("look"));
            Assert.Contains("CleanupPreview = false", File.ReadAllText(Cfg));
            Assert.Contains("CleanupConfirm = false", File.ReadAllText(Cfg));
        }

        [Fact]
        public void ConfigEditedWhileRunningIsPickedUpAtTheNextScan()
        {
            Start();
            // With camps disabled and a scan run, J no longer opens the journal.
            Set("Camps", "Enabled", "false");
            CampManager.ScanFromHarness();
            Assert.DoesNotContain("== Journal ==", Run("key J", "screen"));
        }

        [Fact]
        public void StoryPackReloadsFromTheJournalWindow()
        {
            Start();
            Assert.Contains("Story pack reloaded", Run("key J", "click Reload story pack", "screen"));
            // A pack holding only a schema of 2 is refused, and the status says so.
            File.WriteAllText(Path.Combine(Config, "LostCamps", "lore.json"), "{ \"schema\": 2 }");
            Assert.Contains("Story pack not reloaded", Run("click Reload story pack", "screen"));
        }

        [Fact]
        public void ReloadWithMoreTargetsForgetsSpotsRefusedUnderTheOldList()
        {
            Start();
            Set("Server", "PlacementEnabled", "true");
            // Proposal 1 is blocked by building a piece there, so this scan places nothing.
            UnityEngine.Vector3 refused = CampManager.Propose(CampManager.CurrentTargets[0], 1, out _);
            Run("build " + refused.x + " " + refused.z, "goto " + refused.x + " " + refused.z);
            Assert.Equal(0, CampManager.ScanFromHarness());
            string lore = Path.Combine(Config, "LostCamps", "lore.json");
            // Adds an entry aimed at the tower at the start of the entries array; this relies on
            // the file containing the exact text "entries": [.
            File.WriteAllText(lore, File.ReadAllText(lore).Replace("\"entries\": [", "\"entries\": [\n    { \"id\": \"tower\", \"day\": 2, \"author\": \"Ulf\", \"targets\": [\"StoneTowerRuins04\"], \"text\": \"Stones.\" },"));
            Run("key J", "click Reload story pack");
            // After the reload the second target's first proposal is placed, so the refusal from
            // before the reload does not block it.
            UnityEngine.Vector3 spot = CampManager.Propose(CampManager.CurrentTargets[1], 0, out _);
            Run("goto " + spot.x + " " + spot.z);
            Assert.Equal(1, CampManager.ScanFromHarness());
        }

        [Fact]
        public void UnreadableWorldRecordStopsPlacementAndStaysUntouched()
        {
            // The corrupt record exists before Start, so the plug-in meets it on its first load;
            // this also creates the test folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Record));
            File.WriteAllText(Record, "not json");
            Start();
            Set("Server", "PlacementEnabled", "true");
            UnityEngine.Vector3 spot = CampManager.Propose(CampManager.CurrentTargets[0], 0, out _);
            Run("goto " + spot.x + " " + spot.z);
            Assert.Equal(0, CampManager.ScanFromHarness());
            Assert.Equal("World record unreadable; placement stopped", CampManager.Status);
            // The unreadable file keeps its contents and is not overwritten.
            Assert.Equal("not json", File.ReadAllText(Record));
        }
    }
}
