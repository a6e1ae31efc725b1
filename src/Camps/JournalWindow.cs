using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using LostCamps.Logic;
using UnityEngine;

namespace LostCamps.Camps
{
    /// <summary>
    /// The character's journal of camp notes and the window that shows it. One journal file per
    /// world and character, so a character's pages in one world never appear in another.
    /// </summary>
    internal static class JournalWindow
    {
        private const int WindowId = 0x4C43;
        private static Journal _journal;
        /// <summary>World and character of the journal last loaded, or tried; null before any.</summary>
        private static string _loadedFor;
        private static string _path, _world, _character;
        private static bool _open;
        /// <summary>The chosen page as pack:entry, which stays the same across reloads of the file.</summary>
        private static string _page;
        private static Vector2 _scroll;
        private static Rect _rect = new Rect(Screen.width / 2f - 320f, Screen.height / 2f - 260f, 640f, 520f);
        private static GUIStyle _style;

        /// <summary>
        /// CampSigns leaves the sign to the game while this is false, so an unreadable journal is
        /// never overwritten by a new page.
        /// </summary>
        internal static bool Ready => _journal != null;

        internal static void Update(string root, string world, ManualLogSource log)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            string character = player.GetPlayerName();
            if (_loadedFor != world + "/" + character) Load(root, world, character, log);
            if (CampSettings.JournalKey.Value.IsDown())
            {
                if (_open) Hide();
                else _open = Ready;
            }
        }

        /// <summary>
        /// Tried once per world and character, so an unreadable file is logged once and left as it is.
        /// </summary>
        private static void Load(string root, string world, string character, ManualLogSource log)
        {
            Reset();
            _loadedFor = world + "/" + character;
            _world = world;
            _character = character;
            string name = string.Concat(character.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            _path = Path.Combine(root, "journals", "world-" + world + "-" + name + ".json");
            if (!File.Exists(_path))
            {
                _journal = new Journal { world = world, character = character };
                return;
            }
            try
            {
                Journal read = JsonFiles.Read<Journal>(_path);
                read.Validate(world, character);
                _journal = read;
            }
            catch (Exception bad)
            {
                log.LogError("The journal of " + character + " is unreadable (" + bad.Message + "), so no pages are added to it; the file is left untouched: " + _path);
            }
        }

        internal static void Learn(CampRecord camp, ManualLogSource log)
        {
            if (_journal == null || !_journal.Learn(camp)) return;
            _journal.Validate(_world, _character);
            JsonFiles.Save(_path, _journal);
            log.LogInfo(_character + " learned the note of day " + camp.day + " by " + camp.author + ".");
        }

        internal static void Open(CampRecord camp)
        {
            _page = PageOf(camp);
            _open = Ready;
        }

        private static string PageOf(CampRecord c) => c.pack + ":" + c.entry;

        internal static void Hide()
        {
            _open = false;
        }

        internal static void Reset()
        {
            _journal = null;
            _loadedFor = null;
            _page = null;
            Hide();
        }

        internal static void Draw()
        {
            if (!_open || _journal == null) return;
            // The style is made again once Parchment.Release has destroyed its texture.
            if (_style == null || _style.normal.background == null)
            {
                _style = new GUIStyle { wordWrap = true };
                _style.normal.background = Parchment.Texture;
            }
            _rect = GUILayout.Window(WindowId, _rect, DrawPages, "Journal", _style);
        }

        private static void DrawPages(int id)
        {
            var pages = _journal.Ordered();
            CampRecord shown = pages.FirstOrDefault(c => PageOf(c) == _page) ?? pages.FirstOrDefault();
            _scroll = GUILayout.BeginScrollView(_scroll);
            foreach (CampRecord c in pages)
                if (GUILayout.Button("Day " + c.day + ", " + c.author)) _page = PageOf(c);
            if (shown == null) GUILayout.Label("No pages yet. Read the signs at abandoned camps.");
            else
            {
                GUILayout.Label(shown.text);
                if (!string.IsNullOrEmpty(shown.nearby)) GUILayout.Label(shown.nearby);
            }
            GUILayout.EndScrollView();
            if (GUILayout.Button("Close")) Hide();
            GUILayout.Label(CampManager.Status);
            if (CampWorld.IsServer && GUILayout.Button("Reload story pack"))
            {
                try { CampManager.ReloadLore(); }
                catch (Exception bad) { CampManager.Status = "Story pack not reloaded: " + bad.Message; }
            }
        }
    }
}
