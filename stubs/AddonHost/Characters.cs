// Stand-in for the add-on host's internals (namespace RE4Company): the playable characters, what each
// player wears, and the builder of an RE4 character (a standing bone_N skeleton with a plain box body and hands).
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using ResidentEvil.API;
using UnityEngine;

namespace RE4Company
{
    public class PlayableCharacter
    {
        public CharacterDefinition Addon;
        public int ReferenceKind;
        public string Name;
    }

    public static class PlayableCharacters
    {
        // One built-in per CharacterTemplate, in enum order; each refers to itself.
        public static PlayableCharacter[] All = Array.ConvertAll(Enum.GetValues<CharacterTemplate>(),
            t => new PlayableCharacter { Name = t.ToString(), ReferenceKind = (int)t });

        private static readonly Dictionary<PlayerControllerB, PlayableCharacter> worn = new Dictionary<PlayerControllerB, PlayableCharacter>();

        // Called by GameApi.RegisterCharacter: appended (as a new array) and pointed at the built-in of its template.
        public static void AddAddon(CharacterDefinition def)
        {
            All = [.. All, new PlayableCharacter
            {
                Addon = def,
                Name = def.Name,
                ReferenceKind = Array.FindIndex(All, b => b.Addon == null && b.Name == def.Template.ToString()),
            }];
        }

        // What the player wears; Leon until the player picks another.
        public static PlayableCharacter For(PlayerControllerB player)
        {
            return player != null && worn.TryGetValue(player, out var c) ? c : All[0];
        }

        // Stand-in control: the player picks a character at the suit rack.
        public static void Wear(PlayerControllerB player, PlayableCharacter character)
        {
            worn[player] = character;
        }
    }

    public static class Assets
    {
        // RE4 bone id, parent id (-1: the root) and standing position: feet at y = 0, written facing +z with the right
        // hand at +x, then turned half round: RE4's characters face -z (the plug-in turns its suits 180 degrees onto them).
        private static readonly (int Id, int Parent, Vector3 At)[] Skeleton = Array.ConvertAll(new (int Id, int Parent, Vector3 At)[]
        {
            (0, -1, new Vector3(0f, 1.00f, 0f)), (1, 0, new Vector3(0f, 1.12f, 0f)), (2, 1, new Vector3(0f, 1.30f, 0f)),
            (3, 2, new Vector3(0f, 1.48f, 0f)), (4, 3, new Vector3(0f, 1.58f, 0f)),
            (6, 2, new Vector3(0.04f, 1.44f, 0f)), (7, 6, new Vector3(0.18f, 1.44f, 0f)), (8, 7, new Vector3(0.20f, 1.16f, 0f)),
            (9, 8, new Vector3(0.21f, 1.03f, 0f)), (10, 9, new Vector3(0.22f, 0.90f, 0f)),
            (12, 2, new Vector3(-0.04f, 1.44f, 0f)), (13, 12, new Vector3(-0.18f, 1.44f, 0f)), (14, 13, new Vector3(-0.20f, 1.16f, 0f)),
            (15, 14, new Vector3(-0.21f, 1.03f, 0f)), (16, 15, new Vector3(-0.22f, 0.90f, 0f)),
            (18, 0, new Vector3(0.10f, 0.95f, 0f)), (19, 18, new Vector3(0.10f, 0.52f, 0f)), (20, 19, new Vector3(0.10f, 0.08f, 0f)),
            (21, 20, new Vector3(0.10f, 0.045f, 0.12f)),
            (22, 0, new Vector3(-0.10f, 0.95f, 0f)), (23, 22, new Vector3(-0.10f, 0.52f, 0f)), (24, 23, new Vector3(-0.10f, 0.08f, 0f)),
            (25, 24, new Vector3(-0.10f, 0.045f, 0.12f)),
        }, b => (b.Id, b.Parent, new Vector3(-b.At.x, b.At.y, -b.At.z)));

        public static GameObject Character(PlayableCharacter character)
        {
            var root = new GameObject(character != null ? character.Name : "RE4 character");
            var bones = new Transform[Skeleton.Length];
            var byId = new Dictionary<int, int>();
            for (int i = 0; i < Skeleton.Length; i++)
            {
                var (id, parent, at) = Skeleton[i];
                var t = new GameObject("bone_" + id).transform;
                Transform p = parent < 0 ? root.transform : bones[byId[parent]];
                t.SetParent(p, false);
                t.localPosition = at - (parent < 0 ? Vector3.zero : Skeleton[byId[parent]].At);
                bones[i] = t;
                byId[id] = i;
            }

            // Body: a box along each bone from its parent bone, weighted to the parent; a box for the head.
            var body = new MeshBuilder();
            for (int i = 0; i < Skeleton.Length; i++)
            {
                var (id, parent, at) = Skeleton[i];
                if (parent < 0) continue;
                bool trunk = id <= 4;
                body.Box(Skeleton[byId[parent]].At, at, trunk ? 0.24f : 0.09f, byId[parent]);
            }
            body.Box(Skeleton[byId[4]].At, Skeleton[byId[4]].At + new Vector3(0f, 0.10f, 0f), 0.18f, byId[4]);
            body.Skin(root.transform, "re4_body", bones, bones[0]);

            // Hands: one small box per hand, skinned to that hand only.
            foreach (var (side, id) in new[] { ("right_hand", 10), ("left_hand", 16) })
            {
                var hand = new MeshBuilder();
                Vector3 at = Skeleton[byId[id]].At;
                hand.Box(at, at + new Vector3(0f, -0.09f, 0f), 0.07f, 0);
                hand.Skin(root.transform, "re4_" + side, new[] { bones[byId[id]] }, bones[byId[id]]);
            }
            return root;
        }

        private sealed class MeshBuilder
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<int> triangles = new List<int>();
            private readonly List<BoneWeight> weights = new List<BoneWeight>();
            private static readonly int[] Quads = { 0, 4, 6, 2, 1, 3, 7, 5, 0, 1, 5, 4, 2, 6, 7, 3, 0, 2, 3, 1, 4, 5, 7, 6 };

            // An axis-aligned box around the segment a-b, thick in the other directions.
            public void Box(Vector3 a, Vector3 b, float thick, int bone)
            {
                Vector3 pad = Vector3.one * (thick * 0.5f);
                Vector3 min = Vector3.Min(a, b) - pad, max = Vector3.Max(a, b) + pad;
                int start = vertices.Count;
                for (int c = 0; c < 8; c++)
                {
                    vertices.Add(new Vector3((c & 1) != 0 ? max.x : min.x, (c & 2) != 0 ? max.y : min.y, (c & 4) != 0 ? max.z : min.z));
                    weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
                }
                for (int q = 0; q < Quads.Length; q += 4)
                    triangles.AddRange(new[] { start + Quads[q], start + Quads[q + 1], start + Quads[q + 2],
                                               start + Quads[q], start + Quads[q + 2], start + Quads[q + 3] });
            }

            // A skinned renderer on a new child of the root, bound to the bones where they stand now.
            public void Skin(Transform root, string name, Transform[] bones, Transform rootBone)
            {
                var go = new GameObject(name);
                go.transform.SetParent(root, false);
                var mesh = new Mesh { name = name };
                mesh.vertices = vertices.ToArray();
                mesh.triangles = triangles.ToArray();
                mesh.boneWeights = weights.ToArray();
                mesh.bindposes = Array.ConvertAll(bones, b => b.worldToLocalMatrix * go.transform.localToWorldMatrix);
                mesh.RecalculateBounds();
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.bones = bones;
                smr.rootBone = rootBone;
                var material = new Material(Shader.Find("HDRP/Lit")) { name = name };
                material.SetColor("_BaseColor", new Color(0.55f, 0.45f, 0.38f, 1f));
                smr.sharedMaterial = material;
            }
        }
    }
}
