/*
 * Wraps one weapon's GLB asset and builds the prefab-like object the API clones. TryOpen returns
 * null when the model file is missing or unreadable; the registry then passes no factory, and the
 * template's model is used. Create builds a root, a grip holder carrying the entry's rotation,
 * scale and offset, and the asset inside it. It then adds PickupScale and, when the asset has no
 * muzzle node, a muzzle point. PickupScale enlarges the root once on Start, unless the root sits
 * in an equipped holder.
 */
using System;
using System.IO;
using RE9Gameplay.Assets;
using RE9Gameplay.Data;
using ResidentEvil.API;
using UnityEngine;

namespace RE9Gameplay.Weapons
{
    /// <summary>
    /// RE9's full-size asset, tucked inside a normalising "grip" holder instead of being
    /// scaled itself. The holder carries the entry's grip rotation, offset and scale.
    /// </summary>
    internal sealed class WeaponModel
    {
        private readonly WeaponEntry entry;
        private readonly GlbModel glb;

        private readonly string dataFile;
        /// <summary>
        /// Path from the root to the muzzle, handed to the API. It uses the asset's own "muzzle"
        /// node (matched case-insensitively) when one exists, and otherwise the grip/muzzle child
        /// that Create adds.
        /// </summary>
        public readonly string MuzzlePath;

        private WeaponModel(WeaponEntry entry, GlbModel glb, string dataFile)
        {
            this.entry = entry;
            this.glb = glb;
            this.dataFile = dataFile;
            string attach = glb.FindNodePath(n => n.Equals("muzzle", StringComparison.OrdinalIgnoreCase));
            MuzzlePath = attach != null ? "grip/" + glb.TopName + "/" + attach : "grip/muzzle";
        }

        public static WeaponModel TryOpen(WeaponEntry entry, string pluginDir, string dataFile)
        {
            string path = Path.Combine(pluginDir, entry.Model);
            if (!File.Exists(path))
            {
                Plugin.Log.LogInfo(entry.Key + ": no model at " + entry.Model +
                                   " yet; using the " + entry.Template + " model");
                return null;
            }
            try { return new WeaponModel(entry, GlbModel.Open(path), dataFile); }
            catch (Exception e)
            {
                Plugin.Log.LogError(entry.Key + ": could not read " + entry.Model + ": " + e.Message);
                return null;
            }
        }

        /// <summary>The object the API clones (name starts with RE9_): a root with the
        /// grip holder, the model and a muzzle point.
        /// </summary>
        public object Create()
        {
            // Reloads the grip values into the shared entry before building, so a re-equip picks
            // up edits to the data file.
            if (Plugin.Cfg.LiveGripTuning.Value) RefreshGripFromDisk();
            var root = new GameObject("RE9_" + entry.Key);
            var grip = new GameObject("grip").transform;
            grip.SetParent(root.transform, false);
            var gripRotation = Quaternion.Euler(entry.GripEuler);
            // A zero or negative scale is treated as 1.
            float gripScale = entry.GripScale <= 0f ? 1f : entry.GripScale;
            grip.localRotation = gripRotation;
            grip.localScale = Vector3.one * gripScale;
            // Places the grip so that the grip-local point GripOffset lands on the root origin.
            // For example, offset (0,0,0.1), scale 2 and no rotation give localPosition
            // (0,0,-0.2), and the scaled point 0.2 cancels it.
            grip.localPosition = -(gripRotation * (entry.GripOffset * gripScale));

            glb.Instantiate(grip);

            root.AddComponent<PickupScale>();
            // A muzzle is added only when the asset has no named muzzle node, so MuzzlePath points
            // at this child.
            if (grip.Find("muzzle") == null && MuzzlePath == "grip/muzzle")
            {
                var m = new GameObject("muzzle").transform;
                m.SetParent(grip, false);
                // An explicit MuzzleOffset from the data wins over the guessed position.
                m.localPosition = entry.MuzzleOffset ?? GuessMuzzle(grip);
            }
            return root;
        }

        /// <summary>Barrel tip: just past the most-forward mesh point (grip local).</summary>
        private static Vector3 GuessMuzzle(Transform grip)
        {
            var renderers = grip.GetComponentsInChildren<Renderer>();
            // With no renderers, a fixed default position in grip space is used.
            if (renderers.Length == 0) return new Vector3(0f, 0.03f, 0.20f);
            var b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
            // The tip is taken from the combined world-space bounds: their centre in x and y and
            // their largest z. It is then pushed 0.005 along the grip's forward direction and
            // converted back to grip-local space.
            Vector3 tip = new Vector3(b.center.x, b.center.y, b.max.z);
            return grip.InverseTransformPoint(tip
                                              + grip.TransformDirection(Vector3.forward) * 0.005f);
        }

        private void RefreshGripFromDisk()
        {
            try
            {
                foreach (WeaponEntry e in WeaponTable.Load(dataFile))
                {
                    // Only the first entry with the same key is copied. Fields are written into
                    // the entry object itself, which is also the one held in
                    // WeaponRegistry.Registered.
                    if (e.Key != entry.Key) continue;
                    entry.GripOffset = e.GripOffset;
                    entry.GripEuler = e.GripEuler;
                    entry.GripScale = e.GripScale;
                    entry.MuzzleOffset = e.MuzzleOffset;
                    break;
                }
            }
            catch (Exception e)
            {
                // On a read or parse failure, the previous grip values stay in use.
                Plugin.Log.LogWarning("Live grip tuning: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Grows the model by UnitsPerMetre once, unless its parent is an equipped holder
    /// (whose name starts with "Add-on weapon"), then removes itself.
    /// </summary>
    internal sealed class PickupScale : MonoBehaviour
    {
        internal const float UnitsPerMetre = 1.36f;

        private void Start()
        {
            var parent = transform.parent;
            bool equipped = parent != null && parent.name.StartsWith("Add-on weapon", StringComparison.Ordinal);
            // One scale-up by 1.36 for loose pickups. Objects parented under an "Add-on weapon"
            // holder keep their size.
            if (!equipped) transform.localScale = transform.localScale * UnitsPerMetre;
            // Removing the component ensures that the scale is applied only once.
            Destroy(this);
        }
    }
}
