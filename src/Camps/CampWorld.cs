using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LostCamps.Logic;
using UnityEngine;

namespace LostCamps.Camps
{
    /// <summary>
    /// The plug-in's one bridge to the game's world: which world is loaded, its locations and
    /// ground, player buildings, and the networked objects a camp is built from. Keeping the game's
    /// classes here leaves CampManager with plain decisions.
    /// </summary>
    internal static class CampWorld
    {
        /// <summary>
        /// ZDO keys. The ZDO travels to every client, so a client can tell a camp sign and read its
        /// note without the server's records.
        /// </summary>
        private const string OwnerKey = "lostcamps_owner", NoteKey = "lostcamps_note";
        /// <summary>Ground within this many metres may rise or fall at most MaxStep.</summary>
        private const float SlopeProbe = 3f, MaxStep = 1.5f;

        /// <summary>Empty while no world is loaded, which CampManager takes as "no world".</summary>
        internal static string WorldId()
        {
            if (ZNet.instance == null) return "";
            long uid = ZNet.instance.GetWorldUID();
            return uid == 0 ? "" : uid.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        internal static int LocationCount => ZoneSystem.instance == null ? 0 : ZoneSystem.instance.GetLocationList().Count;

        /// <summary>
        /// Only locations that some entry aims at; the label is what {place} says of it.
        /// </summary>
        internal static List<Target> Targets(LorePack pack)
        {
            var wanted = new HashSet<string>(pack.entries.SelectMany(e => e.targets), StringComparer.Ordinal);
            return ZoneSystem.instance.GetLocationList()
                .Where(l => wanted.Contains(l.m_location.m_prefabName))
                .Select(l => new Target { Prefab = l.m_location.m_prefabName, Position = l.m_position, Label = LabelOf(l.m_location.m_prefabName) })
                .ToList();
        }

        private static string LabelOf(string prefab)
        {
            PoiRule rule = Pois.RuleFor(CampManager.PoiRules, prefab);
            return rule != null ? rule.text : prefab;
        }

        internal static List<Place> AllPlaces() =>
            ZoneSystem.instance.GetLocationList().Select(l => new Place(l.m_location.m_prefabName, l.m_position.x, l.m_position.z)).ToList();

        /// <summary>
        /// Throws before anything is built when a game update has renamed or removed a piece.
        /// </summary>
        internal static void PreflightPrefabs()
        {
            string[] missing = Layouts.PrefabNames.Where(n => ZNetScene.instance == null || ZNetScene.instance.GetPrefab(n) == null).ToArray();
            if (missing.Length > 0) throw new InvalidOperationException("The game lacks the camp pieces " + string.Join(", ", missing) + ".");
        }

        /// <summary>
        /// Null when a camp may stand here. "terrain not loaded" must stay word for word, since
        /// CampManager retries spots by that text.
        /// </summary>
        internal static string GroundReason(Vector3 proposed, out Vector3 ground)
        {
            ground = proposed;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || !zones.IsZoneLoaded(proposed)) return "terrain not loaded";
            ground.y = zones.GetGroundHeight(proposed);
            if (ground.y < zones.m_waterLevel) return "under water";
            foreach (Vector3 step in new[] { new Vector3(SlopeProbe, 0f, 0f), new Vector3(-SlopeProbe, 0f, 0f), new Vector3(0f, 0f, SlopeProbe), new Vector3(0f, 0f, -SlopeProbe) })
                if (Math.Abs(zones.GetGroundHeight(proposed + step) - ground.y) > MaxStep) return "too steep";
            return null;
        }

        internal static bool PlayerConstruction(Vector3 position, float radius)
        {
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(position, radius, pieces);
            return pieces.Any(p => p.IsPlacedByPlayer());
        }

        /// <summary>
        /// Builds one piece of the camp and marks it with the camp id; the sign also carries the
        /// whole note, so any client can read it.
        /// </summary>
        internal static GameObject SpawnPart(Part part, Vector3 ground, Quaternion turn, CampRecord record)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(part.Prefab);
            if (prefab == null) throw new InvalidOperationException("The game lacks the camp piece " + part.Prefab + ".");
            Quaternion rotation = turn * Quaternion.Euler(0f, part.Yaw, 0f);
            if (part.Lean != Vector3.zero) rotation = rotation * Quaternion.FromToRotation(Vector3.up, part.Lean);
            GameObject obj = UnityEngine.Object.Instantiate(prefab, ground + turn * part.Offset, rotation);
            ZDO zdo = obj.GetComponent<ZNetView>().GetZDO();
            zdo.Set(OwnerKey, record.id);
            if (part.IsSign)
            {
                zdo.Set(NoteKey, JsonFiles.Encode(record));
                obj.GetComponent<Sign>().SetText("A weathered note from " + record.author);
            }
            return obj;
        }

        internal static string OwnerOf(ZNetView view) => Read(view, OwnerKey);
        internal static string NoteOf(ZNetView view) => Read(view, NoteKey);

        private static string Read(ZNetView view, string key) =>
            view == null || !view.IsValid() ? "" : view.GetZDO().GetString(key, "");

        internal static void Destroy(GameObject obj) => ZNetScene.instance.Destroy(obj);
    }
}
