/*
 * Puts a painting, with an optional line of text, behind the game's sleep text while the local
 * player sleeps, and also runs the per-frame camp loop. Awake binds the sleep-screen settings,
 * then the camp settings and CampManager, and applies every Harmony patch in the assembly last, so
 * the two patches at the end only fire once configuration is bound. When SleepText is enabled,
 * SleepScreens reloads the catalogues if needed, draws an ID from a persisted shuffle bag, loads
 * that image and hands it to a SleepArtView. The view owns the texture and removes itself together
 * with its sleep text. A second patch hides the game's dream text unless the text mode keeps it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LostCamps.Camps;
using UnityEngine;

namespace LostCamps
{
    [BepInPlugin(Guid, "Lost Camps", Version)]
    public class LostCampsPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.braderix.lostcamps";
        public const string Version = "0.1.2";
        /// <summary>
        /// Assigned at the start of Awake, so it is null for any code that logs before then.
        /// </summary>
        internal static ManualLogSource Log;

        private Harmony _harmony;
        // If the camp logic ever throws, it is switched off for the rest of the session.
        private bool _campsFault;

        /// <summary>
        /// Info.Location is the plugin assembly's path, so dir is its folder. That folder becomes
        /// the packed painting root and is also passed to CampManager.Init.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            string dir = Path.GetDirectoryName(Info.Location);

            // Sleep screens are purely local, so they can bind before anything else.
            SleepScreens.Bind(Config, Logger, dir);
            CampSettings.Bind(Config);
            CampManager.Init(Logger, dir);

            // The Guid doubles as the Harmony ID, so UnpatchAll(Guid) in OnDestroy removes only the
            // patches applied here.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(LostCampsPlugin).Assembly);
        }

        /// <summary>
        /// Runs CampManager.Update once per frame. After the first exception, neither this method
        /// nor OnGUI does anything more for this plugin instance.
        /// </summary>
        private void Update()
        {
            if (_campsFault) return;
            try
            {
                CampManager.Update();
            }
            catch (Exception e)
            {
                // The flag is set before hiding and logging, so the loop stays off even if either
                // of those calls throws.
                _campsFault = true;
                JournalWindow.Hide();
                Logger.LogError("Camps stopped after an error: " + e);
            }
        }

        /// <summary>
        /// Drawing is skipped on the same flag, so a fault raised in Update also stops
        /// JournalWindow.Draw.
        /// </summary>
        private void OnGUI()
        {
            if (_campsFault) return;
            JournalWindow.Draw();
        }

        /// <summary>
        /// Hides the journal, calls Parchment.Release and unpatches. The null-conditional covers a
        /// teardown that happens before Awake created the Harmony instance.
        /// </summary>
        private void OnDestroy()
        {
            JournalWindow.Hide();
            Parchment.Release();
            _harmony?.UnpatchAll(Guid);
        }
    }

    /// <summary>
    /// All state is static and lasts for the session. Bind must run before Begin, because Begin
    /// reads _fit, _fontScale and _quoteHeight directly and Once writes through _log.
    /// </summary>
    internal static class SleepScreens
    {
        /// <summary>
        /// Pairs a catalogue entry with the folder it came from, so its relative image path is
        /// always resolved against that same folder.
        /// </summary>
        private sealed class Source
        {
            public Logic.SleepEntry Entry;
            public string Root;
        }

        /// <summary>
        /// 32 × 1024 × 1024 = 33,554,432 bytes. A larger file is rejected from its length alone,
        /// before any of it is read.
        /// </summary>
        private const long MaxImageBytes = 32L * 1024 * 1024;

        /// <summary>
        /// IDs are compared ignoring case, so an override entry "Dawn" replaces a packed "dawn".
        /// Pool holds the same keys in ordinal order for the bag.
        /// </summary>
        private static readonly Dictionary<string, Source> Entries = new Dictionary<string, Source>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> Pool = new List<string>();
        private static readonly Logic.ShuffleBag Bag = new Logic.ShuffleBag(new System.Random());
        /// <summary>
        /// Keys of warnings already written. Once logs each key at most once per session, however
        /// many sleeps hit the same problem.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        /// <summary>
        /// Looked up once, when the class is first used. If that overload is not found the field is
        /// null, and Decode then reports failure for every image.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LoadImageMethod =
            typeof(ImageConversion).GetMethod("LoadImage",
                new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<SleepTextMode> _textMode;
        private static ConfigEntry<SleepArtFit> _fit;
        private static ConfigEntry<float> _fontScale;
        private static ConfigEntry<float> _quoteHeight;
        private static ManualLogSource _log;
        private static string _pluginDir;
        private static string _stateDir;
        private static bool _catalogLoaded;
        /// <summary>
        /// Last-write time of the override catalogue when the catalogue was last built, or
        /// DateTime.MinValue if that file was absent.
        /// </summary>
        private static DateTime _overrideStamp;
        private static bool _stateRestored;

        /// <summary>
        /// Set once a view has been created and cleared by End when that view is destroyed.
        /// </summary>
        internal static bool Active { get; private set; }
        /// <summary>
        /// Before Bind runs, TextMode falls back to Both and Enabled reads false, so Begin does
        /// nothing.
        /// </summary>
        internal static SleepTextMode TextMode => _textMode != null ? _textMode.Value : SleepTextMode.Both;
        internal static bool Enabled => _enabled != null && _enabled.Value;

        /// <summary>
        /// Stores the logger and both folders, then binds five options in the SleepScreens section.
        /// BepInEx clamps the two floats to their ranges, so QuoteFontScale stays within 0.5–2 and
        /// QuoteHeight within 0–0.4.
        /// </summary>
        internal static void Bind(ConfigFile c, ManualLogSource log, string pluginDir)
        {
            _log = log;
            _pluginDir = pluginDir;
            _stateDir = Path.Combine(Paths.ConfigPath, "LostCamps");
            _enabled     = c.Bind("SleepScreens", "Enabled", true,
                "Show a painting and a short line over the sleep screen. Local to you; the server and other players are unaffected. Turn off to get the plain game sleep screen back at any time.");
            _textMode    = c.Bind("SleepScreens", "TextMode", SleepTextMode.StoicQuotes,
                "StoicQuotes: the line that goes with the painting. VanillaDream: only the game's own dream text (when the night has one). Both: the line and the game's dream text. None: no text.");
            _fit         = c.Bind("SleepScreens", "ImageFit", SleepArtFit.Fit,
                "Fit shows the whole painting (bars at the sides on ultrawide screens). Cover fills the screen and may crop the edges, including the line.");
            _fontScale   = c.Bind("SleepScreens", "QuoteFontScale", 1.0f,
                new ConfigDescription("Size of the line. 1 is the default.", new AcceptableValueRange<float>(0.5f, 2f)));
            _quoteHeight = c.Bind("SleepScreens", "QuoteHeight", 0.08f,
                new ConfigDescription("How far up from the bottom of the painting the line sits, as a fraction of the painting's height.", new AcceptableValueRange<float>(0f, 0.4f)));
        }

        /// <summary>
        /// HashSet.Add returns false for a key that is already present, so a repeated key returns
        /// early without logging.
        /// </summary>
        private static void Once(string key, string message)
        {
            if (!Reported.Add(key)) return;
            _log.LogWarning("Sleep screens: " + message);
        }

        // Paintings come from the plugin's own folder and then from the config folder,
        // whose entries replace those of the same ID. Only images a catalogue names are used.
        private static string PackedRoot => Path.Combine(_pluginDir, "sleep");
        private static string OverrideRoot => Path.Combine(_stateDir, "sleep");

        // The override catalogue may change while the game runs, so its timestamp is
        // checked each time instead of reading it only once per session.
        private static void LoadCatalog()
        {
            // Only the override file's stamp is compared. An absent file yields DateTime.MinValue,
            // so creating or deleting the override catalogue also counts as a change and rebuilds
            // both sources.
            DateTime stamp = SafeStamp(Path.Combine(OverrideRoot, "sleep_screens.json"));
            if (_catalogLoaded && stamp == _overrideStamp) return;
            // The stamp is recorded before the catalogues are read, so a catalogue that fails to
            // parse is not read again until its stamp changes.
            _catalogLoaded = true;
            _overrideStamp = stamp;

            // Both collections are rebuilt from scratch. IDs dropped from a catalogue disappear,
            // and paintings that Begin removed after a failed load come back.
            Entries.Clear();
            Pool.Clear();
            AddFrom(PackedRoot);
            AddFrom(OverrideRoot);
            foreach (var kv in Entries) Pool.Add(kv.Key);

            // Sorted before use, so the shuffle sees one order whatever order the
            // directories happened to be listed in.
            Pool.Sort(StringComparer.Ordinal);
            _log.LogInfo("Sleep screens: " + Pool.Count + " usable painting(s).");
        }

        /// <summary>
        /// Any I/O error is treated like a missing file, so checking the stamp never throws into
        /// Begin.
        /// </summary>
        private static DateTime SafeStamp(string p)
        {
            try { return File.Exists(p) ? File.GetLastWriteTimeUtc(p) : DateTime.MinValue; }
            catch (Exception) { return DateTime.MinValue; }
        }

        /// <summary>
        /// A folder without a catalogue adds nothing. Each problem the parser reports is logged
        /// once, keyed by folder and text, so the same problem in both folders is logged once for
        /// each.
        /// </summary>
        private static void AddFrom(string root)
        {
            string catalogPath = Path.Combine(root, "sleep_screens.json");
            if (!File.Exists(catalogPath)) return;

            Logic.SleepCatalog cat;
            try { cat = Logic.SleepCatalog.Parse(File.ReadAllText(catalogPath)); }
            catch (Exception e) { Once("read:" + root, "could not read " + catalogPath + " (" + e.Message + ")"); return; }

            foreach (string problem in cat.Problems)
                Once("cat:" + root + problem, problem + " (" + catalogPath + ")");

            // The trailing separator keeps a sibling such as "sleep2" from passing the prefix
            // test. For a root "C:\p\sleep", the image "..\x.png" resolves to "C:\p\x.png", which
            // fails the test and is skipped.
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Later calls overwrite earlier keys, which is how the override folder wins. An
            // override entry that escapes its folder or lacks its file is skipped, so the packed
            // entry with that ID stays in place.
            foreach (Logic.SleepEntry e in cat.Entries)
            {
                string image;
                // An image path that cannot be resolved, for example because it has invalid
                // characters, is skipped without a warning.
                try { image = Path.GetFullPath(Path.Combine(root, e.Image)); }
                catch (Exception) { continue; }
                // Paths are confined to the pack folder.
                if (!image.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                    Once("esc:" + e.Id, "entry '" + e.Id + "' points outside its folder; skipped");
                else if (!File.Exists(image))
                    Once("miss:" + e.Id, "entry '" + e.Id + "' has no image file (" + e.Image + "); skipped");
                else
                    Entries[e.Id] = new Source { Entry = e, Root = root };
            }
        }

        /// <summary>
        /// Called from the OnEnable postfix. It reuses a live view, replaces a stale one, and
        /// otherwise draws and shows a painting. Any exception leaves the vanilla screen with one
        /// warning per exception type.
        /// </summary>
        internal static void Begin(SleepText st)
        {
            if (!Enabled || st == null) return;
            // Only while the local player is actually asleep.
            if (Player.m_localPlayer == null || !Player.m_localPlayer.IsSleeping()) return;
            try
            {
                // The parent is needed both to search for an existing view and to hold the new one
                // as a sibling of the sleep text.
                if (st.transform.parent == null) return;
                // Transform.Find searches only direct children by name, which is where Create puts
                // the view.
                Transform existing = st.transform.parent.Find(SleepArtView.ObjectName);
                if (existing != null)
                {
                    var v = existing.GetComponent<SleepArtView>();
                    if (v != null && v.IsFor(st)) return;     // still ours
                    // A view left from an earlier, now inactive sleep text is destroyed so that a
                    // fresh painting is drawn.
                    UnityEngine.Object.Destroy(existing.gameObject);
                }

                // Runs on every sleep, so edits to the override catalogue take effect on the next
                // sleep without a restart.
                LoadCatalog();
                if (Pool.Count == 0) { Once("empty", "no usable paintings; using the vanilla sleep screen."); return; }
                // Runs only after the pool is known to be non-empty, and then only on the first
                // such sleep of the session.
                RestoreState();

                // Up to four draws per sleep. For example, if two images are corrupt, at most
                // three draws are needed to reach a good one, and four bad draws in a row leave
                // the vanilla screen.
                for (int tries = 0; tries < 4; tries++)
                {
                    string id = Bag.Next(Pool);
                    if (id == null) return;
                    SaveState();            // record the draw before showing it
                    Texture2D tex = LoadTexture(Entries[id]);
                    // Removing the ID keeps it out of later draws until the catalogue is rebuilt.
                    // An empty pool ends the attempt at once.
                    if (tex == null) { Pool.Remove(id); if (Pool.Count == 0) return; continue; }

                    // The line is shown only for StoicQuotes and Both. VanillaDream and None show
                    // the painting without its line.
                    SleepArtView.Create(st, tex, Entries[id].Entry, _fit.Value, _fontScale.Value, _quoteHeight.Value,
                        TextMode == SleepTextMode.StoicQuotes || TextMode == SleepTextMode.Both);
                    Active = true;
                    if (_log != null) _log.LogDebug("Sleep screens: showing " + id);
                    return;
                }
            }
            catch (Exception e)
            {
                Once("begin:" + e.GetType().Name, "could not show a painting (" + e.Message + "); using the vanilla sleep screen.");
            }
        }

        // ImageConversion.LoadImage, resolved by reflection.
        private static bool Decode(Texture2D tex, byte[] bytes)
        {
            // Calls LoadImage(tex, bytes, markNonReadable: true), so the CPU-side pixel copy is
            // discarded after upload. The boxed bool result is returned as is.
            return LoadImageMethod != null && (bool)LoadImageMethod.Invoke(null, new object[] { tex, bytes, true });
        }

        /// <summary>
        /// Called only from SleepArtView.OnDestroy, so Active follows the lifetime of the view.
        /// </summary>
        internal static void End()
        {
            Active = false;
        }

        private static Texture2D LoadTexture(Source s)
        {
            // Resolved the same way AddFrom checked it, from the entry's root and relative image
            // path.
            string path = Path.GetFullPath(Path.Combine(s.Root, s.Entry.Image));
            Texture2D tex = null;
            try
            {
                var fi = new FileInfo(path);
                // FileInfo.Length throws if the file has been deleted since the catalogue was
                // read. That exception is caught below and logged as a load failure.
                if (fi.Length > MaxImageBytes) { Once("big:" + s.Entry.Id, "'" + s.Entry.Id + "' is larger than 32 MB; skipped"); return null; }
                // The 2×2 size is a placeholder, because LoadImage resizes the texture to the
                // decoded image. Clamp avoids edge bleed when the image is scaled.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.name = "DAL_Sleep_" + s.Entry.Id;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                if (!Decode(tex, File.ReadAllBytes(path)))
                {
                    // Release the texture; nothing else will.
                    UnityEngine.Object.Destroy(tex);
                    Once("img:" + s.Entry.Id, "'" + s.Entry.Id + "' could not be decoded; skipped");
                    return null;
                }
                // On success the caller owns the texture. SleepArtView destroys it in OnDestroy.
                return tex;
            }
            catch (Exception e) { if (tex != null) UnityEngine.Object.Destroy(tex); Once("load:" + s.Entry.Id, "'" + s.Entry.Id + "' could not be loaded (" + e.Message + "); skipped"); return null; }
        }

        private static string StatePath => Path.Combine(_stateDir, "sleep-state.txt");

        // Restored once per session. Corrupt or absent state simply starts a fresh rotation.
        private static void RestoreState()
        {
            if (_stateRestored) return;
            _stateRestored = true;
            // A missing file is passed to Bag.Restore as an empty string. Any exception resets the
            // bag instead, so the rotation starts over.
            try { Bag.Restore(File.Exists(StatePath) ? File.ReadAllText(StatePath) : ""); }
            catch (Exception) { Bag.Reset(); }
        }

        private static void SaveState()
        {
            // Runs before every display and creates the config subfolder on first use. A failure
            // is warned about once and does not stop the painting from showing.
            try { Directory.CreateDirectory(_stateDir); File.WriteAllText(StatePath, Bag.Serialize()); }
            catch (Exception e) { Once("state", "could not save the rotation (" + e.Message + ")"); }
        }

        /// <summary>
        /// True when the feature is off or the mode includes the game's text. StoicQuotes and None
        /// therefore hide the dream field.
        /// </summary>
        internal static bool KeepVanillaDream => !Enabled || TextMode == SleepTextMode.VanillaDream || TextMode == SleepTextMode.Both;
    }

    // Shows a painting, and optionally its line, behind the game's sleep text. Everything
    // is laid out from the root's rect, and the image is never stretched: it fits whole by
    // default, or fills and crops if the player asked.
    internal sealed class SleepArtView : MonoBehaviour
    {
        /// <summary>
        /// Shared with Begin, which finds an existing view by this name under the sleep text's
        /// parent.
        /// </summary>
        internal const string ObjectName = "DAL_SleepArt";

        private RectTransform _root, _art, _quote, _shadow;
        private TMPro.TextMeshProUGUI _quoteText, _shadowText;
        private Texture2D _tex;
        private SleepArtFit _fit;
        private float _scale, _height;
        /// <summary>
        /// Root size at the last layout. LateUpdate lays out again only when the size differs, for
        /// example after a resolution change.
        /// </summary>
        private Vector2 _lastSize;
        /// <summary>
        /// The sleep text this view was made for. Both IsFor and LateUpdate compare against it.
        /// </summary>
        private SleepText _owner;

        /// <summary>
        /// Builds the view, places it behind the sleep text, takes ownership of tex and lays it out
        /// at once. Line and shadow are created only when showQuote is set and the entry has a
        /// non-empty Quote.
        /// </summary>
        internal static void Create(SleepText st, Texture2D tex, Logic.SleepEntry entry,
            SleepArtFit fit, float fontScale, float quoteHeight, bool showQuote)
        {
            var go = new GameObject(ObjectName, typeof(RectTransform));
            go.transform.SetParent(st.transform.parent, false);
            // Taking the sleep text's sibling index pushes the sleep text one place later, so the
            // sleep text draws on top of the painting.
            go.transform.SetSiblingIndex(st.transform.GetSiblingIndex());
            var v = go.AddComponent<SleepArtView>();
            v._owner = st;
            v._tex = tex;
            v._fit = fit;
            v._scale = fontScale;
            v._height = quoteHeight;
            v._root = (RectTransform)go.transform;
            // The anchors span the whole parent and the offsets are zero, so the root rect always
            // matches the parent's size.
            v._root.anchorMin = Vector2.zero;
            v._root.anchorMax = Vector2.one;
            v._root.offsetMin = v._root.offsetMax = Vector2.zero;

            GameObject artGo = new GameObject("Art", typeof(RectTransform), typeof(UnityEngine.UI.RawImage));
            artGo.transform.SetParent(go.transform, false);
            v._art = (RectTransform)artGo.transform;
            var raw = artGo.GetComponent<UnityEngine.UI.RawImage>();
            raw.texture = tex;
            // Neither the image nor the text takes raycasts, so the view never blocks clicks meant
            // for the game's UI.
            raw.raycastTarget = false;

            if (showQuote && !string.IsNullOrEmpty(entry.Quote))
            {
                // The game's own dream font, or the TMP default when there is none.
                var font = st.m_dreamField != null ? st.m_dreamField.font : null;
                // The shadow is created first so that, as the earlier sibling, it draws beneath
                // the coloured line.
                v._shadowText = MakeText(go.transform, "QuoteShadow", entry.Quote, font,
                    new Color(0f, 0f, 0f, 0.7f));
                v._quoteText = MakeText(go.transform, "Quote", entry.Quote, font,
                    new Color(1f, 0.96f, 0.86f, 1f));
                v._shadow = v._shadowText.rectTransform;
                v._quote = v._quoteText.rectTransform;
            }
            // If the parent has no size yet, Layout returns early, and LateUpdate finishes the
            // layout once a size appears.
            v.Layout();
        }

        private static TMPro.TextMeshProUGUI MakeText(Transform parent, string name, string text,
            TMPro.TMP_FontAsset font, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<TMPro.TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.text = text;
            t.color = color;
            t.raycastTarget = false;
            t.alignment = TMPro.TextAlignmentOptions.Center;
            t.textWrappingMode = TMPro.TextWrappingModes.Normal;
            // Auto-sizing works between the fontSizeMin and fontSizeMax that Place sets, and
            // Ellipsis cuts off text that still does not fit.
            t.enableAutoSizing = true;
            t.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            return t;
        }

        // True while this view belongs to the given sleep text and that text is still active.
        internal bool IsFor(SleepText st) => _owner == st && st != null && st.gameObject.activeInHierarchy;

        private void LateUpdate()
        {
            // Goes away together with its sleep text.
            if (_owner == null || !_owner.gameObject.activeInHierarchy) { Destroy(gameObject); return; }
            // A size that is still below one pixel is recorded but not laid out. The next real
            // size differs from it and triggers Layout.
            if (_root.rect.size != _lastSize) Layout();
        }

        private void Layout()
        {
            Vector2 s = _root.rect.size;
            _lastSize = s;
            // Guards against a divide by zero in the aspect and the ratio below.
            if (s.x < 1 || s.y < 1 || _tex == null) return;

            float aspect = (float)_tex.width / _tex.height;
            float w, h;
            // The == operators group left to right, so height is filled when Fit meets a wider
            // screen or Cover meets a narrower one. A 1600×1200 image (aspect 1.333) on 1920×1080
            // (ratio 1.778) gives 1440×1080 with Fit, and 1920×1440 cropped top and bottom with
            // Cover.
            if (_fit == SleepArtFit.Fit == (s.x / s.y >= aspect)) { h = s.y; w = h * aspect; }
            else                                                  { w = s.x; h = w / aspect; }
            // Fit never crops the sides.
            if (_fit == SleepArtFit.Fit && w > s.x) { w = s.x; h = w / aspect; }

            _art.anchorMin = _art.anchorMax = _art.pivot = new Vector2(0.5f, 0.5f);
            _art.sizeDelta = new Vector2(w, h);
            _art.anchoredPosition = Vector2.zero;

            if (_quote == null) return;
            float boxHeight = h * 0.13f;
            // The line takes 74% of the art's width but never more than 92% of the screen, which
            // matters under Cover when the art is wider than the screen.
            float lineWidth = Mathf.Min(w * 0.74f, s.x * 0.92f);
            // Coordinates are measured from the centre, so -h/2 is the art's bottom edge.
            float bottom = -h / 2f + h * _height;         // within the art's rectangle
            float clearBottom = -s.y / 2f + s.y * 0.03f;  // never under a crop or a bar
            // With Cover at h = 1440, s.y = 1080 and a height of 0.08: bottom = -720 + 115.2 =
            // -604.8 and clearBottom = -540 + 32.4 = -507.6, so the line is raised to -507.6 to
            // stay on screen.
            bottom = Mathf.Max(bottom, clearBottom);
            // A height of 1080 at scale 1 gives 43.2. Results are clamped to 12–90 so very small
            // or very large art still gets readable text.
            float size = Mathf.Clamp(h * 0.04f * _scale, 12f, 90f);

            Place(_quote, _quoteText, lineWidth, boxHeight, bottom, size, Vector2.zero);
            // The shadow is offset 6% of the font size to the right and down, about 2.6 units at
            // size 43.2.
            Place(_shadow, _shadowText, lineWidth, boxHeight, bottom, size,
                new Vector2(size * 0.06f, -size * 0.06f));
        }

        private static void Place(RectTransform rt, TMPro.TextMeshProUGUI t,
            float w, float h, float bottom, float size, Vector2 offset)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // The bottom-centre pivot makes anchoredPosition.y the bottom edge of the text box.
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(0f, bottom) + offset;
            t.fontSizeMax = size;
            // Auto-sizing may shrink the text to 55% of the size before the ellipsis is used.
            t.fontSizeMin = size * 0.55f;
            t.fontSize = size;
        }

        /// <summary>
        /// Disabling the view, for example along with its parent, destroys it rather than leaving a
        /// hidden copy behind.
        /// </summary>
        private void OnDisable() => Destroy(gameObject);
        private void OnDestroy()
        {
            // Clears SleepScreens.Active and frees the texture this view took ownership of in
            // Create.
            SleepScreens.End();
            if (_tex != null) { Destroy(_tex); _tex = null; }
        }
    }

    // Puts a painting up when the sleep screen comes up.
    [HarmonyPatch(typeof(SleepText), "OnEnable")]
    internal static class SleepTextOnEnable
    {
        private static void Postfix(SleepText __instance)
        {
            // A postfix, so it runs after the game's own OnEnable has finished.
            SleepScreens.Begin(__instance);
        }
    }

    [HarmonyPatch(typeof(SleepText), "ShowDreamText")]
    internal static class SleepTextShowDream
    {
        // Hides the game's own dream text unless the chosen mode keeps it.
        private static void Postfix(SleepText __instance)
        {
            // A postfix, so it overrides whatever the game's ShowDreamText just did with the
            // field. The field is disabled rather than cleared, so its text is left unchanged.
            if (!SleepScreens.KeepVanillaDream && __instance != null && __instance.m_dreamField != null)
                __instance.m_dreamField.enabled = false;
        }
    }
}
