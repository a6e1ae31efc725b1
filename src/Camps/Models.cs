using System.Collections.Generic;
using LostCamps.Logic;
using UnityEngine;

namespace LostCamps.Camps
{
    /// <summary>One world location a camp may be attached to.</summary>
    internal sealed class Target
    {
        internal string Prefab = "";
        internal string Label = "";
        internal Vector3 Position;
        /// <summary>
        /// Rounded to whole meters. For example, Prefab at (1203.6, y, -45.2) becomes
        /// "Prefab_1204_-45". Records and spot hashes use this key, so changing the format orphans
        /// existing records.
        /// </summary>
        internal string Key { get { return Prefab + "_" + Mathf.RoundToInt(Position.x) + "_" + Mathf.RoundToInt(Position.z); } }
    }

    // ----- camp layout ---------------------------------------------------------------------------

    /// <summary>
    /// The abandoned camp is assembled from pieces Valheim already ships, positioned by hand.
    /// A Valheim update can move or rename a piece, and preflight catches that before anything is built.
    /// </summary>
    internal struct Part
    {
        internal string Prefab;
        internal Vector3 Offset;
        internal float Yaw;
        internal Vector3 Lean;
        internal bool IsSign;
        internal Part(string prefab, float x, float y, float z, float yaw = 0f)
        {
            Prefab = prefab;
            Offset = new Vector3(x, y, z);
            Yaw = yaw;
            Lean = Vector3.zero;
            // Only the prefab named "sign" carries the note.
            IsSign = prefab == "sign";
        }
        /// <summary>
        /// Part is a struct, so this returns an altered copy and leaves the original unchanged.
        /// </summary>
        internal Part Leaning(float dx, float dy, float dz)
        {
            Part p = this;
            p.Lean = new Vector3(dx, dy, dz);
            return p;
        }
    }

    internal static class Layouts
    {
        /// <summary>
        /// The camp layout for this kind. Kind 1 is mirrored; kind 2 trades a barrel for a stone pile.
        /// </summary>
        internal static Part[] For(int kind)
        {
            // Kind 1 negates x on the mirrored pieces. The lean-to is symmetric, so it needs no
            // mirroring.
            float side = kind == 1 ? -1f : 1f;
            List<Part> parts = new List<Part>();
            // A lean-to: two upright poles, a sagging ridge and torn screen behind the bedroll.
            parts.Add(new Part("wood_pole2", -1.7f, -0.5f, -1.2f, 0f).Leaning(0f, 1f, 0f));
            parts.Add(new Part("wood_pole2", 1.7f, -0.5f, -1.2f, 0f).Leaning(0f, 1f, 0f));
            parts.Add(new Part("wood_pole_log_4_worn", -2f, 1.7f, -1.2f, 0f).Leaning(1f, 0f, 0f));
            // Seven logs, 0.45 m apart, run from x = -1.35 to 1.35.
            for (int i = 0; i < 7; i++)
                parts.Add(new Part("wood_pole_log", -1.35f + i * 0.45f, -0.1f, -2.5f, 0f).Leaning(0f, 1.55f, 1.3f));
            parts.Add(new Part("Morkhalla_Bedroll2", -0.4f * side, 0.05f, -1.7f, 80f));
            parts.Add(new Part("fire_pit", 0f, 0f, 1.2f, 0f));
            parts.Add(new Part("Pinetree_01_Stub", -1.5f * side, 0f, 1.9f, 0f));
            parts.Add(new Part("FirTree_Stub", 1.5f * side, 0f, 1.7f, 0f));
            parts.Add(new Part("wood_stack", 2.3f * side, 0f, -0.2f, 15f));
            parts.Add(new Part("barrell", -2.2f * side, 0f, 0.3f, 0f));
            if (kind != 2) parts.Add(new Part("barrell", -2.3f * side, 0f, -0.7f, 0f));
            parts.Add(new Part("bucket", 0.9f * side, 0f, 0.2f, 0f));
            // Only in kind 2, where side is 1, so the unmirrored x matches.
            if (kind == 2) parts.Add(new Part("stone_pile", -1.9f, 0f, 2.3f, 30f));
            parts.Add(new Part("sign", 0.3f * side, 0f, 2.9f, 180f));
            return parts.ToArray();
        }

        /// <summary>Every prefab the camp uses, for the preflight check.</summary>
        internal static string[] PrefabNames
        {
            get
            {
                HashSet<string> names = new HashSet<string>();
                // Must cover every kind For can return, 0 to 2. stone_pile appears only in kind 2.
                for (int k = 0; k < 3; k++)
                    foreach (Part part in For(k)) names.Add(part.Prefab);
                string[] list = new string[names.Count];
                names.CopyTo(list);
                return list;
            }
        }
    }
}
