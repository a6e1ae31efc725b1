using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using LostCamps.Logic;
using UnityEngine;

namespace LostCamps.Camps
{
    /// <summary>
    /// Places abandoned camps near generated world locations. Placement runs on the server only.
    ///
    /// A camp is pieces already built into every Valheim install (poles, a fire pit, a bedroll,
    /// barrels, a bucket, a stone pile) plus one readable sign. Nothing terrain changing is used.
    ///
    /// Every built camp is also recorded per world, so it is never handed out twice and is
    /// still known after a server restart.
    /// </summary>
    internal static class CampManager
    {
        /// <summary>
        /// Each target gets four candidate spots. A spot is encoded as slot + variant *
        /// _targets.Count, and PlaceTick decodes it with % and /.
        /// </summary>
        internal const int Variants = 4;

        private static ManualLogSource _log;
        private static string _world = "";
        private static string _root;
        private static string _bundledLore;
        private static string _statePath = "";
        private static LorePack _pack;
        private static WorldState _state;
        private static List<Target> _targets = new List<Target>();
        private static bool _targetsBuilt;
        private static bool _placementFault;
        private static float _nextScan;

        /// <summary>
        /// An empty token means no preview is pending, and RunCleanup refuses it.
        /// </summary>
        private static string _cleanupToken = "";
        private static readonly List<GameObject> CleanupObjects = new List<GameObject>();
        private static DateTime _configStamp;
        private static float _cleanupExpires;
        /// <summary>
        /// A spot is only tried while some player stands within this horizontal distance of it.
        /// </summary>
        internal const float NearMeters = 80f;
        /// <summary>
        /// Keys already warned about. Each warning appears once per session.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        /// <summary>Count on record for this world; for the size log line. Zero if nothing is assigned or records are unreadable.</summary>
        internal static int AssignedCamps
        {
            get { return _state == null ? 0 : _state.camps.Count; }
        }

        internal static string Root
        {
            get { return _root; }
        }

        internal static LorePack Pack
        {
            get { return _pack; }
        }

        private static int _refusalsLogged;
        internal static string Status = "Starting";

        // Player buildings within this range block both placing and removing a camp.
        private const float CleanupRadius = 18f;

        internal static void Init(ManualLogSource log, string pluginDir)
        {
            _log = log;
            _root = Path.Combine(Paths.ConfigPath, "LostCamps");
            _bundledLore = Path.Combine(pluginDir, "lore.json");
            Directory.CreateDirectory(_root);
            LoadPoiRules();
            try
            {
                LoadLore();
                Status = "Ready (placement is opt-in)";
            }
            catch (Exception bad)
            {
                Status = "No story pack: " + bad.Message;
                _log.LogError("Lost Camps could not load its story pack, so no camps will be placed: " + bad.Message);
            }
        }

        internal static void LoadLore()
        {
            string target = Path.Combine(_root, "lore.json");
            // The bundled copy is used only when no lore.json exists yet, so an edited file is
            // never overwritten.
            if (!File.Exists(target))
            {
                if (!File.Exists(_bundledLore))
                    throw new FileNotFoundException("lore.json is missing next to LostCamps.dll", _bundledLore);
                File.Copy(_bundledLore, target);
            }

            LorePack pack = JsonFiles.Read<LorePack>(target);
            // Validation runs before the assignment, so a pack that fails keeps the previous pack
            // in use.
            pack.Validate();
            _pack = pack;
            // A new pack can change which locations qualify, so targets are rebuilt on the next
            // scan, and failed-slot codes, which index the old list, are dropped with it.
            _targetsBuilt = false;
            _failedSlots.Clear();
        }

        private static void WarnOnce(string key, string message)
        {
            if (Warned.Add(key)) _log.LogWarning(message);
        }

        internal static void Update()
        {
            // Turning this off also stops server scans, not just the journal.
            if (!CampSettings.Enabled.Value)
            {
                JournalWindow.Hide();
                return;
            }

            string id = CampWorld.WorldId();
            if (id != _world) SwitchWorld(id);
            // An empty id means no world is loaded.
            if (_world.Length == 0)
            {
                JournalWindow.Hide();
                return;
            }

            JournalWindow.Update(_root, _world, _log);

            // Clients only run the journal. Placement and cleanup happen on the server.
            if (!CampWorld.IsServer) return;
            if (Time.realtimeSinceStartup < _nextScan) return;
            // Clamped again here, so scans never run closer than 2 seconds or further apart than
            // 120 seconds.
            _nextScan = Time.realtimeSinceStartup + Mathf.Clamp(CampSettings.ScanIntervalSeconds.Value, 2f, 120f);
            ServerScan();
        }

        private static void SwitchWorld(string id)
        {
            _world = id;
            _state = null;
            _statePath = "";
            _targets = new List<Target>();
            _targetsBuilt = false;
            // Failed-slot codes index the old target list, so they mean nothing in a new world.
            _failedSlots.Clear();
            _placementFault = false;
            CleanupObjects.Clear();
            _cleanupToken = "";
            JournalWindow.Reset();

            // Only the server reads or writes camp records.
            if (id.Length == 0 || !CampWorld.IsServer) return;

            // Exact world id in the name, so two worlds never share a file.
            _statePath = Path.Combine(_root, "worlds", "world-" + id + ".json");
            try
            {
                // A missing file starts an empty record. An unreadable one leaves _state null,
                // which blocks placement and every save.
                _state = File.Exists(_statePath)
                    ? JsonFiles.Read<WorldState>(_statePath)
                    : new WorldState { world = id };
                _state.Validate(id);
                _log.LogInfo("World " + id + ": " + _state.camps.Count + " camp assignment(s) on record.");
            }
            catch (Exception bad)
            {
                _state = null;
                Status = "World record unreadable; placement stopped";
                _log.LogError("The camp record for this world is unreadable (" + bad.Message +
                              "). Placement is stopped; the file is left untouched: " + _statePath);
            }
        }

        private static void ServerScan()
        {
            try
            {
                MaybeReloadConfig();
                if (CampSettings.CleanupPreview.Value)
                {
                    // The flag is reset before acting, so a failing cleanup is not repeated on
                    // every scan.
                    CampSettings.CleanupPreview.Value = false;
                    // Resetting the flag writes the config. Restamping keeps the next scan from
                    // treating that write as an outside change.
                    StampConfig();
                    PrepareCleanup();
                }
                if (CampSettings.CleanupConfirm.Value)
                {
                    CampSettings.CleanupConfirm.Value = false;
                    StampConfig();
                    // Passes the current token. What matters is that placement is off and the
                    // preview is under 60 seconds old.
                    RunCleanup(_cleanupToken);
                }
            }
            catch (Exception cleanupFault)
            {
                _log.LogWarning("Cleanup: " + cleanupFault.Message);
                Status = "Cleanup: " + cleanupFault.Message;
            }

            if (!CampSettings.PlacementEnabled.Value || _state == null || _pack == null || _placementFault) return;

            try
            {
                EnsureTargets();
                // MaxCamps counts every record, including failed ones.
                if (_targets.Count == 0 || _state.camps.Count >= CampSettings.MaxCamps.Value) return;
                PlaceTick();
            }
            catch (Exception placement)
            {
                // Never retry a bad write path. Normal Valheim must keep running.
                _placementFault = true;
                // Only a world switch clears the fault, and ClearRecordsForTest does too.
                Status = "Placement stopped after an error; see the log";
                _log.LogError("Camp placement stopped for this session: " + placement);
            }
        }

        private static void EnsureTargets()
        {
            // With no locations generated yet, _targetsBuilt stays false, so this is retried next
            // scan.
            if (_targetsBuilt || _pack == null || CampWorld.LocationCount == 0) return;
            // Copied into a local so the sort key keeps the world id it started with.
            string world = _world;
            // Hashing world plus key gives an order that is fixed per world. It survives restarts,
            // and different worlds order differently.
            _targets = CampWorld.Targets(_pack).OrderBy(t => Rules.Hash(world + ":" + t.Key)).ToList();
            _targetsBuilt = true;
            _places = CampWorld.AllPlaces();
            _log.LogInfo(_targets.Count + " matching location(s) can host a camp.");
            if (_targets.Count == 0)
                _log.LogWarning("No generated location matches the story pack's targets, so no camp will be placed. Check the target ids in lore.json.");
        }

        /// <summary>
        /// Proposed spots (as slot indexes into _targets) that are near a player and not already taken,
        /// nearest first. These are judged without touching terrain; the ground checks still run on
        /// the few spots that actually get tried.
        /// </summary>
        private static List<int> NearSlots()
        {
            List<int> near = new List<int>();
            List<Vector3> players = new List<Vector3>();
            foreach (Player p in Player.GetAllPlayers())
                if (p != null) players.Add(p.transform.position);
            if (players.Count == 0) return near;
            List<KeyValuePair<float, int>> candidates = new List<KeyValuePair<float, int>>();
            for (int slot = 0; slot < _targets.Count; slot++)
            {
                Target t = _targets[slot];
                bool close = false;
                foreach (Vector3 p in players)
                    if (Rules.Distance(p.x, p.z, t.Position.x, t.Position.z) < 320.0) { close = true; break; }
                if (!close) continue;
                // Any record for the target blocks it, whatever its status.
                if (_state.camps.Any(c => c.target == t.Key)) continue;
                for (int variant = 0; variant < Variants; variant++)
                {
                    Vector3 spot = Propose(t, variant, out _);
                    float nearest = float.MaxValue;
                    foreach (Vector3 p in players)
                        nearest = Math.Min(nearest, (float)Rules.Distance(p.x, p.z, spot.x, spot.z));
                    if (nearest > NearMeters) continue;
                    // Example with 10 targets: slot 3, variant 2 encodes as 23. Then 23 % 10 = 3
                    // and 23 / 10 = 2.
                    if (_failedSlots.Contains(slot + variant * _targets.Count)) continue;
                    candidates.Add(new KeyValuePair<float, int>(nearest, slot + variant * _targets.Count));
                }
            }
            // Nearest first, and at most eight spots per tick.
            candidates.Sort((a, b) => a.Key.CompareTo(b.Key));
            for (int i = 0; i < candidates.Count && near.Count < 8; i++)
                near.Add(candidates[i].Value);
            return near;
        }

        /// <summary>
        /// Spots refused for ground or buildings are never retried until a world switch or a
        /// story pack load.
        /// </summary>
        private static readonly HashSet<int> _failedSlots = new HashSet<int>();

        private static void PlaceTick()
        {
            // Runs before anything is spawned for this tick.
            CampWorld.PreflightPrefabs();

            foreach (int encoded in NearSlots())
            {
                Target target = _targets[encoded % _targets.Count];
                int variant = (encoded / _targets.Count) % Variants;
                if (_state.camps.Any(c => c.target == target.Key)) continue;

                // A null result means the pack has no entry left for this prefab, so the target is
                // skipped.
                LoreEntry entry = Rules.Next(_pack, _state, target.Prefab, _world + ":" + target.Key);
                if (entry == null) continue;

                uint seed;
                Vector3 proposed = Propose(target, variant, out seed);
                // Spacing is checked against every record, including failed camps.
                if (_state.camps.Any(c => Rules.Distance(c.x, c.z, proposed.x, proposed.z) < CampSettings.CampSpacingMeters.Value))
                    continue;

                Vector3 ground;
                string reason = CampWorld.GroundReason(proposed, out ground);
                if (reason == null && CampWorld.PlayerConstruction(ground, CleanupRadius)) reason = "player building nearby";
                if (reason != null)
                {
                    // Only log the first few, so a busy refusal cannot flood the console.
                    if (_refusalsLogged++ < 40)
                        _log.LogInfo("Camp spot near " + target.Prefab + " skipped: " + reason + ".");
                    // Unloaded terrain is not held against the spot, so it is retried once the
                    // area loads.
                    if (reason != "terrain not loaded") _failedSlots.Add(encoded);
                    continue;
                }

                CampRecord record = new CampRecord
                {
                    id = "camp_" + Guid.NewGuid().ToString("N"),
                    pack = _pack.id,
                    entry = entry.id,
                    day = entry.day,
                    author = entry.author,
                    x = ground.x,
                    z = ground.z,
                    targetX = target.Position.x,
                    targetZ = target.Position.z,
                    target = target.Key,
                    text = Rules.Resolve(entry.text, ground.x, ground.z, target.Position.x, target.Position.z, target.Label),
                    nearby = DescribeNearby(ground, target)
                };

                // The record is saved before spawning. A crash mid-spawn still leaves the target
                // recorded, so its page is not handed out again.
                _state.camps.Add(record);
                SaveWorld();
                List<GameObject> spawned = new List<GameObject>();
                try
                {
                    // Same seed as Propose. It gives a yaw of 0 to 359 degrees and a layout kind
                    // of 0 to 2.
                    Quaternion turn = Quaternion.Euler(0f, seed % 360u, 0f);
                    foreach (Part part in Layouts.For((int)(seed % 3)))
                        spawned.Add(CampWorld.SpawnPart(part, ground, turn, record));

                    record.status = "placed";
                    SaveWorld();
                    Status = "Placed " + _state.camps.Count + " camp(s)";
                    _log.LogInfo("Placed " + record.id + " (" + record.entry + ") near " + target.Prefab);
                }
                catch (Exception)
                {
                    record.status = "failed";
                    SaveWorld();
                    // A camp is either intact or absent; never leave half of one behind.
                    foreach (GameObject obj in spawned)
                        try { CampWorld.Destroy(obj); } catch (Exception cleanup) { _log.LogError("A partial camp piece remains: " + cleanup.Message); }
                    // The rethrow reaches ServerScan, which stops placement for the session.
                    throw;
                }
                // At most one camp per tick.
                return;
            }
            // No nearby spot could host one; try again next tick.
        }

        /// <summary>Where the camp for this target and variant stands. The same on every machine.</summary>
        internal static Vector3 Propose(Target t, int variant, out uint seed)
        {
            // Depends only on world and key, so every machine gets the same spot.
            seed = Rules.Hash(_world + ":" + t.Key);
            // Degrees times pi/180 gives radians. For seed 1000, variant 0 gives 280 degrees and
            // variant 1 gives 11 degrees.
            float direction = (seed + (uint)variant * 91u) % 360u * 0.017453292f;
            // Always 100 to 199 m from the target. Seed 1000 gives 102 m for variant 0 and 139 m
            // for variant 1.
            float distance = 100f + ((seed / 360u + (uint)variant * 37u) % 100u);
            // Height stays at the target's. GroundReason finds the real ground.
            return t.Position + new Vector3(Mathf.Sin(direction) * distance, 0f,
                                            Mathf.Cos(direction) * distance);
        }

        internal static IList<Target> CurrentTargets
        {
            get { EnsureTargets(); return _targets; }
        }

        /// <summary>Runs one server scan right away and returns how many camps it added.</summary>
        internal static int ScanFromHarness()
        {
            _nextScan = 0f;
            // Counts records, so a camp that failed to spawn still counts as added.
            int before = Camps.Count;
            ServerScan();
            return Camps.Count - before;
        }

        internal static IList<CampRecord> Camps
        {
            // With no state, edits to the returned list are not kept.
            get { return _state != null ? _state.camps : new List<CampRecord>(); }
        }

        internal static bool PlacementFaulted { get { return _placementFault; } }
        internal static string CleanupTokenForTest { get { return _cleanupToken; } }

        internal static void ClearRecordsForTest()
        {
            if (_state == null) return;
            _state.camps.Clear();
            _failedSlots.Clear();
            _placementFault = false;
            SaveWorld();
        }

        private static void SaveWorld()
        {
            // Validation runs before every write.
            _state.Validate(_world);
            JsonFiles.Save(_statePath, _state);
        }

        // ----- config -----------------------------------------------------------------------------

        /// <summary>
        /// Pick up settings changed on disk while the server is running; reload only when the file
        /// has actually changed.
        /// </summary>
        private static void MaybeReloadConfig()
        {
            try
            {
                DateTime stamp = File.GetLastWriteTimeUtc(CampSettings.File.ConfigFilePath);
                // _configStamp starts at the default DateTime, so the first scan always reloads
                // once.
                if (stamp == _configStamp) return;
                _configStamp = stamp;
                CampSettings.File.Reload();
            }
            catch (Exception bad) { WarnOnce("cfg", "Could not reload the config: " + bad.Message); }
        }
        private static void StampConfig()
        {
            try { _configStamp = File.GetLastWriteTimeUtc(CampSettings.File.ConfigFilePath); }
            catch (Exception) { }
        }

        // ----- cleanup ----------------------------------------------------------------------------

        /// <summary>
        /// List the loaded camp objects that cleanup could remove, but remove nothing. Camps in
        /// unloaded areas are outside this method's reach.
        /// </summary>
        internal static void PrepareCleanup()
        {
            // The exception ends up in ServerScan, which shows it as the status.
            if (CampSettings.PlacementEnabled.Value) throw new InvalidOperationException("Turn PlacementEnabled off before cleanup.");
            CleanupObjects.Clear();
            int skipped = 0;
            // Groups every loaded networked object by owner id. Objects whose id starts with
            // "camp_" belong to a camp.
            var camps = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => CampWorld.OwnerOf(v).StartsWith("camp_", StringComparison.Ordinal))
                .GroupBy(v => CampWorld.OwnerOf(v));
            foreach (var camp in camps)
            {
                Vector3 spot = camp.First().transform.position;
                // Uses one piece's position for the whole camp. A camp near a player building is
                // left entirely.
                if (CampWorld.PlayerConstruction(spot, CleanupRadius)) { skipped++; continue; }
                CleanupObjects.AddRange(camp.Select(v => v.gameObject));
            }
            _cleanupToken = Guid.NewGuid().ToString("N").Substring(0, 8);
            // The token is valid for 60 seconds.
            _cleanupExpires = Time.realtimeSinceStartup + 60f;
            Status = "Cleanup preview: " + CleanupObjects.Count + " loaded object(s); " + skipped +
                     " camp(s) near player buildings skipped. Token " + _cleanupToken;
            _log.LogWarning(Status + ". Camps in unloaded areas are not included. No terrain or player buildings are touched.");
        }

        /// <summary>Remove only the exact objects listed by a fresh preview.</summary>
        internal static void RunCleanup(string token)
        {
            if (CampSettings.PlacementEnabled.Value || _cleanupToken.Length == 0 || token != _cleanupToken || Time.realtimeSinceStartup > _cleanupExpires)
            {
                _log.LogWarning("Cleanup needs placement off and a fresh preview token.");
                Status = "Cleanup refused: needs placement off and a fresh preview";
                return;
            }
            int removed = 0;
            foreach (GameObject obj in CleanupObjects)
            {
                // Also true for Unity objects destroyed since the preview.
                if (obj == null) continue;
                var view = obj.GetComponent<ZNetView>();
                if (view == null || !CampWorld.OwnerOf(view).StartsWith("camp_", StringComparison.Ordinal)) continue;
                // Rechecked at removal, since a player may have built nearby after the preview.
                if (CampWorld.PlayerConstruction(obj.transform.position, CleanupRadius)) continue;
                CampWorld.Destroy(obj);
                removed++;
            }
            CleanupObjects.Clear();
            // A second confirm needs a new preview.
            _cleanupToken = "";
            Status = "Removed " + removed + " loaded camp object(s). Visit other areas and repeat before uninstalling.";
            _log.LogWarning(Status);
        }

        internal static void ReloadLore()
        {
            LoadLore();
            LoadPoiRules();
            Status = "Story pack reloaded";
        }

        // ----- places near the camp ---------------------------------------------------------------

        /// <summary>What the notes may say about the surroundings. A pois.json next to lore.json wins.</summary>
        private static void LoadPoiRules()
        {
            // Defaults are set first, so a missing or bad pois.json leaves the built-in list.
            _poiRules = Pois.Defaults;
            string path = Path.Combine(_root, "pois.json");
            if (!File.Exists(path)) return;
            try
            {
                PoiPack read = JsonFiles.Read<PoiPack>(path);
                read.Validate();
                _poiRules = read.rules;
                _log.LogInfo("Using " + read.rules.Count + " place description(s) from pois.json.");
            }
            catch (Exception bad) { WarnOnce("pois", "pois.json was ignored (" + bad.Message + "); using the built-in list."); }
        }

        /// <summary>
        /// Work out what is nearby and remember it with the camp. Nothing is spawned by this; if the
        /// feature is off, the text is empty.
        /// </summary>
        internal static string DescribeNearby(Vector3 position, Target target)
        {
            if (!CampSettings.NearbyHints.Value) return "";
            // _places is filled by EnsureTargets. Before that it is empty, so nothing nearby is
            // named.
            return Pois.Describe(position.x, position.z, target.Position.x, target.Position.z,
                                 _places, _poiRules, CampSettings.NearbyRadiusMeters.Value,
                                 CampSettings.NearbyMaxKinds.Value);
        }

        internal static IList<PoiRule> PoiRules { get { return _poiRules; } }
        private static IList<PoiRule> _poiRules = Pois.Defaults;
        private static List<Place> _places = new List<Place>();
        internal static IList<Place> AllPlacesForTest
        { get { EnsureTargets(); return _places; } }
    }
}
