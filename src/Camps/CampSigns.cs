using HarmonyLib;
using LostCamps.Logic;
using UnityEngine;

namespace LostCamps.Camps
{
    /// <summary>
    /// Opens a camp note in the journal when a player uses a camp sign. Holding the use key does
    /// nothing, and the sign's own editor never opens for a camp note. Signs that are not camp
    /// notes are left to Valheim.
    /// </summary>
    internal static class CampSigns
    {
        private const int MaxPayload = 20000;

        internal static bool TryRead(Sign sign, bool hold, ref bool result)
        {
            // Returning true lets Valheim's own Interact run.
            if (!CampSettings.Enabled.Value || !JournalWindow.Ready) return true;
            ZNetView view = sign.GetComponent<ZNetView>();
            string owner = CampWorld.OwnerOf(view);
            // An empty owner id means this is not a camp sign.
            if (owner.Length == 0) return true;

            // Holding the key opens nothing, and Valheim's Interact is skipped too.
            if (hold) { result = false; return false; }
            try
            {
                string payload = CampWorld.NoteOf(view);
                // Bounded before decoding, so an oversized payload is never parsed.
                if (payload.Length == 0 || payload.Length > MaxPayload) throw new System.InvalidOperationException("Invalid note size.");
                CampRecord camp = JsonFiles.Decode<CampRecord>(payload);
                // The decoded id must match the sign's owner id, so a payload that does not belong
                // to this sign is rejected.
                if (camp == null || camp.id != owner || !camp.IsPlausible()) throw new System.InvalidOperationException("Invalid note data.");
                JournalWindow.Learn(camp, LostCampsPlugin.Log);
                JournalWindow.Open(camp);
            }
            catch (System.Exception bad) { LostCampsPlugin.Log.LogWarning("Cannot read this camp note: " + bad.Message); }
            // Also reached after a failed read, so the editor stays closed either way.
            result = true; // the sign never opens its own editor
            return false;
        }
    }

    [HarmonyPatch(typeof(Sign), nameof(Sign.Interact))]
    internal static class SignInteractPatch
    {
        /// <summary>
        /// A Harmony prefix that returns false skips Sign.Interact and uses __result.
        /// </summary>
        private static bool Prefix(Sign __instance, bool hold, ref bool __result)
        {
            return CampSigns.TryRead(__instance, hold, ref __result);
        }
    }
}
