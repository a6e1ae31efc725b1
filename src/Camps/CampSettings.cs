/*
 * Declares the plugin's config entries and binds them to one BepInEx config file, under Camps,
 * Server and Maintenance sections. Bind must run before anything reads an entry, because each
 * field stays null until then. File is kept so the camp manager can compare the file's write time
 * on each server scan and reload it while running.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace LostCamps.Camps
{
    internal static class CampSettings
    {
        internal static ConfigFile File;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> PlacementEnabled;
        /// <summary>
        /// Both act as one-shot triggers: the server scan sets each back to false when it finds it
        /// true, then restamps the write time so its own save is not taken as an outside edit.
        /// </summary>
        internal static ConfigEntry<bool> CleanupPreview, CleanupConfirm;
        internal static ConfigEntry<bool> NearbyHints;
        internal static ConfigEntry<int> MaxCamps, NearbyMaxKinds;
        internal static ConfigEntry<float> ScanIntervalSeconds, CampSpacingMeters, NearbyRadiusMeters;
        internal static ConfigEntry<KeyboardShortcut> JournalKey;

        internal static void Bind(ConfigFile c)
        {
            File = c;
            Enabled = c.Bind("Camps", "Enabled", true,
                "Turn the camp notes and the journal on or off for you. Does not remove camps that already exist.");
            JournalKey = c.Bind("Camps", "JournalKey", new KeyboardShortcut(KeyCode.J),
                "Opens the journal of camp notes you have read. (F7 to F10 are taken by Safety Net and DAL Compass.)");

            PlacementEnabled = c.Bind("Server", "PlacementEnabled", false,
                "Server or host only. Lets this world gain new abandoned camps near real dungeon entrances. " +
                "Off by default: try it in a disposable world first. No terrain is changed.");
            // Compared with every record in the world file, failed ones included, so placement
            // stops for good once that count is reached.
            MaxCamps = c.Bind("Server", "MaxCamps", 12,
                new ConfigDescription("Most camps this world will ever be given. Camps that failed or were removed still count, so a page is never handed out twice.",
                    new AcceptableValueRange<int>(1, 1000)));
            // The scan scheduler clamps this again to 2–120 seconds, so a hand-edited value
            // outside the range still cannot speed up scans.
            ScanIntervalSeconds = c.Bind("Server", "ScanIntervalSeconds", 10f,
                new ConfigDescription("How often the server tries to place one camp. Each try checks at most eight spots.",
                    new AcceptableValueRange<float>(2f, 120f)));
            // Measured on the horizontal plane from each recorded camp's saved position before a
            // spot's ground is checked.
            CampSpacingMeters = c.Bind("Server", "CampSpacingMeters", 500f,
                new ConfigDescription("Minimum distance between two camps.",
                    new AcceptableValueRange<float>(100f, 3000f)));

            NearbyHints = c.Bind("Server", "NearbyPlaceHints", true,
                "Each note also says, in general terms, what other places lie near its camp (for example a troll cave to the west). " +
                "Worked out when the camp is placed, then saved with it.");
            NearbyRadiusMeters = c.Bind("Server", "NearbyRadiusMeters", 700f,
                new ConfigDescription("How far from a camp a place can be and still be mentioned.",
                    new AcceptableValueRange<float>(200f, 2000f)));
            NearbyMaxKinds = c.Bind("Server", "NearbyMaxKinds", 3,
                new ConfigDescription("Most different kinds of place a note will mention.",
                    new AcceptableValueRange<int>(1, 5)));

            CleanupPreview = c.Bind("Maintenance", "CleanupPreview", false,
                "Set true to list the loaded camp objects that cleanup could remove (placement must be off). Nothing is removed. Resets itself.");
            // Honored only while placement is off and the preview token is set and under 60
            // seconds old; otherwise cleanup is refused, and the flag still resets.
            CleanupConfirm = c.Bind("Maintenance", "CleanupConfirm", false,
                "Within 60 seconds of a preview, set true to remove exactly those loaded objects. Camps near player buildings are skipped. Resets itself.");
        }
    }
}
