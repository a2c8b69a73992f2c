using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
namespace RE9Gameplay.Character;

/// <summary>
/// Hand shaping for held items. The fingers are rotated around local axes taken from
/// the wrist and the index-middle-pinky span, and the bind pose of each finger bone is
/// captured first, so a curl goes in the same direction for every weapon and starts
/// from the captured pose. Both wrists are IK-posed against a weapon-frame grip point.
/// Long guns are held two-handed: the trigger hand on the grip and the other on the
/// support further along the barrel.
/// </summary>
internal sealed class HandPoser
{
    private readonly Hand right;
    private readonly Hand left;
    // When set, the wrists keep their current placement and only their rotation and
    // the finger curls are applied.
    public bool FixedWrists;

    private Vector3 gunForward;
    private Vector3 gunUp;
    private Vector3 gunPalm;

    // Wrist bone with its finger and thumb chains, root to tip by joint number.
    private sealed class Hand
    {
        public Transform Bone;
        public Quaternion BindLocal;
        public Vector3 F, N, S;   // bone-local forward / palm normal / side
        public Vector3 Palm;       // palm center in bone-local units at scale 1
        public Transform[][] Fingers;
        public Transform[] Thumb;
        public bool Valid;
        public readonly Dictionary<Transform, Quaternion> SegmentBind = new Dictionary<Transform, Quaternion>();
    }
    private static readonly Regex FingerName = new Regex(@"(?i)(index|middle|ring|pinky|little|thumb)\D*([123])$");
    // Curl angles in joint-number order.
    private static readonly float[] Grip = { 70, 80, 55 }, Trigger = { 20, 30, 15 }, Support = { 80, 95, 70 };
    private static readonly float[] Fist = { 80, 90, 65 }, ThumbGrip = { 20, 25, 20 };
    // Barely off the bind pose.
    private static readonly float[] Relaxed = { 15, 20, 12 }, ThumbRelaxed = { 5, 8, 5 };
    private static readonly float[] ThumbSupport = { 30, 35, 25 };

    // Grip offsets in weapon units at scale 1.
    private const float AimForward = 0.05f;
    private const float GripRight = 0.02f, GripUp = 0.03f;

    private static MethodInfo muzzleLocal;
    private static bool muzzleResolved;

    private readonly Dictionary<Transform, Vector3> muzzles = new Dictionary<Transform, Vector3>();
    private readonly Dictionary<Transform, bool> longGun = new Dictionary<Transform, bool>();

    public HandPoser(Transform rightHand, Transform leftHand)
    {
        right = Build(rightHand, true);
        left = Build(leftHand, false);
    }

    private static Hand Build(Transform bone, bool isRight)
    {
        Hand h = new Hand { Bone = bone };
        if (bone == null) return h;
        h.BindLocal = bone.localRotation;
        Dictionary<string, SortedDictionary<int, Transform>> chains = new Dictionary<string, SortedDictionary<int, Transform>>();
        Transform[] Chain(string name)
        {
            if (!chains.TryGetValue(name, out SortedDictionary<int, Transform> chain)) return Array.Empty<Transform>();
            List<Transform> order = new List<Transform>(chain.Values);
            // Bind rotations are read at construction, so whatever pose the bones have then
            // becomes the base every curl starts from.
            foreach (Transform b in order) h.SegmentBind[b] = b.localRotation;
            return order.ToArray();
        }
        foreach (Transform t in bone.GetComponentsInChildren<Transform>(true))
        {
            Match m = FingerName.Match(t.name);
            if (!m.Success) continue;
            // "little" and "pinky" share one chain.
            string f = m.Groups[1].Value.ToLowerInvariant(); if (f == "little") f = "pinky";
            int n = m.Groups[2].Value[0] - '0';
            if (!chains.TryGetValue(f, out SortedDictionary<int, Transform> c)) chains[f] = c = new SortedDictionary<int, Transform>();
            // The first bone found for a joint number wins and later duplicates are ignored. The
            // sorted map orders joints by number, not by hierarchy order.
            if (!c.ContainsKey(n)) c[n] = t;
        }
        Transform[] index = Chain("index"), middle = Chain("middle"), ring = Chain("ring"), pinky = Chain("pinky");
        h.Thumb = Chain("thumb");
        h.Fingers = new[] { index, middle, ring, pinky };

        Transform reach = middle.Length > 0 ? middle[0] : index.Length > 0 ? index[0] : null;
        Transform across = index.Length > 0 ? index[0] : null;
        Transform pinkySide = pinky.Length > 0 ? pinky[0] : ring.Length > 0 ? ring[0] : null;
        if (reach == null || across == null || pinkySide == null) return h;
        Vector3 f0 = bone.InverseTransformDirection(reach.position - bone.position).normalized;
        Vector3 s0 = bone.InverseTransformDirection(across.position - pinkySide.position);
        s0 = Vector3.ProjectOnPlane(s0, f0).normalized;
        // A zero or parallel span normalizes to a zero vector. The hand then stays invalid and
        // Pose skips it.
        if (f0.sqrMagnitude < .5f || s0.sqrMagnitude < .5f) return h;
        // Cross order is swapped for the left hand so N keeps the same meaning on the mirrored
        // hand.
        Vector3 n0 = isRight ? Vector3.Cross(f0, s0) : Vector3.Cross(s0, f0);
        h.F = f0; h.S = s0; h.N = n0.normalized;
        Vector3 palm = Vector3.zero; int reached = 0;
        foreach (Transform[] chain in new[] { index, middle, ring, pinky }) if (chain.Length > 0) { palm += bone.InverseTransformPoint(chain[0].position); reached++; }
        palm /= Mathf.Max(1, reached);
        // Part way from the wrist to the knuckle centroid, pushed out along the palm normal.
        h.Palm = palm * .55f + h.N * (palm.magnitude * .12f);
        h.Valid = true;
        return h;
    }

    /// <summary>Poses both hands around the gun bone. The right hand grips the gun on the
    /// weapon frame; the left takes the support further along the barrel on long guns and
    /// a splayed hold near the grip otherwise. Without a held gun both hands reach for
    /// their targets and relax. Elbows go back, down and out.</summary>
    public void Pose(Transform gun, bool knife, Transform[] leo, Transform[] re4, Vector3 charForward, Vector3 charRight, Vector3 charUp, float scale)
    {
        // The elbow hint sits 0.3 behind, 0.25 below and 0.25 to the side of the lower arm bone,
        // scaled with the character.
        Vector3 Hint(Transform lower, float side) =>
            lower.position + (-charForward * .3f - charUp * .25f + charRight * (.25f * side)) * scale;
        // The gun frame fields are only refreshed while the gun is active. Otherwise the previous
        // values stay in them.
        bool held = gun != null && gun.gameObject.activeInHierarchy && GunFrame(gun, out gunForward, out gunUp, out gunPalm);
        Vector3 f = gunForward, up = gunUp;
        Vector3 across = Vector3.Cross(up, f);
        // Only the x scale is used; the floor avoids dividing by zero on a collapsed weapon.
        float gs = gun != null ? Mathf.Max(1e-4f, gun.lossyScale.x) : 1f;
        // The lower the barrel points relative to the character's up, the further the
        // grip shifts forward along it.
        float toBarrel = held ? Mathf.Clamp01(1f - (Vector3.Dot(f, charUp) - .25f) / .45f) : 0f;
        Vector3 palmOut = f * (AimForward * gs * toBarrel);
        Vector3 gripOffset = (across * GripRight + up * GripUp) * gs;
        Transform rUpper = leo[(int)Slot.RUpperArm], rLower = leo[(int)Slot.RLowerArm];
        Transform lUpper = leo[(int)Slot.LUpperArm], lLower = leo[(int)Slot.LLowerArm];
        if (right.Valid && rLower != null)
        {
            if (held)
            {
                // Fingers along the barrel, tilted slightly up; palm facing across it.
                Quaternion tr = Target(right, f + up * .28f, -across);
                // Wrist on the grip point, slightly across the barrel and down onto it.
                PlaceWrist(right, rUpper, rLower, Hint(rLower, 1f), gun.position + gripOffset + across * (GripRight * gs) - up * (.025f * gs) + palmOut, tr);
                Curl(right, Grip, Trigger, ThumbGrip);
            }
            else
            {
                // Reach first, then restore the captured bind rotation unless the wrists are fixed.
                Reach(rUpper, rLower, right.Bone, re4[(int)Slot.RHand], Hint(rLower, 1f));
                // Restoring the bind rotation after the reach keeps the IK from leaving the wrist
                // twisted.
                if (!FixedWrists) right.Bone.localRotation = right.BindLocal;
                Curl(right, knife ? Fist : Relaxed, knife ? Fist : Relaxed, knife ? ThumbGrip : ThumbRelaxed);
            }
        }
        if (left.Valid && lLower != null)
        {
            if (held)
            {
                if (IsLong(gun, f))
                {
                    // Support grip further along the barrel, at the "support" marker when there is one.
                    Transform support = FindChild(gun, "support");
                    // Without a marker the support point sits 0.3 weapon units ahead of the palm
                    // point.
                    Vector3 supportPoint = support != null ? support.position : gunPalm + f * .3f * gs;
                    supportPoint -= up * GripUp * gs;
                    Quaternion tl = Target(left, f * .3f + across * .9f, up);
                    Place(left, lUpper, lLower, Hint(lLower, -1f), supportPoint, tl);
                    Curl(left, Support, Support, ThumbGrip);
                }
                else
                {
                    // Splayed hand near the grip, fingers along and across the barrel.
                    Quaternion tl = Target(left, f * .92f + across * .37f - up * .14f, across * .92f + up * .2f - f * .33f);
                    PlaceWrist(left, lUpper, lLower, Hint(lLower, -1f), gun.position + gripOffset + (-across * .083f - up * .011f + f * GripUp) * gs + palmOut, tl);
                    Curl(left, Support, Support, ThumbSupport);
                }
            }
            else
            {
                Reach(lUpper, lLower, left.Bone, re4[(int)Slot.LHand], Hint(lLower, -1f));
                if (!FixedWrists) left.Bone.localRotation = left.BindLocal;
                Curl(left, Relaxed, Relaxed, ThumbRelaxed);
            }
        }
    }

    // Puts the hand's palm center on the given point: the wrist target is derived from
    // the palm offset under the target rotation.
    private void Place(Hand h, Transform upper, Transform lower, Vector3 elbowHint, Vector3 palm, Quaternion rot)
    {
        // With fixed wrists no IK runs and the placement is left to whatever already set it.
        if (FixedWrists) { h.Bone.rotation = rot; return; }
        // Palm is stored at scale 1, so it is rescaled by the hand's current scale before being
        // rotated into place.
        Vector3 wrist = palm - rot * Vector3.Scale(h.Palm, h.Bone.lossyScale);
        if (upper != null && lower != null) LeonRig.TwoBone(upper, lower, h.Bone, wrist, elbowHint);
        h.Bone.rotation = rot;
    }

    // Puts the wrist itself on the given point.
    private void PlaceWrist(Hand h, Transform upper, Transform lower, Vector3 elbowHint, Vector3 wrist, Quaternion rot)
    {
        if (FixedWrists) { h.Bone.rotation = rot; return; }
        if (upper != null && lower != null) LeonRig.TwoBone(upper, lower, h.Bone, wrist, elbowHint);
        h.Bone.rotation = rot;
    }

    // Moves the hand to the target's position with two-bone IK.
    private void Reach(Transform upper, Transform lower, Transform hand, Transform target, Vector3 elbowHint)
    {
        if (FixedWrists) return;
        if (upper == null || lower == null || hand == null || target == null) return;
        LeonRig.TwoBone(upper, lower, hand, target.position, elbowHint);
    }

    private static Transform FindChild(Transform t, string name)
    {
        // Inactive children are skipped, and the first match in hierarchy order is returned.
        foreach (Transform c in t.GetComponentsInChildren<Transform>(false)) if (c.name == name) return c;
        return null;
    }

    // Wrist rotation that maps the hand's bone-local frame onto the given finger and
    // palm directions.
    private static Quaternion Target(Hand h, Vector3 fingers, Vector3 palm)
    {
        // A zero direction keeps the current wrist rotation rather than producing an undefined
        // look rotation.
        if (fingers.sqrMagnitude < 1e-8f || palm.sqrMagnitude < 1e-8f) return h.Bone.rotation;
        Quaternion world = Quaternion.LookRotation(fingers.normalized, -palm.normalized);
        Quaternion frame = Quaternion.LookRotation(h.F, -h.N);
        // This maps bone-local F onto the finger direction. LookRotation orthogonalizes its up
        // vector, so the palm direction is only matched as closely as it is perpendicular to the
        // fingers.
        return world * Quaternion.Inverse(frame);
    }

    // Fingers curl around forward cross palm normal, the thumb around side cross palm normal.
    private static void Curl(Hand h, float[] fingers, float[] index, float[] thumb)
    {
        Vector3 forward = h.Bone.TransformDirection(h.F), down = h.Bone.TransformDirection(h.N);
        Vector3 side = h.Bone.TransformDirection(h.S);
        Vector3 axis = Vector3.Cross(forward, down), tAxis = Vector3.Cross(side, down);
        // Only the first chain (index) uses its own angle set; the other fingers share one.
        for (int i = 0; i < h.Fingers.Length; i++) CurlChain(h, h.Fingers[i], axis, i == 0 ? index : fingers);
        CurlChain(h, h.Thumb, tAxis, thumb);
    }

    private static void CurlChain(Hand h, Transform[] chain, Vector3 axis, float[] angles)
    {
        // Reset to the captured pose first; without this the curl would compound every frame.
        foreach (Transform b in chain) if (h.SegmentBind.TryGetValue(b, out Quaternion q)) b.localRotation = q;
        // Rotations are applied root to tip in world space, so each joint also carries its
        // parents' bends. With Trigger the index tip ends 20+30+15 = 65 degrees from bind. Joints
        // past the end of the array reuse its last angle.
        for (int i = 0; i < chain.Length; i++) chain[i].rotation = Quaternion.AngleAxis(angles[Mathf.Min(i, angles.Length - 1)], axis) * chain[i].rotation;
    }

    // Weapon frame from the muzzle direction reported by the aim laser (or a default per
    // weapon kind), its two main axes taken as forward and up. The palm point is the
    // "grip" piece on add-on weapons when there is one, otherwise a fixed offset.
    private bool GunFrame(Transform gun, out Vector3 forward, out Vector3 up, out Vector3 palm)
    {
        if (!muzzles.TryGetValue(gun, out Vector3 raw))
        {
            raw = Vector3.zero;
            // Lookup happens once per process, even when it fails; the result is shared by all
            // instances.
            if (!muzzleResolved)
            {
                muzzleResolved = true;
                Type laser = AccessTools.TypeByName("RE4Company.AimLaser");
                muzzleLocal = laser != null ? AccessTools.Method(laser, "MuzzleLocal", new Type[] { typeof(GameObject) }) : null;
            }
            // Any exception from the reflected call falls back to the defaults below.
            try { if (muzzleLocal != null) raw = (Vector3)muzzleLocal.Invoke(null, new object[] { gun.gameObject }); }
            catch (Exception) { raw = Vector3.zero; }
            if (raw.sqrMagnitude < 1e-8f)
                raw = gun.name.StartsWith("Add-on weapon", StringComparison.Ordinal) ? new Vector3(0, .08f, .2f) : new Vector3(.08f, -.2f, 0);
            // The cache is emptied once it holds more than 32 guns, which bounds its size.
            if (muzzles.Count > 32) muzzles.Clear();
            muzzles[gun] = raw;
        }
        // Example: raw (0.08, -0.2, 0) gives forward (0, -1, 0). The second call then excludes y
        // and gives up (1, 0, 0).
        Vector3 f0 = MainAxis(raw, Vector3.zero), u0 = MainAxis(raw, f0);
        forward = gun.TransformDirection(f0).normalized;
        up = gun.TransformDirection(u0).normalized;
        Transform piece = gun.name.StartsWith("Add-on weapon", StringComparison.Ordinal) && gun.childCount > 0 ? gun.GetChild(0).Find("grip") : null;
        palm = piece != null ? piece.position : gun.TransformPoint(f0 * .07f + u0 * GripRight);
        return true;
    }

    private static Vector3 MainAxis(Vector3 v, Vector3 not)
    {
        // -1 takes an axis already used as forward out of the contest. Ties prefer x, then y.
        float ax = not.x != 0 ? -1 : Mathf.Abs(v.x), ay = not.y != 0 ? -1 : Mathf.Abs(v.y), az = not.z != 0 ? -1 : Mathf.Abs(v.z);
        // A zero component counts as positive.
        if (ax >= ay && ax >= az) return new Vector3(Mathf.Sign(v.x == 0 ? 1 : v.x), 0, 0);
        if (ay >= az) return new Vector3(0, Mathf.Sign(v.y == 0 ? 1 : v.y), 0);
        return new Vector3(0, 0, Mathf.Sign(v.z == 0 ? 1 : v.z));
    }

    // Long guns are held two-handed: the renderer bounds span more than half a unit
    // along the barrel, in weapon units.
    private bool IsLong(Transform gun, Vector3 forward)
    {
        // The cached result ignores later changes to the forward direction.
        if (longGun.TryGetValue(gun, out bool cached)) return cached;
        if (longGun.Count > 32) longGun.Clear();
        float minA = float.MaxValue, maxA = float.MinValue;
        foreach (Renderer r in gun.GetComponentsInChildren<Renderer>())
        {
            Bounds bnd = r.bounds;
            Vector3 c = bnd.center, e = bnd.extents;
            for (int k = 0; k < 8; k++)
            {
                // The eight corners of each world-space box are projected onto the barrel
                // direction.
                float a = Vector3.Dot(c + new Vector3((k & 1) == 0 ? -e.x : e.x, (k & 2) == 0 ? -e.y : e.y, (k & 4) == 0 ? -e.z : e.z), forward);
                minA = Mathf.Min(minA, a); maxA = Mathf.Max(maxA, a);
            }
        }
        float gs = Mathf.Max(1e-4f, gun.lossyScale.x);
        // With no renderers min stays above max and the gun counts as short. Example: a 0.6 world
        // span at scale 1 is long, but at scale 2 it is 0.3 and short.
        bool isLong = maxA > minA && (maxA - minA) / gs > .5f;
        longGun[gun] = isLong;
        return isLong;
    }
}
