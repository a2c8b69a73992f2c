/*
 * Retargets a suit's skinned meshes onto the bones of another rig under the same root, and gathers
 * followers that keep unskinned parts attached. Apply saves the model's local poses and calls
 * Rebind, putting those poses back if Rebind fails or throws. Rebind first poses the leo bones
 * from the correction and rest rotations and snaps limb joints that lie near their re4 joints. It
 * then bakes each skinned renderer once per cache key into a new mesh whose bind poses point at
 * re4 bones or kept hand bones, and assigns that mesh. The followers list belongs to the caller
 * and is filled only on success.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RE9Gameplay.Character
{
    /// <summary>
    /// Pins a transform to a bone. The constructor records the item's position in the bone's local
    /// space and its rotation relative to frame(bone), and Apply rebuilds both from the bone's
    /// current pose. The offset is taken at construction, so the item must already be where it
    /// belongs. Apply does nothing once either transform is gone; Unity's null check also treats
    /// destroyed objects as gone.
    /// </summary>
    internal sealed class Follower
    {
        public Transform Item, Re4;
        public Vector3 Position;
        public Quaternion Rotation;
        /// <summary>
        /// The same frame function is stored so that construction and Apply measure the rotation
        /// offset against the same reference.
        /// </summary>
        public Func<Transform, Quaternion> Frame;

        public Follower(Transform item, Transform re4, Func<Transform, Quaternion> frame)
        {
            Item = item;
            Re4 = re4;
            Frame = frame;
            Position = re4.InverseTransformPoint(item.position);
            Rotation = Quaternion.Inverse(frame(re4)) * item.rotation;
        }

        public void Apply()
        {
            if (Item == null || Re4 == null)
                return;
            Item.SetPositionAndRotation(Re4.TransformPoint(Position), Frame(Re4) * Rotation);
        }
    }

    // Rebinds a suit's skinned meshes onto the RE4 rig's bones.
    internal static class Rebinder
    {
        /// <summary>
        /// A rebuilt mesh with one key per bone slot, of the form re4:&lt;id&gt; or
        /// leo:&lt;name&gt;. Keys are cached rather than transforms, so each call resolves them to
        /// the bones present at that time.
        /// </summary>
        private sealed class Built
        {
            public Mesh Mesh;
            public string[] BoneKeys;
        }

        /// <summary>
        /// Keyed by cacheKey and indexed in the order the renderers are gathered. An entry is
        /// rebuilt only when the renderer count differs, so that order must stay the same between
        /// calls with the same key.
        /// </summary>
        private static readonly Dictionary<string, Built[]> cache = new Dictionary<string, Built[]>();
        // Models whose joint report has already been logged.
        private static readonly HashSet<string> Reported = new HashSet<string>();

        /// <summary>
        /// Lists every limb slot in upper, lower, end order for each limb. In the snap pass this
        /// order means each joint's drift is measured after any move of the joint before it.
        /// </summary>
        private static readonly Slot[] Limbs =
        {
            Slot.RUpperArm, Slot.RLowerArm, Slot.RHand,
            Slot.LUpperArm, Slot.LLowerArm, Slot.LHand,
            Slot.RUpperLeg, Slot.RLowerLeg, Slot.RFoot,
            Slot.LUpperLeg, Slot.LLowerLeg, Slot.LFoot,
        };

        /// <summary>
        /// Returns the slot a limb joint hangs from. Only Limbs entries are passed in, so the
        /// default case serves LFoot.
        /// </summary>
        private static Slot Parent(Slot slot)
        {
            switch (slot)
            {
                case Slot.LUpperArm:
                case Slot.RUpperArm:
                    return Slot.Chest;
                case Slot.RLowerArm:
                    return Slot.RUpperArm;
                case Slot.RHand:
                    return Slot.RLowerArm;
                case Slot.LLowerArm:
                    return Slot.LUpperArm;
                case Slot.LHand:
                    return Slot.LLowerArm;
                case Slot.LUpperLeg:
                case Slot.RUpperLeg:
                    return Slot.Hips;
                case Slot.RLowerLeg:
                    return Slot.RUpperLeg;
                case Slot.RFoot:
                    return Slot.RLowerLeg;
                case Slot.LLowerLeg:
                    return Slot.LUpperLeg;
                default:
                    return Slot.LLowerLeg;
            }
        }

        /// <summary>
        /// Returns true when the rebind succeeded. A null leo or re4 hips slot fails at once. Any
        /// later failure or exception restores the saved local poses of everything under modelNode
        /// and empties followers, and an exception is rethrown.
        /// </summary>
        public static bool Apply(string cacheKey, Transform root, Transform modelNode, Transform extraRoot,
            Transform[] leo, Transform[] re4, Quaternion[] corr, Quaternion[] leoRest, Func<Transform, Quaternion> frame,
            List<Follower> followers)
        {
            followers.Clear();
            if (leo[(int)Slot.Hips] == null || re4[(int)Slot.Hips] == null)
                return false;
            // The model's local poses are saved so a failed rebind can put them back.
            var all = modelNode.GetComponentsInChildren<Transform>(true);
            var pos = new Vector3[all.Length];
            var rot = new Quaternion[all.Length];
            for (var i = 0; i < all.Length; i++)
            {
                pos[i] = all[i].localPosition;
                rot[i] = all[i].localRotation;
            }
            try
            {
                if (Rebind(cacheKey, root, modelNode, extraRoot, leo, re4, corr, leoRest, frame, followers))
                    return true;
            }
            catch
            {
                Restore(all, pos, rot);
                followers.Clear();
                throw;
            }
            // Reached only when Rebind returned false.
            Restore(all, pos, rot);
            followers.Clear();
            return false;
        }

        /// <summary>
        /// Entries destroyed since the snapshot are skipped.
        /// </summary>
        private static void Restore(Transform[] all, Vector3[] pos, Quaternion[] rot)
        {
            for (var i = 0; i < all.Length; i++)
                if (all[i] != null)
                {
                    all[i].localPosition = pos[i];
                    all[i].localRotation = rot[i];
                }
        }

        /// <summary>
        /// Returns false only when no skinned renderer is found or none could be baked. The leo
        /// bones' transforms are changed as it runs, which is why Apply keeps a snapshot.
        /// </summary>
        private static bool Rebind(string cacheKey, Transform root, Transform modelNode, Transform extraRoot,
            Transform[] leo, Transform[] re4, Quaternion[] corr, Quaternion[] leoRest, Func<Transform, Quaternion> frame,
            List<Follower> followers)
        {
            // Rotations first: every distance below is measured on the posed suit.
            var parentRotation = root.rotation;
            // Each slot bound on both sides gets the world rotation root.rotation * corr *
            // leoRest. Example: with an identity correction, a bone takes its rest rotation
            // relative to root.
            for (var i = 0; i < (int)Slot.Count; i++)
            {
                var leoBone = leo[i];
                var re4Bone = re4[i];
                if (leoBone == null || re4Bone == null)
                    continue;
                var add = corr[i];
                // A hand carries its forearm's correction.
                if (i == (int)Slot.RHand && leo[(int)Slot.RLowerArm] != null) add = corr[(int)Slot.RLowerArm];
                if (i == (int)Slot.LHand && leo[(int)Slot.LLowerArm] != null) add = corr[(int)Slot.LLowerArm];
                leoBone.rotation = parentRotation * (add * leoRest[i]);
            }
            // Limb joints close enough to their RE4 joint are moved onto it; the rest are kept.
            var moved = new System.Text.StringBuilder();
            // A joint is moved when its distance to the re4 joint is at most 30% of its distance
            // from its parent joint. Example: a lower arm 0.30 from its upper arm snaps at a drift
            // of 0.08 (the limit is 0.09) and stays put at 0.10. A zero parent distance never
            // snaps. Moving a joint by world position also carries its children.
            foreach (var slot in Limbs)
            {
                var leoJoint = leo[(int)slot];
                var re4Joint = re4[(int)slot];
                if (leoJoint == null || re4Joint == null)
                    continue;
                // Falls back to the transform's own parent when the parent slot is unbound.
                var parent = leo[(int)Parent(slot)] ?? leoJoint.parent;
                var jointOffset = parent != null ? Vector3.Distance(parent.position, leoJoint.position) : 0f;
                var drift = Vector3.Distance(leoJoint.position, re4Joint.position);
                var onJoint = jointOffset > 0.0001f && drift <= jointOffset * 0.3f;
                // Drift is multiplied by 100 and rounded to a whole number for the log.
                moved.Append(slot).Append(' ').Append((drift * 100f).ToString("0")).Append(onJoint ? "cm moved, " : "cm kept, ");
                if (onJoint)
                    leoJoint.position = re4Joint.position;
            }
            // Logged once per model.
            if (Plugin.Cfg.LogRig.Value && Reported.Add(cacheKey))
                Plugin.Log.LogInfo($"RE9 suit {cacheKey} joints vs RE4 (scaled): " + moved);

            // Everything under a leo hand that has a matching re4 hand, the hand included, keeps
            // the suit's own bones instead of being mapped onto the rig.
            var keep = new HashSet<Transform>();
            foreach (var slot in new[] { Slot.RHand, Slot.LHand })
                if (leo[(int)slot] != null && re4[(int)slot] != null)
                    foreach (var transform in leo[(int)slot].GetComponentsInChildren<Transform>(true))
                        keep.Add(transform);
            // The RE4 rig's ids are read under the topmost ancestor of its hips below the root.
            var re4Top = re4[(int)Slot.Hips];
            // Stops at the child of root on the path, or at the hierarchy top if root is not an
            // ancestor.
            while (re4Top.parent != null && re4Top.parent != root)
                re4Top = re4Top.parent;
            var re4Ids = new Dictionary<Transform, int>();
            var seenIds = new HashSet<int>();
            // As in Re4Source.Bones, the first transform with a given bone_ id wins and other
            // names are ignored.
            foreach (var transform in re4Top.GetComponentsInChildren<Transform>(true))
            {
                if (!transform.name.StartsWith("bone_", StringComparison.Ordinal) ||
                    !int.TryParse(transform.name.Substring(5), out var id) || !seenIds.Add(id))
                    continue;
                re4Ids[transform] = id;
            }
            // Maps each leo bone to its slot index, only for slots bound on both sides. BoneFor
            // and the rigid-mesh check both use this map.
            var slotOf = new Dictionary<Transform, int>();
            for (var i = 0; i < (int)Slot.Count; i++)
                if (leo[i] != null && re4[i] != null)
                    slotOf[leo[i]] = i;
            // Skinned meshes under the model and under the extra root are both rebound.
            var renderers = new List<SkinnedMeshRenderer>();
            renderers.AddRange(modelNode.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            if (extraRoot != null)
                renderers.AddRange(extraRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            if (renderers.Count == 0)
                return false;
            Built[] built;
            // A cache hit skips baking entirely, so the bind poses stay the ones computed on the
            // first successful build for this key.
            if (!cache.TryGetValue(cacheKey, out built) || built.Length != renderers.Count)
            {
                built = new Built[renderers.Count];
                for (var i = 0; i < renderers.Count; i++)
                    if (renderers[i] != null && renderers[i].sharedMesh != null)
                        built[i] = Build(renderers[i], BoneFor, re4Ids);
                // Nothing is cached when no renderer could be built, so the next call tries again.
                var made = 0;
                foreach (var entry in built)
                    if (entry != null)
                        made++;
                if (made == 0)
                    return false;
                cache[cacheKey] = built;
            }
            // Bone keys resolve to the RE4 rig's bones by id and to the kept hand bones by name.
            var nameToBone = new Dictionary<string, Transform>();
            foreach (var pair in re4Ids)
                nameToBone["re4:" + pair.Value] = pair.Key;
            foreach (var transform in keep)
                nameToBone["leo:" + transform.name] = transform;
            for (var i = 0; i < renderers.Count; i++)
            {
                var entry = built[i];
                if (entry == null || renderers[i] == null)
                    continue;
                var bones = new Transform[entry.BoneKeys.Length];
                // A key that this rig cannot resolve falls back to the hips, as does any bone that
                // BoneFor could not place.
                for (var j = 0; j < bones.Length; j++)
                    bones[j] = nameToBone.TryGetValue(entry.BoneKeys[j], out var found) ? found : re4[(int)Slot.Hips];
                renderers[i].sharedMesh = entry.Mesh;
                renderers[i].bones = bones;
                renderers[i].rootBone = re4[(int)Slot.Hips];
                // The bounds must be expressed in the root bone's space, hence the conversion from
                // the renderer's space.
                renderers[i].localBounds = BoundsAround(entry.Mesh.bounds, renderers[i].transform, re4[(int)Slot.Hips]);
            }
            // The kept hands follow the RE4 hands.
            foreach (var slot in new[] { Slot.RHand, Slot.LHand })
                if (leo[(int)slot] != null && re4[(int)slot] != null)
                    followers.Add(new Follower(leo[(int)slot], re4[(int)slot], frame));
            // Rigid meshes under the RE9 rig that are not clothing - weapons held in hand - follow
            // the bone they sit under.
            foreach (var meshRenderer in modelNode.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Only meshes whose parent is neither a kept bone nor modelNode itself are
                // considered. Of those, only meshes with a slotted ancestor below modelNode become
                // followers, bound to wherever BoneFor sends their parent.
                var owner = meshRenderer.transform.parent;
                if (owner == null || keep.Contains(owner) || owner == modelNode)
                    continue;
                var under = false;
                for (var t = owner; t != null && t != modelNode; t = t.parent)
                    if (slotOf.ContainsKey(t))
                    {
                        under = true;
                        break;
                    }
                if (under)
                    followers.Add(new Follower(meshRenderer.transform, BoneFor(owner), frame));
            }
            return true;

            // A suit bone maps to the nearest kept bone or slotted ancestor; a bone that parents an
            // upper arm maps to the RE4 parent of that arm. Anything else rides the hips.
            Transform BoneFor(Transform bone)
            {
                // Walks from the bone up to, but not including, root. Example: a bone whose child
                // is the leo right upper arm returns the re4 right upper arm's parent when that
                // parent has a bone_ id; otherwise the walk continues upward.
                for (var transform = bone; transform != null && transform != root; transform = transform.parent)
                {
                    if (keep.Contains(transform))
                        return transform;
                    if (slotOf.TryGetValue(transform, out var slot))
                        return re4[slot];
                    foreach (Transform child in transform)
                        if (slotOf.TryGetValue(child, out var childSlot) &&
                            (childSlot == (int)Slot.RUpperArm || childSlot == (int)Slot.LUpperArm))
                        {
                            var parent = re4[childSlot].parent;
                            if (parent != null && re4Ids.ContainsKey(parent))
                                return parent;
                        }
                }
                return re4[(int)Slot.Hips];
            }
        }

        /// <summary>
        /// Bakes the renderer's current deformed shape and rebuilds it as a mesh skinned to the
        /// bones that targetFor returns. Returns null when the renderer has no bones, when the
        /// weight count differs from the vertex count, or when no bone maps to a target.
        /// </summary>
        private static Built Build(SkinnedMeshRenderer smr, Func<Transform, Transform> targetFor,
            Dictionary<Transform, int> re4Ids)
        {
            var src = smr.sharedMesh;
            var leoBones = smr.bones;
            var weights = src.boneWeights;
            if (leoBones == null || leoBones.Length == 0 || weights == null || weights.Length != src.vertexCount)
                return null;
            var baked = new Mesh();
            // Inactive ancestors are shown for the bake and hidden again afterwards.
            var shownChain = new List<GameObject>();
            // The loop includes the renderer's own object. The objects are switched off again in
            // reverse order.
            for (var t = smr.gameObject.transform; t != null; t = t.parent)
                if (!t.gameObject.activeSelf)
                {
                    shownChain.Add(t.gameObject);
                    t.gameObject.SetActive(true);
                }
            // Passing true makes the bake apply the renderer transform's scale.
            smr.BakeMesh(baked, true);
            for (var i = shownChain.Count - 1; i >= 0; i--)
                shownChain[i].SetActive(false);
            // Each source bone is remapped to its target bone; bind poses are taken from the
            // targets as they stand now, against the baked vertices.
            var targets = new List<Transform>();
            var index = new Dictionary<Transform, int>();
            var remap = new int[leoBones.Length];
            // Several source bones can share one target, and targets are numbered in first-seen
            // order. A null source bone or a null target gets -1, and its weights are dropped.
            for (var i = 0; i < leoBones.Length; i++)
            {
                Transform target = leoBones[i] != null ? targetFor(leoBones[i]) : null;
                if (target == null)
                {
                    remap[i] = -1;
                    continue;
                }
                int at;
                if (!index.TryGetValue(target, out at))
                {
                    at = targets.Count;
                    targets.Add(target);
                    index[target] = at;
                }
                remap[i] = at;
            }
            if (targets.Count == 0)
                return null;
            var remapped = new BoneWeight[weights.Length];
            // Weights of source bones that land on the same target are summed.
            var acc = new Dictionary<int, float>(4);
            // Example: source bones 2 and 5 both mapping to target 1 with weights 0.4 and 0.2,
            // plus bone 3 mapping to target 0 with 0.4, add up to {1: 0.6, 0: 0.4}.
            for (var i = 0; i < weights.Length; i++)
            {
                var w = weights[i];
                acc.Clear();
                Add(acc, remap, w.boneIndex0, w.weight0);
                Add(acc, remap, w.boneIndex1, w.weight1);
                Add(acc, remap, w.boneIndex2, w.weight2);
                Add(acc, remap, w.boneIndex3, w.weight3);
                remapped[i] = Pack(acc);
            }
            // Each bind pose maps the renderer's local space into the target's current local
            // space, so the baked vertices start out undeformed with the targets where they stand
            // now.
            var space = smr.transform.localToWorldMatrix;
            var poses = new Matrix4x4[targets.Count];
            for (var i = 0; i < poses.Length; i++)
                poses[i] = targets[i].worldToLocalMatrix * space;
            // Only positions, normals, tangents, the first UV channel, colours and triangles are
            // carried over; tangents and colours are copied only when their counts match.
            var mesh = new Mesh
            {
                name = src.name + " (RE4 skeleton)",
                indexFormat = src.indexFormat,
                vertices = baked.vertices,
                normals = baked.normals,
            };
            var tangents = baked.tangents;
            if (tangents != null && tangents.Length == mesh.vertexCount)
                mesh.tangents = tangents;
            var uv = new List<Vector2>();
            src.GetUVs(0, uv);
            if (uv.Count == mesh.vertexCount)
                mesh.SetUVs(0, uv);
            var colours = src.colors;
            if (colours != null && colours.Length == mesh.vertexCount)
                mesh.colors = colours;
            mesh.subMeshCount = src.subMeshCount;
            // Bounds are not calculated per submesh because RecalculateBounds runs once after all
            // the data is set.
            for (var i = 0; i < src.subMeshCount; i++)
                mesh.SetTriangles(src.GetTriangles(i), i, false);
            mesh.boneWeights = remapped;
            mesh.bindposes = poses;
            mesh.RecalculateBounds();
            // The temporary bake mesh is destroyed; only the new mesh is kept.
            UnityEngine.Object.Destroy(baked);

            // Targets that have a bone_ id under the rig become re4 keys; any other target, such
            // as a kept hand bone, becomes a name key.
            var keys = new string[targets.Count];
            for (var i = 0; i < keys.Length; i++)
                keys[i] = re4Ids.TryGetValue(targets[i], out var id) ? "re4:" + id : "leo:" + targets[i].name;
            return new Built { Mesh = mesh, BoneKeys = keys };
        }

        // The mesh's bounds moved into the root bone's space, padded so an animated pose stays inside.
        private static Bounds BoundsAround(Bounds mesh, Transform meshSpace, Transform hips)
        {
            // Matrix from the mesh's space into the hips' space.
            var local = hips.worldToLocalMatrix * meshSpace.localToWorldMatrix;
            var center = mesh.center;
            var extent = mesh.extents;
            var bounds = new Bounds(local.MultiplyPoint3x4(center), Vector3.zero);
            // The three low bits of i each pick the sign on one axis, giving the eight corners.
            // Transforming the corners rather than the extents keeps rotated bounds enclosing the
            // mesh.
            for (var i = 0; i < 8; i++)
                bounds.Encapsulate(local.MultiplyPoint3x4(center + Vector3.Scale(extent,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            // Expand grows every axis of the size by the given amount. Example: a size of (1, 2,
            // 0.5) has a diagonal of about 2.29, so the size becomes about (2.15, 3.15, 1.65).
            bounds.Expand(bounds.size.magnitude * 0.5f);
            return bounds;
        }

        /// <summary>
        /// Ignores zero or negative weights, indices outside the source bone array, and bones
        /// mapped to -1.
        /// </summary>
        private static void Add(Dictionary<int, float> acc, int[] remap, int bone, float weight)
        {
            if (weight <= 0f || bone < 0 || bone >= remap.Length || remap[bone] < 0)
                return;
            acc.TryGetValue(remap[bone], out var current);
            acc[remap[bone]] = current + weight;
        }

        // Four strongest bones of a vertex, renormalised; an unweighted vertex rides the root.
        private static BoneWeight Pack(Dictionary<int, float> acc)
        {
            // Sorts by weight, strongest first. acc never holds more than four entries because
            // each vertex adds at most four, and the kept weights are divided by their sum.
            // Example: {1: 0.6, 0: 0.3} becomes 0.667 and 0.333.
            var sorted = new List<KeyValuePair<int, float>>(acc);
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            var total = 0f;
            for (var i = 0; i < sorted.Count && i < 4; i++)
                total += sorted[i].Value;
            // With no surviving weight, the vertex is bound fully to index 0, the first target
            // found in remap order.
            if (total <= 0f)
                return new BoneWeight { boneIndex0 = 0, weight0 = 1f };
            var result = new BoneWeight();
            if (sorted.Count > 0) { result.boneIndex0 = sorted[0].Key; result.weight0 = sorted[0].Value / total; }
            if (sorted.Count > 1) { result.boneIndex1 = sorted[1].Key; result.weight1 = sorted[1].Value / total; }
            if (sorted.Count > 2) { result.boneIndex2 = sorted[2].Key; result.weight2 = sorted[2].Value / total; }
            if (sorted.Count > 3) { result.boneIndex3 = sorted[3].Key; result.weight3 = sorted[3].Value / total; }
            return result;
        }
    }
}
