using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RE9Gameplay.Character
{
    /// <summary>
    /// Maps the bones of rigs that do not follow Humanoid naming to humanoid slots by alias,
    /// normalised name and explicit config overrides.
    /// </summary>
    internal static class HumanBones
    {
        /// <summary>
        /// One entry per slot, indexed by (int)Slot. Slots never passed to Set (the spine slots)
        /// stay null, so alias matching skips them and only SpineChain, the rig path or overrides
        /// fill them.
        /// </summary>
        private static readonly string[][] Aliases = new string[(int)Slot.Count][];

        /// <summary>Helper and detail bones; matching those would take the wrong part.</summary>
        private static readonly string[] Ignore = { "twist", "roll", "helper", "_end", ".end", "nub",
            "ik", "pole", "target", "jiggle", "bust", "breast", "cloth", "hair", "eye", "jaw", "tongue",
            "finger", "thumb", "index", "middle", "ring", "pinky", "little", "weapon", "prop", "holster",
            "sheath", "adj", "sub" };

        static HumanBones()
        {
            // Left and right slots share one alias array; the side comes from Split, never from
            // the alias.
            Set(Slot.Hips, "hips", "hip", "pelvis");
            Set(Slot.Neck, "neck", "neck0", "neck01", "neck1");
            Set(Slot.Head, "head");
            string[] shoulder = { "shoulder", "clavicle", "collar", "collarbone", "clav", "armclavicle" };
            // Names compare whole after Split, so "arm" only matches a bare "arm". For example,
            // "mixamorig:LeftArm" becomes "arm" and fills the upper arm, while "LeftForeArm"
            // becomes "forearm" and fills the lower arm.
            string[] upperArm = { "upperarm", "armupper", "arm", "uparm" };
            string[] lowerArm = { "forearm", "lowerarm", "armlower", "elbow" };
            string[] hand     = { "hand", "wrist", "armhand" };
            string[] upperLeg = { "thigh", "upleg", "upperleg", "legupper", "femur" };
            // Bare "leg" is the lower leg here, as in "LeftLeg" under a "LeftUpLeg" thigh.
            string[] lowerLeg = { "shin", "calf", "knee", "leg", "lowerleg", "leglower" };
            string[] foot     = { "foot", "ankle", "legankle" };
            string[] toes     = { "toe", "toes", "toebase", "ball", "toe0", "legfoot" };
            Set(Slot.LShoulder, shoulder); Set(Slot.RShoulder, shoulder);
            Set(Slot.LUpperArm, upperArm); Set(Slot.RUpperArm, upperArm);
            Set(Slot.LLowerArm, lowerArm); Set(Slot.RLowerArm, lowerArm);
            Set(Slot.LHand, hand);         Set(Slot.RHand, hand);
            Set(Slot.LUpperLeg, upperLeg); Set(Slot.RUpperLeg, upperLeg);
            Set(Slot.LLowerLeg, lowerLeg); Set(Slot.RLowerLeg, lowerLeg);
            Set(Slot.LFoot, foot);         Set(Slot.RFoot, foot);
            Set(Slot.LToes, toes);         Set(Slot.RToes, toes);
        }

        private static void Set(Slot s, params string[] names) { Aliases[(int)s] = names; }

        /// <summary>
        /// Uses the same convention as Split: -1 left, 1 right, 0 centre.
        /// </summary>
        private static int SideOf(Slot s)
        {
            switch (s)
            {
                case Slot.LShoulder: case Slot.LUpperArm: case Slot.LLowerArm: case Slot.LHand:
                case Slot.LUpperLeg: case Slot.LLowerLeg: case Slot.LFoot: case Slot.LToes: return -1;

                case Slot.RShoulder: case Slot.RUpperArm: case Slot.RLowerArm: case Slot.RHand:
                case Slot.RUpperLeg: case Slot.RLowerLeg: case Slot.RFoot: case Slot.RToes: return 1;

                default: return 0;
            }
        }

        /// <param name="root">The imported model root the search starts from.</param>
        /// <param name="overrides">Keys are slot names, values are a node name or a path relative to the model.</param>
        /// <param name="overridePrefix">When set, only keys starting with it are used, with the prefix removed; otherwise keys containing a dot are skipped.</param>
        public static Transform[] Resolve(Transform root, IDictionary<string, string> overrides, string overridePrefix, StringBuilder log)
        {
            var map = new Transform[(int)Slot.Count];
            var all = new List<Transform>();
            Collect(root, all);

            // Overrides are exempt from every rule, escapes idiosyncratic rigs
            if (overrides != null)
            {
                foreach (var o in overrides)
                {
                    string key = o.Key;
                    if (!string.IsNullOrEmpty(overridePrefix))
                    {
                        if (!key.StartsWith(overridePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                        key = key.Substring(overridePrefix.Length);
                    }
                    else if (key.IndexOf('.') >= 0) continue;

                    Slot slot;
                    // Unknown slot names are skipped silently. Count is rejected because it is not
                    // a real slot index.
                    if (!Enum.TryParse(key, true, out slot) || slot == Slot.Count) continue;
                    // Matched by node name, case-insensitively, the first hit in breadth-first
                    // order winning; otherwise as a path below root.
                    Transform t = FindExact(all, o.Value) ?? root.Find(o.Value);
                    if (t != null) { map[(int)slot] = t; continue; }
                    if (log != null) log.AppendLine("  override " + o.Key + " = " + o.Value + ": no such bone");
                }
            }

            // A recognised rig skips alias matching, FixArmAmbiguity and SpineChain altogether.
            // Overrides already placed still win, because Fill never overwrites.
            if (!TryLethalCompanyRig(all, map))
            {
                // Collect yields breadth-first order, so when two bones fit one slot, the one
                // nearer the root is taken.
                foreach (var t in all)
                {
                    // The Ignore test runs on the whole lowercased name, namespace included,
                    // before the side is stripped.
                    string lower = t.name.ToLowerInvariant();
                    if (IsIgnored(lower)) continue;

                    int side;
                    string bare;
                    Split(lower, out side, out bare);

                    for (int i = 0; i < Aliases.Length; i++)
                    {
                        if (map[i] != null) continue;   // first match wins, keep it
                        // The side must match exactly: a bone with no side marker never fills a
                        // left or right slot, and a sided one never fills a centre slot.
                        if (Aliases[i] == null || SideOf((Slot)i) != side) continue;
                        if (!Matches(bare, Aliases[i])) continue;
                        map[i] = t;
                        // Each bone takes at most one slot: the lowest slot index whose aliases
                        // match.
                        break;
                    }
                }

                // Runs after all matching so that SpineChain sees the final hips, neck and head.
                FixArmAmbiguity(map);
                SpineChain(map);
            }

            if (log != null)
                for (int i = 0; i < (int)Slot.Count; i++)
                    log.AppendLine("  " + ((Slot)i).ToString().PadRight(11) + " "
                        + (map[i] != null ? Path(root, map[i]) : "(none)"));

            return map;
        }

        /// <summary>
        /// Rigs in Lethal Company's naming put the side in the middle of the bone name
        /// ("arm.L_upper") and number their spine bones, so they are read directly.
        /// </summary>
        private static bool TryLethalCompanyRig(List<Transform> all, Transform[] r)
        {
            Transform spine = FindExact(all, "spine");
            // Both an exact "spine" and "arm.L_upper" are required; otherwise generic matching is
            // used.
            if (spine == null || FindExact(all, "arm.L_upper") == null) return false;

            // In this naming, the bone called "spine" is the hips.
            Fill(r, Slot.Hips, spine);
            Fill(r, Slot.LShoulder, FindExact(all, "shoulder.L"));  Fill(r, Slot.RShoulder, FindExact(all, "shoulder.R"));
            Fill(r, Slot.LUpperArm, FindExact(all, "arm.L_upper")); Fill(r, Slot.RUpperArm, FindExact(all, "arm.R_upper"));
            Fill(r, Slot.LLowerArm, FindExact(all, "arm.L_lower")); Fill(r, Slot.RLowerArm, FindExact(all, "arm.R_lower"));
            Fill(r, Slot.LHand, FindExact(all, "hand.L"));          Fill(r, Slot.RHand, FindExact(all, "hand.R"));
            Fill(r, Slot.LUpperLeg, FindExact(all, "thigh.L"));     Fill(r, Slot.RUpperLeg, FindExact(all, "thigh.R"));
            Fill(r, Slot.LLowerLeg, FindExact(all, "shin.L"));      Fill(r, Slot.RLowerLeg, FindExact(all, "shin.R"));
            Fill(r, Slot.LFoot, FindExact(all, "foot.L"));          Fill(r, Slot.RFoot, FindExact(all, "foot.R"));
            Fill(r, Slot.LToes, FindExact(all, "toe.L"));           Fill(r, Slot.RToes, FindExact(all, "toe.R"));

            // Walk the "spine.*" line up from spine and split it at the bone the shoulders hang
            // from: below and including it is the torso, above it neck and head.
            var chain = new List<Transform>();
            // Follows the first "spine."-prefixed child at each level. The chain excludes "spine"
            // itself and stops at the first level without such a child.
            for (Transform t = spine;;)
            {
                Transform next = null;
                foreach (Transform c in t)
                    if (c.name.StartsWith("spine.", StringComparison.OrdinalIgnoreCase)) { next = c; break; }
                if (next == null) break;
                chain.Add(next);
                t = next;
            }

            Transform anchor = r[(int)Slot.LShoulder] ?? r[(int)Slot.LUpperArm];
            int cut = anchor != null ? chain.IndexOf(anchor.parent) : -1;
            // Without a usable shoulder parent, the last two chain bones become neck and head.
            // With an empty chain, cut is 0 and both lists end up empty.
            if (cut < 0) cut = Mathf.Max(0, chain.Count - 3);

            // Min only matters for an empty chain, where cut + 1 exceeds Count.
            var lumbar = chain.GetRange(0, Mathf.Min(chain.Count, cut + 1));
            var tail   = cut + 1 < chain.Count ? chain.GetRange(cut + 1, chain.Count - cut - 1)
                                               : new List<Transform>();

            if (lumbar.Count >= 1) Fill(r, Slot.Spine, lumbar[0]);
            // Five chain bones with the shoulder under index 2 give lumbar [0,1,2]: Spine 0, Chest
            // 1, UpperChest 2, then neck 3 and head 4.
            if (lumbar.Count >= 3) Fill(r, Slot.Chest, lumbar[lumbar.Count / 2]);
            if (lumbar.Count >= 2) Fill(r, Slot.UpperChest, lumbar[lumbar.Count - 1]);

            if (tail.Count >= 2) { Fill(r, Slot.Neck, tail[0]); Fill(r, Slot.Head, tail[1]); }
            else if (tail.Count == 1) Fill(r, Slot.Head, tail[0]);

            // Reports success even when some slots stay empty.
            return true;
        }

        private static void Fill(Transform[] r, Slot s, Transform t)
        {
            // Never overwrites, so overrides and earlier matches keep priority; a null bone leaves
            // the slot as it was.
            if (r[(int)s] == null && t != null) r[(int)s] = t;
        }

        /// <summary>
        /// When one bone ended up in both the upper and the lower arm slot of a side, it is
        /// kept as the upper arm only.
        /// </summary>
        private static void FixArmAmbiguity(Transform[] r)
        {
            // Here side is 0 for left and 1 for right, unlike the -1/1 used by Split.
            for (int side = 0; side < 2; side++)
            {
                int up = side == 0 ? (int)Slot.LUpperArm : (int)Slot.RUpperArm;
                int low = side == 0 ? (int)Slot.LLowerArm : (int)Slot.RLowerArm;
                // The alias loop gives each bone one slot only, so a shared bone here means at
                // least one of the two came from an override.
                if (r[up] != null && r[up] == r[low]) r[low] = null;   // toss the forearm slot
            }
        }

        /// <summary>
        /// Bones between the hips and the neck (or head) fill the spine slots still empty:
        /// the lowest as spine, the middle as chest, the top as upper chest.
        /// </summary>
        private static void SpineChain(Transform[] r)
        {
            Transform hips = r[(int)Slot.Hips];
            Transform anchor = r[(int)Slot.Neck] ?? r[(int)Slot.Head];
            if (hips == null || anchor == null) return;

            var chain = new List<Transform>();
            // Hips and anchor are excluded from the walk. A neck directly under the hips leaves
            // the chain empty.
            for (Transform t = anchor.parent; t != null && t != hips; t = t.parent) chain.Add(t);
            if (chain.Count == 0) return;

            // Reversed so index 0 sits next to the hips. Hips→a→b→c→d→neck gives Spine a, Chest c
            // (index 4/2), UpperChest d.
            chain.Reverse();
            Fill(r, Slot.Spine, chain[0]);
            if (chain.Count >= 3) Fill(r, Slot.Chest, chain[chain.Count / 2]);
            if (chain.Count >= 2) Fill(r, Slot.UpperChest, chain[chain.Count - 1]);
        }

        private static bool IsIgnored(string lower)
        {
            foreach (string bad in Ignore) if (lower.Contains(bad)) return true;
            return false;
        }

        /// <summary>Strips namespaces, prefixes and separators into a side and a bare name.</summary>
        internal static void Split(string lower, out int side, out string bare)
        {
            // Expects an already lowercased name; the side markers below are lowercase.
            string s = lower;
            int colon = s.LastIndexOf(':');
            // Drops a namespace such as "mixamorig:".
            if (colon >= 0) s = s.Substring(colon + 1);
            side = 0;

            // The words "left"/"right" anywhere take precedence over prefix, suffix and infix
            // markers, and every occurrence is removed.
            if (s.Contains("left")) { side = -1; s = s.Replace("left", ""); }
            else if (s.Contains("right")) { side = 1; s = s.Replace("right", ""); }
            else
            {
                string[] pl = { "l_", "l.", "l-" }, pr = { "r_", "r.", "r-" };
                if (StartsWithAny(s, pl)) { side = -1; s = s.Substring(2); }
                else if (StartsWithAny(s, pr)) { side = 1; s = s.Substring(2); }
                else if (EndsWithAny(s, "_l", ".l", "-l")) { side = -1; s = s.Substring(0, s.Length - 2); }
                else if (EndsWithAny(s, "_r", ".r", "-r")) { side = 1; s = s.Substring(0, s.Length - 2); }
                else if (s.Contains(".l_") || s.Contains("_l_")) { side = -1; s = s.Replace(".l_", "").Replace("_l_", ""); }
                else if (s.Contains(".r_") || s.Contains("_r_")) { side = 1; s = s.Replace(".r_", "").Replace("_r_", ""); }
            }

            // Letters and digits only, and drop producer prefixes
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) if (char.IsLetterOrDigit(c)) sb.Append(c);
            bare = sb.ToString();
            // Producer prefixes are stripped after separators are gone: "DEF-thigh.L" gives side
            // -1 and bare "thigh".
            if (bare.StartsWith("mixamorig")) bare = bare.Substring(9);
            if (bare.StartsWith("bip01")) bare = bare.Substring(5);
            if (bare.StartsWith("def")) bare = bare.Substring(3);
        }

        private static bool Matches(string bare, string[] aliases)
        {
            // Trailing digits are ignored as a second chance: "hand2" matches "hand".
            string noDigits = bare.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            foreach (string a in aliases)
                if (bare == a || noDigits == a) return true;
            return false;
        }

        private static bool StartsWithAny(string s, params string[] p) { foreach (string x in p) if (s.StartsWith(x)) return true; return false; }
        private static bool EndsWithAny(string s, params string[] p) { foreach (string x in p) if (s.EndsWith(x)) return true; return false; }

        private static void Collect(Transform root, List<Transform> into)
        {
            // Breadth-first and including the root itself; FindExact and the alias loop depend on
            // this order.
            var q = new Queue<Transform>();
            q.Enqueue(root);
            while (q.Count > 0)
            {
                Transform t = q.Dequeue();
                into.Add(t);
                foreach (Transform c in t) q.Enqueue(c);
            }
        }

        private static Transform FindExact(List<Transform> all, string name)
        {
            foreach (Transform t in all)
                if (string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        internal static string Path(Transform root, Transform t)
        {
            var parts = new List<string>();
            // Stops before root, so root itself gives an empty path.
            for (; t != null && t != root; t = t.parent) parts.Add(t.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// The nearest slot below the given one that has a bone, or null.
        /// </summary>
        public static Slot? ChildOf(Slot s, Transform[] map)
        {
            Slot[] below;
            switch (s)
            {
                case Slot.Hips:       below = new[] { Slot.Spine, Slot.Chest, Slot.UpperChest, Slot.Neck, Slot.Head }; break;
                case Slot.Spine:      below = new[] { Slot.Chest, Slot.UpperChest, Slot.Neck, Slot.Head }; break;
                case Slot.Chest:      below = new[] { Slot.UpperChest, Slot.Neck, Slot.Head }; break;
                case Slot.UpperChest: below = new[] { Slot.Neck, Slot.Head }; break;
                case Slot.Neck:       below = new[] { Slot.Head }; break;
                case Slot.LShoulder:  below = new[] { Slot.LUpperArm }; break;
                case Slot.RShoulder:  below = new[] { Slot.RUpperArm }; break;
                case Slot.LUpperArm:  below = new[] { Slot.LLowerArm }; break;
                case Slot.RUpperArm:  below = new[] { Slot.RLowerArm }; break;
                case Slot.LLowerArm:  below = new[] { Slot.LHand }; break;
                case Slot.RLowerArm:  below = new[] { Slot.RHand }; break;
                case Slot.LUpperLeg:  below = new[] { Slot.LLowerLeg }; break;
                case Slot.RUpperLeg:  below = new[] { Slot.RLowerLeg }; break;
                case Slot.LLowerLeg:  below = new[] { Slot.LFoot }; break;
                case Slot.RLowerLeg:  below = new[] { Slot.RFoot }; break;
                case Slot.LFoot:      below = new[] { Slot.LToes }; break;
                case Slot.RFoot:      below = new[] { Slot.RToes }; break;
                // Head, hands and toes have nothing below them.
                default: return null;
            }

            // A slot that has a chain child but is itself missing (rigs that skip levels) falls
            // through so there is something to point at.
            foreach (Slot c in below)
                if (map[(int)c] != null) return c;
            return null;
        }
    }
}
