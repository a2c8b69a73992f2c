/*
 * Builds a reference rig through a character builder that is looked up by type name, then maps and
 * refines that rig's bones into slots. Resolve looks up three types, two fields, a static field
 * and one method a single time, and caches whether any lookup failed. Create depends on Resolve
 * and returns null when a lookup failed, when no entry matches, or when the build throws. Bones
 * reads transforms named bone_<id> from a built rig into a slot-indexed array through BoneIds.
 * Refine then adjusts that array's limb slots in place against a second slot array's segment
 * lengths and returns a text report.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ResidentEvil.API;
using UnityEngine;

namespace RE9Gameplay.Character
{
    // RE4Gameplay's rig, for suits that do not come with one.
    internal static class Re4Source
    {
        /// <summary>
        /// Maps each slot to the number N in a rig transform named bone_N. A slot that is missing
        /// from this table stays null in every array that Bones returns.
        /// </summary>
        public static readonly Dictionary<Slot, int> BoneIds = new Dictionary<Slot, int>
        {
            [Slot.Hips] = 0, [Slot.Spine] = 1, [Slot.Chest] = 2, [Slot.Neck] = 3, [Slot.Head] = 4,
            [Slot.RUpperArm] = 7, [Slot.RLowerArm] = 8, [Slot.RHand] = 10,
            [Slot.LUpperArm] = 13, [Slot.LLowerArm] = 14, [Slot.LHand] = 16,
            [Slot.RUpperLeg] = 18, [Slot.RLowerLeg] = 19, [Slot.RFoot] = 20,
            [Slot.LUpperLeg] = 22, [Slot.LLowerLeg] = 23, [Slot.LFoot] = 24,
        };

        /// <summary>
        /// resolved is set on the first Resolve call whether or not the lookup succeeds, so a
        /// failed lookup is neither retried nor logged again; broken records that failure.
        /// </summary>
        private static bool resolved, broken;
        /// <summary>
        /// Filled by Resolve. Create reads these handles only after Resolve has returned true, so
        /// it never uses a null one.
        /// </summary>
        private static System.Reflection.FieldInfo allField, addonField, referenceField;
        private static System.Reflection.MethodInfo characterMethod;

        /// <summary>
        /// Returns the built rig for the entry whose Addon definition has this id, or null. The
        /// matching entry is not built itself: its ReferenceKind is read as an index into the same
        /// All array, and the entry found there is built only if it has no Addon of its own.
        /// Example: with 5 entries in All, a match whose ReferenceKind is 2 builds All[2], while a
        /// ReferenceKind of 5 or -1 ends the search with nothing chosen.
        /// </summary>
        public static GameObject Create(string characterId)
        {
            if (!Resolve())
                return null;
            try
            {
                // All is a static field, hence the null target; a value that is not an array gives
                // null.
                var all = allField.GetValue(null) as Array;
                if (all == null)
                    return null;
                object other = null;
                foreach (var c in all)
                {
                    if (c == null)
                        continue;
                    var addon = addonField.GetValue(c) as CharacterDefinition;
                    if (addon == null || addon.Id != characterId)
                        continue;
                    var kind = (int)referenceField.GetValue(c);
                    if (kind < 0 || kind >= all.Length)
                        break;
                    other = all.GetValue(kind);
                    break;
                }
                return other != null && addonField.GetValue(other) == null
                    ? characterMethod.Invoke(null, new object[] { other }) as GameObject : null;
            }
            catch (Exception ex)
            {
                // Reflection's Invoke wraps an exception thrown by the target in an outer
                // exception, so the inner message is logged when there is one.
                Plugin.Log.LogWarning($"Could not build the RE4 rig for {characterId}: {(ex.InnerException ?? ex).Message}");
                return null;
            }
        }

        /// <summary>
        /// Each type and member is looked up by name once per process. The method is matched on a
        /// single PlayableCharacter parameter. If any lookup fails, broken stays set for good.
        /// </summary>
        private static bool Resolve()
        {
            if (resolved)
                return !broken;
            resolved = true;
            var charactersType = AccessTools.TypeByName("RE4Company.PlayableCharacters");
            var characterType = AccessTools.TypeByName("RE4Company.PlayableCharacter");
            var assetsType = AccessTools.TypeByName("RE4Company.Assets");
            allField = charactersType != null ? AccessTools.Field(charactersType, "All") : null;
            addonField = characterType != null ? AccessTools.Field(characterType, "Addon") : null;
            referenceField = characterType != null ? AccessTools.Field(characterType, "ReferenceKind") : null;
            characterMethod = assetsType != null && characterType != null
                ? AccessTools.Method(assetsType, "Character", new[] { characterType }) : null;
            broken = allField == null || addonField == null || referenceField == null || characterMethod == null;
            if (broken)
                Plugin.Log.LogWarning("RE4Gameplay's character builder was not found; RE9 suits will copy Lethal Company's animations instead of RE4's.");
            return !broken;
        }

        // RE4's bones by id, wherever the hierarchy put them.
        public static Transform[] Bones(Transform re4)
        {
            // The first transform found for each id wins. GetComponentsInChildren includes
            // inactive objects and the root itself. A name whose part after bone_ is not an
            // integer, such as bone_x, is skipped.
            var byId = new Dictionary<int, Transform>();
            foreach (var transform in re4.GetComponentsInChildren<Transform>(true))
            {
                if (!transform.name.StartsWith("bone_", StringComparison.Ordinal) ||
                    !int.TryParse(transform.name.Substring(5), out var id) || byId.ContainsKey(id))
                    continue;
                byId[id] = transform;
            }
            // Indexed by slot, like the slot arrays the rebinder loops over.
            var bones = new Transform[(int)Slot.Count];
            // Example: a transform named bone_13 lands in bones[(int)Slot.LUpperArm]. A slot whose
            // id has no transform stays null.
            foreach (var pair in BoneIds)
                if (byId.TryGetValue(pair.Value, out var bone))
                    bones[(int)pair.Key] = bone;
            return bones;
        }

        // Each limb's upper and lower slots are rebound to the RE4 bones above the end joint whose
        // spacing best matches the suit's segment lengths. Returns a report of what was chosen.
        public static string Refine(Transform[] re4, Transform[] leo)
        {
            // Each call writes into re4 in place and appends its report text, arms first and then
            // legs.
            var report = new System.Text.StringBuilder();
            RefineChain(re4, leo, Slot.RUpperArm, Slot.RLowerArm, Slot.RHand, "right arm", report);
            RefineChain(re4, leo, Slot.LUpperArm, Slot.LLowerArm, Slot.LHand, "left arm", report);
            RefineChain(re4, leo, Slot.RUpperLeg, Slot.RLowerLeg, Slot.RFoot, "right leg", report);
            RefineChain(re4, leo, Slot.LUpperLeg, Slot.LLowerLeg, Slot.LFoot, "left leg", report);
            return report.ToString();
        }

        /// <summary>
        /// Skips the limb when the end bone or any of the three leo slots is null, or when either
        /// leo segment is shorter than 0.0001. wantUpper holds the leo lower-to-end length and
        /// wantLower holds the upper-to-lower length, and the search below uses them in that sense.
        /// </summary>
        private static void RefineChain(Transform[] re4, Transform[] leo, Slot upper, Slot lower, Slot end,
            string label, System.Text.StringBuilder report)
        {
            var hand = re4[(int)end];
            var upperBone = leo[(int)upper];
            var elbow = leo[(int)lower];
            var wrist = leo[(int)end];
            if (hand == null || upperBone == null || elbow == null || wrist == null)
                return;
            var wantUpper = Vector3.Distance(elbow.position, wrist.position);
            var wantLower = Vector3.Distance(upperBone.position, elbow.position);
            if (wantUpper < 0.0001f || wantLower < 0.0001f)
                return;
            // The walk up from the end joint stops at the trunk.
            var stop = new HashSet<Transform>();
            foreach (var slot in new[] { Slot.Hips, Slot.Spine, Slot.Chest, Slot.Neck })
                if (re4[(int)slot] != null)
                    stop.Add(re4[(int)slot]);
            var chain = new List<Transform>();
            // Ancestors not named bone_ are passed over but still climbed. The walk also stops
            // after 8 bone_ ancestors or at the hierarchy top. chain[0] is nearest the end joint,
            // so a larger index lies further up.
            for (var parent = hand.parent; parent != null && !stop.Contains(parent) && chain.Count < 8; parent = parent.parent)
                if (parent.name.StartsWith("bone_", StringComparison.Ordinal))
                    chain.Add(parent);
            report.Append(label).Append(": ");
            foreach (var node in chain)
                report.Append(node.name).Append(' ');
            // Two bones are the fewest that can fill both slots, because the upper bone must sit
            // above the lower one.
            if (chain.Count < 2)
            {
                report.Append("(kept) ");
                return;
            }
            // The lower length picks the elbow; the upper picks the shoulder among what remains.
            var lowerAt = 0;
            var best = float.MaxValue;
            // The last chain entry is left out so that at least one bone remains above the chosen
            // lower bone. Example: chain distances to the end of 0.12, 0.27 and 0.55 with
            // wantUpper at 0.25 pick index 1.
            for (var i = 0; i < chain.Count - 1; i++)
            {
                var error = Mathf.Abs(Vector3.Distance(chain[i].position, hand.position) - wantUpper);
                if (error < best)
                {
                    best = error;
                    lowerAt = i;
                }
            }
            var upperAt = lowerAt + 1;
            best = float.MaxValue;
            // Only bones above lowerAt are scored, by their distance to the chosen lower bone.
            for (var i = lowerAt + 1; i < chain.Count; i++)
            {
                var error = Mathf.Abs(Vector3.Distance(chain[i].position, chain[lowerAt].position) - wantLower);
                if (error < best)
                {
                    best = error;
                    upperAt = i;
                }
            }
            var wasUpper = re4[(int)upper];
            var wasLower = re4[(int)lower];
            // The slots already set win when they are in order and within 35% of both lengths.
            if (wasUpper != null && wasLower != null && chain.Contains(wasUpper) && chain.Contains(wasLower) &&
                chain.IndexOf(wasUpper) > chain.IndexOf(wasLower) && Mathf.Abs(Vector3.Distance(wasUpper.position, wasLower.position) - wantLower) <= wantLower * 0.35f &&
                Mathf.Abs(Vector3.Distance(wasLower.position, hand.position) - wantUpper) <= wantUpper * 0.35f)
            {
                // Example: a wantLower of 0.30 accepts an existing upper-to-lower span between
                // 0.195 and 0.405. When both spans fall inside their limits and the upper bone
                // lies further up the chain, the existing pair replaces the search result.
                upperAt = chain.IndexOf(wasUpper);
                lowerAt = chain.IndexOf(wasLower);
            }
            // From here on both slots hold chain bones, which may differ from what Bones assigned.
            re4[(int)upper] = chain[upperAt];
            re4[(int)lower] = chain[lowerAt];
            // The report lists the chain names, then the chosen upper/lower pair, then the
            // previous pair if it changed. It ends with the RE4 and RE9 upper and lower segment
            // lengths to two decimals.
            report.Append("-> ").Append(chain[upperAt].name).Append('/').Append(chain[lowerAt].name)
                .Append(wasUpper != chain[upperAt] || wasLower != chain[lowerAt] ? " (was " + (wasUpper != null ? wasUpper.name : "-") + "/" + (wasLower != null ? wasLower.name : "-") + ")" : "")
                .Append(" lengths RE4 ").Append(Vector3.Distance(chain[upperAt].position, chain[lowerAt].position).ToString("0.00"))
                .Append('/').Append(Vector3.Distance(chain[lowerAt].position, hand.position).ToString("0.00"))
                .Append(" RE9 ").Append(wantLower.ToString("0.00")).Append('/').Append(wantUpper.ToString("0.00")).Append("; ");
        }
    }
}
