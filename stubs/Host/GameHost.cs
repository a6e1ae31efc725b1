/*
 * Stand-in for the game and BepInEx's loader: builds the world that the game would have loaded
 * from a world file, starts the plug-in as the chainloader does, runs frames and carries out a
 * player's typed commands, printing what the game would show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using LostCamps;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Builds a small world from a text file and drives the plug-in through it from typed commands.
    /// The constructor reads world, lake, piece and location lines, and places pieces and locations
    /// on the ground only after every lake is read. It then registers a networked prefab for each
    /// camp piece name under an inactive root, sets up the HUD with its sleep text and the local
    /// player, adds the plug-in and runs one frame. Run moves the player, toggles sleep, uses the
    /// nearest sign within 5 metres, sends keys and clicks, or prints what is near and on screen,
    /// then runs a frame; "wait 2" instead runs frames about every 33 ms for two real seconds.
    /// Dispose destroys the plug-in before the prefabs and every remaining root object.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        /// <summary>The game's pieces that the camp layouts are built from.</summary>
        private static readonly string[] GamePieces =
        {
            "wood_pole2", "wood_pole_log", "wood_pole_log_4_worn", "Morkhalla_Bedroll2", "fire_pit", "Pinetree_01_Stub",
            "FirTree_Stub", "wood_stack", "barrell", "bucket", "stone_pile", "sign"
        };

        private readonly TextWriter _out;
        private readonly ZoneSystem _zones;
        private readonly Player _player;
        private readonly SleepText _sleepText;
        private readonly Transform _hud;
        private readonly GameObject _prefabs, _plugin;

        public GameHost(string gameDir, string worldFile, string playerName, TextWriter output)
        {
            _out = output;
            Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");

            ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
            _zones = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            var built = new List<string[]>();
            foreach (string line in File.ReadAllLines(worldFile))
            {
                string[] w = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                if (w[0] == "world") net.m_worldUID = long.Parse(w[2], CultureInfo.InvariantCulture);
                else if (w[0] == "lake") _zones.m_lakes.Add((Number(w[1]), Number(w[2]), Number(w[3])));
                else if (w[0] == "piece" || w[0] == "location") built.Add(w);
                else throw new InvalidDataException("Unknown line in the world file: " + line);
            }
            // Heights are taken once every lake is known.
            foreach (string[] w in built)
                if (w[0] == "piece") Build(w[1], Number(w[2]), Number(w[3]));
                else _zones.m_locations.Add(new LocationInstance { m_location = new ZoneLocation { m_prefabName = w[1] }, m_position = Ground(Number(w[2]), Number(w[3])) });

            // Prefabs sit under an inactive root, so they never wake and are found by no search.
            _prefabs = new GameObject("Prefabs");
            _prefabs.SetActive(false);
            ZNetScene scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            foreach (string name in GamePieces)
            {
                var prefab = new GameObject(name, name == "sign" ? new[] { typeof(ZNetView), typeof(Sign) } : new[] { typeof(ZNetView) });
                prefab.transform.SetParent(_prefabs.transform, false);
                scene.m_prefabs.Add(prefab);
            }

            var hud = new GameObject("Hud", typeof(RectTransform));
            _hud = hud.transform;
            ((RectTransform)_hud).sizeDelta = new Vector2(1920f, 1080f);
            var sleep = new GameObject("SleepText", typeof(RectTransform));
            sleep.SetActive(false);
            sleep.transform.SetParent(_hud, false);
            var area = (RectTransform)sleep.transform;
            area.anchorMin = Vector2.zero;
            area.anchorMax = Vector2.one;
            var dream = new GameObject("DreamText", typeof(RectTransform), typeof(TextMeshProUGUI));
            dream.transform.SetParent(sleep.transform, false);
            _sleepText = sleep.AddComponent<SleepText>();
            _sleepText.m_dreamField = dream.GetComponent<TextMeshProUGUI>();

            _player = new GameObject("Player").AddComponent<Player>();
            _player.m_name = playerName;
            _player.transform.position = Ground(0f, 0f);
            Player.m_localPlayer = _player;

            _plugin = new GameObject("BepInEx_Manager");
            _plugin.AddComponent<LostCampsPlugin>();
            EngineLoop.Frame();
        }

        /// <summary>Carries out one typed command; all but wait then run one frame.</summary>
        public void Run(string command)
        {
            string[] w = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            switch (w[0])
            {
                case "goto": _player.transform.position = Ground(Number(w[1]), Number(w[2])); break;
                case "wait": Wait(Number(w[1])); return;
                case "sleep":
                    _player.m_sleeping = true;
                    _sleepText.gameObject.SetActive(true);
                    EngineLoop.Frame();
                    _sleepText.ShowDreamText();
                    break;
                case "wake":
                    _sleepText.gameObject.SetActive(false);
                    _player.m_sleeping = false;
                    break;
                case "use": Use(w.Length > 1 && w[1] == "hold"); break;
                case "key": EngineLoop.Press(Enum.Parse<KeyCode>(w[1], true)); break;
                case "click": EngineLoop.Click(command.Trim().Substring(5).Trim()); break;
                case "build": Build("wood_wall", Number(w[1]), Number(w[2])); break;
                case "look": Look(); break;
                case "screen": EngineLoop.Frame(); Screen(); return;
                default: _out.WriteLine("Commands: goto X Z, wait S, sleep, wake, use [hold], key K, click LABEL, build X Z, look, screen, quit."); return;
            }
            EngineLoop.Frame();
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private Vector3 Ground(float x, float z) => new Vector3(x, _zones.GetGroundHeight(new Vector3(x, 0f, z)), z);

        private float Away(Component c) => Vector3.Distance(c.transform.position, _player.transform.position);

        private void Wait(float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end)
            {
                EngineLoop.Frame();
                Thread.Sleep(33);
            }
        }

        /// <summary>A piece that the player built: networked, and marked with its creator.</summary>
        private void Build(string prefab, float x, float z)
        {
            var go = new GameObject(prefab, typeof(ZNetView));
            go.transform.position = Ground(x, z);
            go.AddComponent<Piece>().m_creator = 1;
        }

        private void Use(bool hold)
        {
            Sign sign = UnityEngine.Object.FindObjectsByType<Sign>(FindObjectsSortMode.None).Where(s => Away(s) < 5f).OrderBy(Away).FirstOrDefault();
            if (sign == null) _out.WriteLine("There is no sign within reach.");
            else sign.Interact(_player, hold, false);
        }

        private void Look()
        {
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => Away(v) <= 30f).OrderBy(Away))
            {
                Sign sign = view.GetComponent<Sign>();
                _out.WriteLine(view.name + " at " + view.transform.position + (sign != null ? " reads \"" + sign.GetText() + "\"" : ""));
            }
        }

        /// <summary>The active HUD objects, then the text of the window(s) that the last OnGUI pass drew.</summary>
        private void Screen()
        {
            var open = new Stack<Transform>(new[] { _hud });
            while (open.Count > 0)
            {
                Transform t = open.Pop();
                if (!t.gameObject.activeInHierarchy) continue;
                for (int i = t.childCount - 1; i >= 0; i--) open.Push(t.GetChild(i));
                if (t.GetComponent<RawImage>() != null) _out.WriteLine("painting " + ((RectTransform)t).rect.size);
                TMP_Text text = t.GetComponent<TMP_Text>();
                if (text != null) _out.WriteLine(t.name + " \"" + text.text + "\" size " + text.fontSize.ToString("0.#", CultureInfo.InvariantCulture) + (text.enabled ? " shown" : " hidden"));
            }
            _out.Write(EngineLoop.LastGui);
        }

        /// <summary>Quit: the plug-in's object goes first, so its OnDestroy runs; then the world.</summary>
        public void Dispose()
        {
            UnityEngine.Object.Destroy(_plugin);
            UnityEngine.Object.Destroy(_prefabs);
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null))
                UnityEngine.Object.Destroy(t.gameObject);
        }
    }
}
