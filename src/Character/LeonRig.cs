using System;
using System.Collections.Generic;
using System.Text;
using ResidentEvil.API;
using UnityEngine;

namespace RE9Gameplay.Character
{
    /// <summary>
    /// Drives the Leon model's bones from the live native player rig, or from an attached RE4
    /// rig in RE4 mode.
    ///
    /// Retargeting: every bone found on both skeletons is driven to the native world rotation,
    /// corrected by the rest-direction difference between the two skeletons. The hips then
    /// follow the native hips' vertical offset from standing, scaled by the hip-height ratio.
    ///
    /// Arms: the gun arm and the support arm are reached with a two-bone IK toward aim targets,
    /// and a knife action swings the gun arm through a fixed arc. Hand, head and chest proxies
    /// follow the matching bones every frame.
    /// </summary>
    internal sealed class LeonRig : MonoBehaviour
    {
        /// <summary>
        /// Every slot array is indexed by (int)Slot. A null bone marks a slot missing on that
        /// skeleton, and it is skipped.
        /// </summary>
        private readonly Transform[] nat = new Transform[(int)Slot.Count];
        /// <summary>
        /// Model bones per slot, filled by Setup or UseRe4; RE4 mode leaves the upper chest,
        /// shoulders and toes empty.
        /// </summary>
        private readonly Transform[] leo = new Transform[(int)Slot.Count];
        /// <summary>
        /// Native rest rotation of each bone in the player transform's space, taken from bind poses
        /// in Setup.
        /// </summary>
        private readonly Quaternion[] natRest = new Quaternion[(int)Slot.Count];
        /// <summary>
        /// Model rest rotation of each bone in root space; the drive formulas put it last, so each
        /// bone starts from its own rest.
        /// </summary>
        private readonly Quaternion[] leoRest = new Quaternion[(int)Slot.Count];
        /// <summary>
        /// Per-slot rotation turning the model bone's rest direction (toward its child) onto the
        /// source bone's rest direction; identity where no shared child slot exists.
        /// </summary>
        private readonly Quaternion[] corr = new Quaternion[(int)Slot.Count];
        /// <summary>
        /// Native rest bone positions in player space; used for bone directions in corr.
        /// </summary>
        private readonly Vector3[] natPos = new Vector3[(int)Slot.Count];
        /// <summary>
        /// Model rest bone positions in root space; the hips entry is the base that the hip offset
        /// is added to.
        /// </summary>
        private readonly Vector3[] leoPos = new Vector3[(int)Slot.Count];
        /// <summary>
        /// Model hip height divided by source hip height, so a source hip drop of 0.1 becomes 0.1 *
        /// hipRatio on the model.
        /// </summary>
        private float hipRatio = 1f;
        /// <summary>
        /// Distance from wrist to palm along the forearm; UpdateAnchors resets it to 0.28 of the
        /// forearm length each frame.
        /// </summary>
        private float palmDist = 0.07f;
        private RE9Gameplay.Data.SkinEntry skin;
        /// <summary>
        /// Proxy transforms that UpdateAnchors moves onto the hand, head and chest bones; the
        /// hatchet is moved between the hand proxy and the root.
        /// </summary>
        private Transform root, modelTop, handProxy, headProxy, chestProxy, hatchet;
        private GameNetcodeStuff.PlayerControllerB player;
        /// <summary>
        /// ready means the bone tables are valid; failed stops Setup from retrying until Drive sees
        /// a different player.
        /// </summary>
        private bool ready, failed;
        /// <summary>
        /// Native hip position in player space at Setup time; Retarget measures vertical hip
        /// movement from it.
        /// </summary>
        private Vector3 natStand;
        /// <summary>
        /// Blend weights in 0..1 for the aim IK and the knife swing, moved toward their targets at
        /// a capped rate in Drive.
        /// </summary>
        private float aimW, swingW;
        /// <summary>
        /// Current action name from the context, never null; LateUpdate reads "knife" from it.
        /// </summary>
        private string action = "";
        /// <summary>
        /// Renderers switched off while the hatchet stands in for a knife, kept so they can be
        /// forced off each frame.
        /// </summary>
        private readonly HashSet<Renderer> hiddenKnife = new HashSet<Renderer>();

        // RE4 skeleton mode: the model takes RE4 authored rotations as a per-frame delta from
        // its own rest, in the model's space (corr = model rest relative to RE4's model).
        private readonly Quaternion[] re4Rest = new Quaternion[(int)Slot.Count];
        /// <summary>
        /// modelNode is the model transform that Facing, IsOurs and Start use in RE4 mode.
        /// </summary>
        private Transform re4Root, modelNode;
        /// <summary>
        /// Filled by Rebinder.Apply; each follower is applied every frame when the model is
        /// rebound.
        /// </summary>
        private readonly List<Follower> followers = new List<Follower>();
        /// <summary>
        /// RE4 bones per slot, as passed to UseRe4; the array is shared, not copied.
        /// </summary>
        private Transform[] re4;
        /// <summary>
        /// Children of root present when UseRe4 ran; any child added later is treated as a held
        /// object such as a gun or knife.
        /// </summary>
        private readonly HashSet<Transform> builtWith = new HashSet<Transform>();
        /// <summary>
        /// RE4 hand renderers kept on screen, mapped to a side mask: 1 right, 2 left, 3 both.
        /// </summary>
        private readonly Dictionary<Renderer, int> re4HandRenderers = new Dictionary<Renderer, int>();
        /// <summary>
        /// RE4 renderers that HideRe4Meshes forces off every frame; once added, a renderer is never
        /// classified again.
        /// </summary>
        private readonly HashSet<Renderer> re4Hidden = new HashSet<Renderer>();
        /// <summary>
        /// RE4 hip position in root space at UseRe4 time; the base for the copied hip offset.
        /// </summary>
        private Vector3 re4HipRest;
        /// <summary>
        /// started is set in Start and gates Re4Frame; onRack marks a suit under an UnlockableSuit;
        /// rebound means Rebinder moved the model onto the RE4 skeleton.
        /// </summary>
        private bool re4Mode, started, onRack, rebound, re4Hands;
        /// <summary>
        /// Time of the next renderer scan in HideRe4Meshes, which runs at most every 0.2 seconds.
        /// </summary>
        private float nextHideScan;
        private bool handsChecked;
        /// <summary>
        /// Time Start ran in RE4 mode; the one-time hand mesh check waits 1.5 seconds after it.
        /// </summary>
        private float startTime;

        /// <summary>
        /// Character facing: the root rotation, or in RE4 mode the model node's forward with the
        /// root's up as the up hint.
        /// </summary>
        private Quaternion Facing
        {
            get
            {
                if (!re4Mode || modelNode == null) return root.rotation;
                return Quaternion.LookRotation(modelNode.forward, root.up);
            }
        }
        private Vector3 CharRight => Facing * Vector3.right;
        private Vector3 CharForward => Facing * Vector3.forward;

        // World rotation read from the bone's matrix, falling back to its rotation when degenerate.
        private static Quaternion Frame(Transform t)
        {
            // Reading the matrix columns picks up inherited scale; LookRotation normalises them,
            // and a column of zero length falls back to Transform.rotation.
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3 f = m.GetColumn(2), u = m.GetColumn(1);
            if (f.sqrMagnitude < 1e-12f || u.sqrMagnitude < 1e-12f) return t.rotation;
            return Quaternion.LookRotation(f, u);
        }

        /// <summary>
        /// Switches to RE4 mode; it reads root, modelTop, skin and the proxies, so Init must run
        /// first, and Start must run after it for Re4Frame to begin.
        /// </summary>
        public void UseRe4(Transform re4Model, Transform[] re4Bones, Transform model)
        {
            re4Root = re4Model;
            // Everything under root at this moment counts as part of the rig; FindHeld and
            // InHeldObject skip these.
            foreach (Transform t in root) builtWith.Add(t);
            re4 = re4Bones; modelNode = model;
            Transform[] m = HumanBones.Resolve(modelTop, skin.BoneOverrides, null, null);
            // Emptying these slots means neither the copy loop nor Rebinder drives them, so they
            // keep their local pose under their parents.
            Array.Copy(m, leo, leo.Length); leo[(int)Slot.UpperChest] = null;
            leo[(int)Slot.LShoulder] = leo[(int)Slot.RShoulder] = null;
            leo[(int)Slot.LToes] = leo[(int)Slot.RToes] = null;

            // Rest rotations and positions are stored relative to root, so later frames compare
            // like with like whatever way the character faces.
            Quaternion inv = Quaternion.Inverse(root.rotation);
            Vector3[] re4Pos = new Vector3[(int)Slot.Count];
            for (int i = 0; i < (int)Slot.Count; i++)
            {
                if (re4[i] != null) { re4Rest[i] = inv * Frame(re4[i]); re4Pos[i] = root.InverseTransformPoint(re4[i].position); }
                if (leo[i] != null) { leoRest[i] = inv * leo[i].rotation; leoPos[i] = root.InverseTransformPoint(leo[i].position); }
            }
            // A correction exists only where both skeletons name the same child slot, so the two
            // bone directions are comparable; if the model's upper arm points down at rest and the
            // RE4 one points out to the side, corr turns the model's rest onto the RE4 direction.
            for (int s = 0; s < (int)Slot.Count; s++)
            {
                corr[s] = Quaternion.identity;
                if (re4[s] == null || leo[s] == null) continue;
                Slot? re4Child = HumanBones.ChildOf((Slot)s, re4), leoChild = HumanBones.ChildOf((Slot)s, leo);
                // Different or missing children leave corr at identity, so that bone copies the
                // rotation delta without re-aiming.
                if (re4Child == null || leoChild == null || re4Child != leoChild) continue;
                Vector3 re4Dir = re4Pos[(int)re4Child] - re4Pos[s], leoDir = leoPos[(int)leoChild] - leoPos[s];
                if (re4Dir.sqrMagnitude > 1e-10f && leoDir.sqrMagnitude > 1e-10f)
                    corr[s] = Quaternion.FromToRotation(leoDir, re4Dir);
            }
            re4HipRest = re4Pos[(int)Slot.Hips];
            float h0 = re4HipRest.y, l0 = leoPos[(int)Slot.Hips].y;
            // With RE4 hips at 0.9 and model hips at 1.0 above the root, the ratio is about 1.11;
            // RE4 hips at the root's height give 1 to avoid dividing by zero.
            hipRatio = Mathf.Abs(h0) > 0.0001f ? l0 / h0 : 1f;

            // Without hips on both rigs RE4 mode stays off and ready stays false, so neither Drive
            // nor Re4Frame poses anything.
            re4Mode = leo[(int)Slot.Hips] != null && re4[(int)Slot.Hips] != null;
            // A Rebinder failure is logged and rebound stays false, so Re4Frame copies rotations
            // each frame instead.
            if (re4Mode && Plugin.Cfg.Re4Skeleton.Value)
            {
                try { rebound = Rebinder.Apply(skin.Key, root, modelNode, headProxy, leo, re4, corr, leoRest, Frame, followers); }
                catch (Exception e) { Plugin.Log.LogWarning("RE9 suit " + skin.Key + ": could not move the model onto the RE4 skeleton (" + e.Message + "); copying its pose instead."); }
            }
            // The hand poser is created whether or not the model was rebound; FixedWrists follows
            // rebound.
            hands = new HandPoser(leo[(int)Slot.RHand], leo[(int)Slot.LHand]);
            hands.FixedWrists = rebound;
            // RE4 hand meshes replace the model's hands only on a rebound model with the option
            // enabled; the tint is parsed once here.
            re4Hands = rebound && Plugin.Cfg.Re4Hands.Value;
            if (re4Hands) handTint = ParseTint(Plugin.Cfg.Re4HandTint.Value);
            // Drive returns at once in RE4 mode, so ready only records that the tables are valid.
            ready = re4Mode;
        }

        /// <summary>
        /// Stores the model, proxies and hatchet; the hatchet stays hidden until PlaceHatchet shows
        /// it.
        /// </summary>
        public void Init(RE9Gameplay.Data.SkinEntry skin, Transform modelTop, Transform hand, Transform head, Transform chest, Transform hatchetModel)
        {
            this.skin = skin;
            root = transform;
            this.modelTop = modelTop;
            handProxy = hand;
            headProxy = head;
            chestProxy = chest;
            hatchet = hatchetModel;
            if (hatchet != null) hatchet.gameObject.SetActive(false);
        }

        /// <summary>
        /// Native-mode pose for one frame; order matters because the aim and swing IK rotate bones
        /// that Retarget has just set, and the anchors read the final bones.
        /// </summary>
        public void Drive(CharacterAnimationContext ctx)
        {
            if (re4Mode) return;
            var native = ctx.NativePlayer as GameNetcodeStuff.PlayerControllerB;
            if (native == null) return;
            // A new player clears both flags, so Setup runs again against the new native rig.
            if (native != player) { player = native; ready = false; failed = false; }
            if (!ready && !failed) Setup();
            if (!ready) return;

            action = ctx.Action ?? "";
            // A negative delta time is treated as zero, so the weights never move backwards.
            float dt = Mathf.Max(0f, ctx.DeltaTime);
            Retarget();
            if (!reported && Plugin.Cfg.LogRig.Value) Report();

            bool knifeAction = action == "knife";
            bool reloading = action.IndexOf("reload", StringComparison.OrdinalIgnoreCase) >= 0;
            // Aiming blends out for the knife, while climbing and during native interactions, even
            // when a weapon is held.
            bool armed = ctx.Armed && !knifeAction && !ctx.Climbing && !ctx.NativeInteraction;
            // BlendSpeed is raised to at least 1 per second, so a full blend takes at most a
            // second; at 4 the aim weight needs 0.25 s and the swing, 1.5 times faster, about 0.17
            // s.
            float speed = Mathf.Max(1f, skin.Aim.BlendSpeed);
            aimW = Mathf.MoveTowards(aimW, armed ? 1f : 0f, dt * speed);
            swingW = Mathf.MoveTowards(swingW, knifeAction ? 1f : 0f, dt * speed * 1.5f);

            Vector3 aim = AimDirection(ctx);
            // When not aiming, or while any action containing "reload" runs, the arms take the
            // flattened, pitched low-ready direction.
            if (!ctx.Aiming || reloading) aim = LowReady(aim);
            if (aimW > 0.001f) ApplyAim(aim, aimW, IsLongGun(ctx.WeaponId));
            if (swingW > 0.001f)
            {
                // Phase t is action age over duration, clamped; age 0.3 of 0.6 gives 0.5, in the
                // apex-to-strike stretch. After the knife action ends the swing fades out at t =
                // 1, the resting reach pose.
                float t = ctx.ActionDuration > 0.01f ? Mathf.Clamp01(ctx.ActionAge / ctx.ActionDuration) : 0f;
                ApplySwing(knifeAction ? t : 1f, swingW);
            }
            // The anchors get the same direction the arms used, so a low-ready aim also sets the
            // hand proxy.
            UpdateAnchors(aim);
        }

        /// <summary>
        /// Runs after animation each frame; in RE4 mode this is the whole update, and it waits
        /// until Start has set started.
        /// </summary>
        private void LateUpdate()
        {
            if (re4Mode)
            {
                if (started) Re4Frame();
                return;
            }
            // Native mode needs a finished Setup and a hand proxy before it touches the knife
            // renderers or the hatchet.
            if (!ready || handProxy == null) return;
            bool knifeOut = action == "knife";
            if (knifeOut && hatchet != null)
            {   // hide whatever else the hand holds while the hatchet stands in for the knife
                foreach (Transform child in handProxy)
                {
                    if (child == hatchet || !child.gameObject.activeInHierarchy) continue;
                    foreach (Renderer r in child.GetComponentsInChildren<Renderer>(true))
                        if (r.enabled && hiddenKnife.Add(r)) r.enabled = false;
                }
            }
            // Renderers in hiddenKnife are forced off every frame while the knife is out, then
            // switched on again and forgotten once it is put away.
            foreach (Renderer r in hiddenKnife)
                if (r != null) r.enabled = !knifeOut;
            if (!knifeOut) hiddenKnife.Clear();
            // The hatchet goes into the hand while the knife is out, otherwise to the holster or
            // out of sight.
            PlaceHatchet(knifeOut);
            HideHeadInFirstPerson();
        }

        // Per-frame pose in RE4 mode: copy or follow the RE4 rig, then hands, anchors and knife.
        private void Re4Frame()
        {
            // Hiding runs before posing every frame, even on the rack, so RE4 renderers that
            // appear later are also switched off.
            HideRe4Meshes();
            // On the rack only the followers and the hand swap run; no hand posing, anchors or
            // knife handling.
            if (onRack)
            {
                if (rebound) foreach (Follower f in followers) f.Apply();
                if (re4Hands) SwapHands();
                return;
            }
            // Copy path: w is the RE4 bone's rotation in root space relative to its rest, applied
            // to the corrected model rest, so an RE4 bone at rest leaves the model bone at its
            // rest turned by corr.
            if (!rebound)
            {
                Quaternion rootRot = root.rotation, invRoot = Quaternion.Inverse(rootRot);
                for (int s = 0; s < (int)Slot.Count; s++)
                {
                    Transform src = re4[s], dst = leo[s];
                    if (src == null || dst == null) continue;
                    Quaternion w = invRoot * Frame(src) * Quaternion.Inverse(re4Rest[s]);
                    dst.rotation = rootRot * (w * corr[s] * leoRest[s]);
                }
                // Only the hips move: their root-space offset from the RE4 rest is scaled by
                // hipRatio and added to the model's rest hips.
                Vector3 hipsNow = root.InverseTransformPoint(re4[(int)Slot.Hips].position);
                leo[(int)Slot.Hips].position = root.TransformPoint(leoPos[(int)Slot.Hips] + (hipsNow - re4HipRest) * hipRatio);
            }
            else
            {
                foreach (Follower f in followers) f.Apply();
            }
            // The held gun and knife must be found before the hand poser uses them.
            FindHeld();
            if (re4Hands) SwapHands();
            if (hands != null)
                hands.Pose(gun, knife != null && knife.gameObject.activeInHierarchy, leo, re4, CharForward, CharRight, root.up, root.lossyScale.x);
            else
            {
                ReachRe4Hand(Slot.RUpperArm, Slot.RLowerArm, Slot.RHand);
                ReachRe4Hand(Slot.LUpperArm, Slot.LLowerArm, Slot.LHand);
            }
            // RE4 mode has no aim vector, so the hand proxy looks along the character's facing
            // when aimW is high and along the forearm otherwise.
            UpdateAnchors(CharForward);
            HideHeadInFirstPerson();
            Re4Knife();
            // Shares the reported flag with Report, so at most one rig report is logged per
            // component.
            if (!reported && !onRack && Plugin.Cfg.LogRig.Value) Re4Report();
        }

        // Finds the held gun and knife models among the objects added to the root after setup.
        private void FindHeld()
        {
            // A gun that went inactive or a knife that lost its parent forces an immediate rescan;
            // otherwise the scan runs at most every 0.25 seconds.
            bool gunGone = gun != null && !gun.gameObject.activeInHierarchy;
            bool knifeDetached = knife != null && knife.parent == null;
            if (!(gunGone || knifeDetached) && Time.time < nextKnifeSearch) return;
            nextKnifeSearch = Time.time + 0.25f;
            // Both are cleared before the scan, so a held object that is gone leaves its field
            // null.
            gun = null;
            knife = null;
            foreach (Transform t in root)
            {
                // Only children added after UseRe4 are candidates; the rig's own children are
                // skipped.
                if (builtWith.Contains(t)) continue;
                string n = t.name;
                // The knife prefix is tested first because it also starts with "RE4 ", which would
                // otherwise make the knife count as the gun.
                if (n.StartsWith("RE4 combat knife", StringComparison.Ordinal))
                {
                    if (knife == null) knife = t;
                }
                else if (n.StartsWith("Add-on weapon", StringComparison.Ordinal) || n.StartsWith("RE4 ", StringComparison.Ordinal))
                {
                    // Only active objects can be the gun; the first active match found wins.
                    if (t.gameObject.activeInHierarchy && gun == null) gun = t;
                }
            }
        }

        // Reaches the model's arm to the RE4 hand, keeping the model hand's rotation.
        private void ReachRe4Hand(Slot upper, Slot lower, Slot hand)
        {
            Transform a = leo[(int)upper], b = leo[(int)lower], c = leo[(int)hand];
            Transform re4Lower = re4[(int)lower], re4Hand = re4[(int)hand];
            if (a == null || b == null || c == null || re4Lower == null || re4Hand == null) return;
            // TwoBone turns the shoulder and elbow, which carries the hand's rotation along, so
            // the rotation is restored after the reach.
            Quaternion keep = c.rotation;
            // The RE4 elbow position serves as the bend hint, so the model's elbow bends toward
            // where the RE4 elbow is.
            TwoBone(a, b, c, re4Hand.position, re4Lower.position);
            c.rotation = keep;
        }

        // Hide RE4's rig, but keep its weapon models and (optionally) its hand meshes on screen.
        private void HideRe4Meshes()
        {
            // The renderer scan runs at most every 0.2 seconds; the forcing loop below runs every
            // frame.
            if (Time.time >= nextHideScan)
            {
                nextHideScan = Time.time + 0.2f;
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers already hidden, already kept as hands, or belonging to the model
                    // and proxies are skipped, so each renderer is classified once.
                    if (r == null || re4Hidden.Contains(r) || re4HandRenderers.ContainsKey(r) || IsOurs(r.transform)) continue;
                    bool held = InHeldObject(r.transform);
                    // A held object's renderer skinned to the rig's own bones is treated like part
                    // of the rig, not like the weapon.
                    bool heldOnRig = held && BoundToRig(r);
                    // With hand replacement on, rig-bound pieces of held objects and recognised
                    // hand meshes are kept visible as hands instead of hidden.
                    if (re4Hands && (heldOnRig || (!held && IsRe4Hand(r))))
                    {
                        KeepRe4Hand(r);
                        continue;
                    }
                    // Held objects not bound to the rig, such as a gun model, stay visible;
                    // everything else is hidden.
                    if (!held || heldOnRig) re4Hidden.Add(r);
                }
            }
            // Re-applied every frame, since other code may switch these renderers back on.
            foreach (Renderer r in re4Hidden)
                if (r != null && r.enabled) r.enabled = false;
            // One check, 1.5 seconds after Start, reports when no RE4 hand mesh has been found.
            if (re4Hands && started && !onRack && !handsChecked && Time.time - startTime > 1.5f)
            {
                handsChecked = true;
                if (Plugin.Cfg.LogRig.Value) LogRe4Renderers();
                if (re4HandRenderers.Count == 0)
                    Plugin.Log.LogWarning("RE9 suit " + skin.Key + ": no RE4 hand meshes found yet; the RE9 hands stay until one shows up.");
            }
        }

        private Color? handTint;
        private bool handsLogged;
        private Renderer[] headRenderers;
        private Transform knife; private float nextKnifeSearch;
        private HandPoser hands; private Transform gun;
        /// <summary>
        /// Case-insensitive match on right/left hand names; a name that also contains "merchant"
        /// never counts.
        /// </summary>
        private static bool HandName(string n)
        {
            n = n.ToLowerInvariant();
            return (n.Contains("right_hand") || n.Contains("left_hand") || n.Contains("righthand")
                 || n.Contains("lefthand")) && !n.Contains("merchant");
        }
        /// <summary>
        /// True for anything under the model node or one of the three proxies; IsChildOf is also
        /// true for the transform itself.
        /// </summary>
        private bool IsOurs(Transform t)
        {
            if ((modelNode != null && t.IsChildOf(modelNode)) || t.IsChildOf(headProxy)
                || t.IsChildOf(handProxy) || t.IsChildOf(chestProxy)) return true;
            return false;
        }
        /// <summary>
        /// Walks up to the ancestor that is a direct child of root; only such an ancestor added
        /// after UseRe4 and carrying a weapon prefix counts as held.
        /// </summary>
        private bool InHeldObject(Transform t)
        {
            while (t != null && t.parent != root) t = t.parent;
            if (t == null || builtWith.Contains(t)) return false;
            string n = t.name;
            return n.StartsWith("Add-on weapon", StringComparison.Ordinal) || n.StartsWith("RE4 ", StringComparison.Ordinal);
        }
        // True when the renderer's mesh is bound to the rig's hands rather than a gun.
        private bool IsRe4Hand(Renderer r)
        {
            // Checks run from cheapest to costliest: names on the renderer, its ancestors, its
            // mesh and its materials, then parenting under a hand bone, then skin weights.
            if (InHeldObject(r.transform)) return false;
            Transform rh = re4[(int)Slot.RHand], lh = re4[(int)Slot.LHand];
            if (rh == null || lh == null) return false;
            if (HandName(r.name)) return true;
            for (Transform t = r.transform.parent; t != null && t != root; t = t.parent)
                if (HandName(t.name)) return true;
            if (r is SkinnedMeshRenderer namedSmr && namedSmr.sharedMesh != null && HandName(namedSmr.sharedMesh.name)) return true;
            foreach (Material m in r.sharedMaterials) if (m != null && HandName(m.name)) return true;
            if (r.transform.IsChildOf(rh) || r.transform.IsChildOf(lh)) return true;
            // A renderer that is not skinned and matched nothing above is not a hand.
            if (!(r is SkinnedMeshRenderer smr) || smr.bones == null || smr.sharedMesh == null) return false;
            bool touches = false;
            // Every weighted bone must be a hand, a hand descendant, a hand's parent or a lower
            // arm, and at least one must be a hand: a glove weighted to hand, fingers and forearm
            // passes, one that also touches the spine fails.
            foreach (Transform b in WeightedBones(smr))
            {
                if (b == rh || b == lh || b.IsChildOf(rh) || b.IsChildOf(lh)) { touches = true; continue; }
                if (b != rh.parent && b != lh.parent && b != re4[(int)Slot.RLowerArm] && b != re4[(int)Slot.LLowerArm]) return false;
            }
            return touches;
        }
        // True when a skinned renderer uses bones of the RE4 rig itself (not ours, not a held object's).
        private bool BoundToRig(Renderer r)
        {
            // True if any bone lies under root and belongs neither to the model, the proxies nor a
            // held object.
            if (!(r is SkinnedMeshRenderer smr) || smr.bones == null) return false;
            foreach (Transform bone in smr.bones)
                if (bone != null && bone.IsChildOf(root) && !IsOurs(bone) && !InHeldObject(bone)) return true;
            return false;
        }
        /// <summary>
        /// Per-mesh list of bone indices with meaningful weight; shared by every renderer that uses
        /// the same mesh.
        /// </summary>
        private static readonly Dictionary<Mesh, int[]> weightedCache =
            new Dictionary<Mesh, int[]>();

        // Bones a skinned mesh actually weights (a non-readable mesh is assumed to use them all).
        private static List<Transform> WeightedBones(SkinnedMeshRenderer smr)
        {
            // The cache stores indices, not transforms, so each renderer maps them through its own
            // bones array.
            Mesh mesh = smr.sharedMesh; Transform[] bones = smr.bones;
            if (!weightedCache.TryGetValue(mesh, out int[] used))
            {
                var set = new HashSet<int>();
                // Bone weights can only be read from a readable mesh; indices whose weight is at
                // most 0.05 are dropped.
                if (mesh.isReadable)
                {
                    foreach (BoneWeight bw in mesh.boneWeights)
                    {
                        if (bw.weight0 > 0.05f) set.Add(bw.boneIndex0);
                        if (bw.weight1 > 0.05f) set.Add(bw.boneIndex1);
                        if (bw.weight2 > 0.05f) set.Add(bw.boneIndex2);
                        if (bw.weight3 > 0.05f) set.Add(bw.boneIndex3);
                    }
                }
                else for (int i = 0; i < bones.Length; i++) set.Add(i);
                used = new int[set.Count]; set.CopyTo(used);
                weightedCache[mesh] = used;
            }
            var list = new List<Transform>();
            // Indices outside this renderer's bones array, or pointing at null bones, are skipped.
            foreach (int bi in used) if (bi >= 0 && bi < bones.Length && bones[bi] != null) list.Add(bones[bi]);
            return list;
        }

        // One-time log of every RE4 renderer and the bones it is weighted to.
        private void LogRe4Renderers()
        {
            var sb = new StringBuilder("RE9 suit " + skin.Key + ": RE4 renderers: ");
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || IsOurs(r.transform)) continue;
                sb.Append('\'').Append(r.name).Append('\'');
                if (InHeldObject(r.transform)) sb.Append(" (with the gun)");
                if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null)
                {
                    sb.Append(" mesh '").Append(smr.sharedMesh.name).Append("' on");
                    int c = 0;
                    // At most six bone names are written; with nine weighted bones the entry ends
                    // in six names and " +3".
                    foreach (Transform b in WeightedBones(smr)) if (c++ < 6) sb.Append(' ').Append(b.name);
                    if (c > 6) sb.Append(" +").Append(c - 6);
                }
                else if (r.transform.parent != null) sb.Append(" under ").Append(r.transform.parent.name);
                sb.Append(r.gameObject.activeInHierarchy ? "" : " (inactive)").Append(r.enabled ? "" : " (off)");
                sb.Append(re4HandRenderers.ContainsKey(r) ? " = hand; " : "; ");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }
        // Shrinks each RE9 hand while an RE4 hand mesh for that side is showing.
        private void SwapHands()
        {
            int hidden = 0;
            foreach (var kv in re4HandRenderers)
                if (kv.Key != null && kv.Key.enabled && kv.Key.gameObject.activeInHierarchy) hidden |= kv.Value;
            SetHandScale(Slot.RHand, (hidden & 1) != 0);
            SetHandScale(Slot.LHand, (hidden & 2) != 0);
        }
        /// <summary>
        /// Scaling the hand bone shrinks the skinned hand and every bone below it; 1 restores
        /// normal size.
        /// </summary>
        private const float HandScale = 0.001f;
        private void SetHandScale(Slot hand, bool hidden)
        {
            Transform hb = leo[(int)hand];
            if (hb != null) hb.localScale = hidden ? Vector3.one * HandScale : Vector3.one;
        }
        // Which hand (1 = right, 2 = left) a piece belongs to, from its weighted bones.
        private int HandSide(Renderer r)
        {
            Transform rh = re4[(int)Slot.RHand], lh = re4[(int)Slot.LHand];
            int side = 0;
            if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null && smr.bones != null)
                foreach (Transform b in WeightedBones(smr))
                {
                    if (rh != null && (b == rh || b.IsChildOf(rh))) side |= 1;
                    if (lh != null && (b == lh || b.IsChildOf(lh))) side |= 2;
                }
            if (side == 0 && rh != null && r.transform.IsChildOf(rh)) side = 1;
            if (side == 0 && lh != null && r.transform.IsChildOf(lh)) side = 2;
            if (side == 0)
            {   // otherwise guess the side from the name; 3 = both
                string n = r.name.ToLowerInvariant();
                side = n.Contains("left") ? 2 : n.Contains("right") ? 1 : 3;
            }
            return side;
        }
        // Keeps an RE4 hand mesh on screen, optionally tinted.
        private void KeepRe4Hand(Renderer r)
        {
            // Records the side before any tint, so SwapHands can shrink the matching model hand.
            re4HandRenderers[r] = HandSide(r);
            if (handTint.HasValue)
            {   // recolour only this renderer
                // A property block changes only this renderer; the shared materials are not
                // modified.
                var block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                Color t = handTint.Value;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    foreach (string prop in new[] { "_BaseColor", "_Color" })
                        if (m.HasProperty(prop)) { Color c = m.GetColor(prop); block.SetColor(prop, new Color(c.r * t.r, c.g * t.g, c.b * t.b, c.a)); }
                }
                r.SetPropertyBlock(block);
            }
            // Logged for the first kept hand only, and not for rack suits.
            if (!handsLogged && !onRack && Plugin.Cfg.LogRig.Value)
            {
                handsLogged = true;
                Plugin.Log.LogInfo("RE9 suit " + skin.Key + ": showing RE4's hand mesh '" + r.name + "' in place of the RE9 hands.");
            }
        }

        // "r, g, b" in 0..1; null when empty or malformed.
        private static Color? ParseTint(string text)
        {
            // Parsed with the invariant culture; parts after the third are ignored and each value
            // is clamped, so "1.2, 0.5, 0.3" gives (1, 0.5, 0.3) while "1, x, 0" gives null.
            if (string.IsNullOrWhiteSpace(text)) return null;
            string[] parts = text.Split(',');
            if (parts.Length < 3) return null;
            float[] v = new float[3];
            for (int i = 0; i < 3; i++)
                if (!float.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v[i]))
                    return null;
            return new Color(Mathf.Clamp01(v[0]), Mathf.Clamp01(v[1]), Mathf.Clamp01(v[2]), 1f);
        }

        // Head renderers cast shadows only while the local camera sits inside the head.
        private void HideHeadInFirstPerson()
        {
            // Head renderers are collected in Start; before that this does nothing.
            if (headRenderers == null) return;
            bool inside = false;
            GameNetcodeStuff.PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // A rebound model's head is the RE4 head bone, otherwise the model's own head.
            Transform head = rebound ? re4[(int)Slot.Head] : leo[(int)Slot.Head];
            if (local != null && local.gameplayCamera != null && head != null)
                inside = Vector3.Distance(local.gameplayCamera.transform.position, head.position) < 0.6f;
            foreach (Renderer r in headRenderers)
                if (r != null) r.shadowCastingMode = inside ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
        }

        // The hatchet stands in for RE4's knife while the knife is out.
        private void Re4Knife()
        {
            if (hatchet == null) return;
            bool knifeOut = knife != null && knife.gameObject.activeInHierarchy;
            if (knifeOut)
            {
                // The held knife's renderers are added to hiddenKnife; this path never clears the
                // set, so an added renderer stays off from then on.
                foreach (Renderer r in knife.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled && hiddenKnife.Add(r)) r.enabled = false;
            }
            foreach (Renderer r in hiddenKnife)
                if (r != null && r.enabled) r.enabled = false;
            // The same placement as in native mode, with knifeOut taken from whether the knife
            // object is active.
            PlaceHatchet(knifeOut);
        }

        // One-line report on the loaded model's size and the body's reach, so an unfamiliar
        // model can be checked against the RE4 hand coordinates before tuning them.
        private bool reported;
        private int reportFrames;
        /// <summary>
        /// Waits 60 posed frames, then logs once; positions are given in the local player's space
        /// when there is one.
        /// </summary>
        private void Re4Report()
        {
            if (++reportFrames < 60) return;   // after the first animated frames
            reported = true;
            GameNetcodeStuff.PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            string Rel(Vector3 p) => local != null ? local.transform.InverseTransformPoint(p).ToString("F2") : p.ToString("F2");
            // A rebound model is measured through the RE4 bones it follows, otherwise through its
            // own bones.
            Transform hipsT = rebound ? re4[(int)Slot.Hips] : leo[(int)Slot.Hips], head = rebound ? re4[(int)Slot.Head] : leo[(int)Slot.Head];
            Transform re4Head = re4[(int)Slot.Head];
            Plugin.Log.LogInfo("RE9 suit check (" + skin.Key + ", RE4 " + (rebound ? "skeleton" : "animations")
                + "): scale " + root.lossyScale.x.ToString("0.###")
                + " model scale " + (modelNode != null ? modelNode.localScale.x.ToString("0.###") : "?")
                + " hips " + (hipsT != null ? Rel(hipsT.position) : "-")
                + " head " + (head != null ? Rel(head.position) : "-")
                + " RE4 head " + (re4Head != null ? Rel(re4Head.position) : "-")
                + " (relative to the local player)");
        }

        /// <summary>
        /// Native-mode report after 30 driven frames; any exception is caught and logged as a
        /// warning so it cannot break Drive.
        /// </summary>
        private void Report()
        {
            if (++reportFrames < 30) return;   // let the first Update drive the pose
            reported = true;
            try
            {
                var sb = new StringBuilder("RE9 suit check (" + skin.Key + ", client " + player.actualClientId + "): ");
                sb.Append("active=").Append(gameObject.activeInHierarchy);
                sb.Append(" scale=").Append(root.lossyScale.x.ToString("0.###"));
                sb.Append(" offset from player=").Append((root.position - player.transform.position).ToString("F2"));
                Transform hips = leo[(int)Slot.Hips];
                if (hips != null) sb.Append(" hips=").Append(player.transform.InverseTransformPoint(hips.position).ToString("F2"));
                Transform lShoulder = leo[(int)Slot.LUpperArm], rShoulder = leo[(int)Slot.RUpperArm];
                if (lShoulder != null && rShoulder != null)
                    sb.Append(" left shoulder from right (player space)=").Append(player.transform.InverseTransformDirection(lShoulder.position - rShoulder.position).ToString("F2"));
                Transform head = leo[(int)Slot.Head];
                if (head != null) sb.Append(" head=").Append(player.transform.InverseTransformPoint(head.position).ToString("F2"));
                int drawn = 0, total = 0; bool anyNaN = false; Bounds? box = null;
                // Counts drawn renderers and unites their bounds; a bound with NaN is flagged and
                // left out of the union.
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    total++;
                    if (r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy) drawn++;
                    Bounds b = r.bounds;
                    if (float.IsNaN(b.center.x) || float.IsNaN(b.size.x)) { anyNaN = true; continue; }
                    if (box == null) box = b; else { Bounds m = box.Value; m.Encapsulate(b); box = m; }
                }
                sb.Append(" renderers shown ").Append(drawn).Append('/').Append(total);
                if (box != null) sb.Append(" bounds centre ").Append(player.transform.InverseTransformPoint(box.Value.center).ToString("F2")).Append(" size ").Append(box.Value.size.ToString("F2"));
                if (anyNaN) sb.Append(" NaN BOUNDS");
                sb.Append(" layer ").Append(LayerMask.LayerToName(gameObject.layer));
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e) { Plugin.Log.LogWarning("RE9 suit check failed: " + e.Message); }
        }

        /// <summary>
        /// Unity calls this once before the first LateUpdate; in RE4 mode it hides the RE4 meshes
        /// before showing the model and head proxy, then lets Re4Frame run.
        /// </summary>
        private void Start()
        {
            onRack = GetComponentInParent<UnlockableSuit>() != null;
            if (headProxy != null) headRenderers = headProxy.GetComponentsInChildren<Renderer>(true);
            if (re4Mode)
            {
                HideRe4Meshes();
                modelNode.gameObject.SetActive(true);
                headProxy.gameObject.SetActive(true);
                started = true; startTime = Time.time;
            }
            // Only a rack suit that was not rebound gets the relaxed pose, and a failure here is
            // logged rather than thrown.
            if (onRack && !rebound) { try { RackPose(); } catch (Exception e) { Plugin.Log.LogWarning("RE9Gameplay rack pose (" + skin.Key + "): " + e.Message); } }
        }

        // Relaxed arms for a suit shown on the rack (when un-rebound)
        private void RackPose()
        {
            // Outside RE4 mode the holder between root and model is yawed by the skin's yaw plus
            // its rack yaw.
            Transform holder = modelTop.parent;
            if (!re4Mode && holder != null && holder != root)
                holder.localRotation = Quaternion.Euler(0, skin.Yaw + skin.RackYaw, 0);
            // Bones are resolved afresh from modelTop instead of using leo, which may still be
            // empty when the suit never got a native player.
            Transform[] rb = HumanBones.Resolve(modelTop, skin.BoneOverrides, null, null);
            Vector3 up = root.up;
            Vector3 fwd = holder != null ? holder.forward : root.forward;

            // push each elbow away from the body's centre-line
            Transform hips = rb[(int)Slot.Hips];
            // The outward direction for each arm is its shoulder's offset from the hips, flattened
            // against up; a shoulder right above the hips gets no outward push.
            Vector3 bodyCentre = hips != null ? hips.position : root.position;
            (Transform a, Transform b, Transform hand)[] sides =
                { (rb[(int)Slot.LUpperArm], rb[(int)Slot.LLowerArm], rb[(int)Slot.LHand]), (rb[(int)Slot.RUpperArm], rb[(int)Slot.RLowerArm], rb[(int)Slot.RHand]) };
            foreach (var s in sides)
            {
                if (s.a == null || s.b == null || s.hand == null) continue;
                Vector3 dir = Vector3.ProjectOnPlane(s.a.position - bodyCentre, up);
                dir = dir.sqrMagnitude > 0.00000001f ? dir.normalized : Vector3.zero;
                Vector3 want = (-up + dir * 0.3f).normalized;      // upper arm angles out and down slightly
                // FromToRotation turns the upper arm so its shoulder-to-elbow direction points
                // mostly down and 0.3 outward; the forearm is then aimed in the same way.
                s.a.rotation = Quaternion.FromToRotation(s.b.position - s.a.position, want) * s.a.rotation;
                Vector3 want2 = (-up + dir * 0.22f + fwd * 0.18f).normalized; // forearm bends forward-out, like holding something
                s.b.rotation = Quaternion.FromToRotation(s.hand.position - s.b.position, want2) * s.b.rotation;
            }
        }

        // ------------------------------------------------------------------ setup

        private void Setup()
        {
            try
            {
                // The player's body renderer supplies both the root bone to resolve from and the
                // bind poses for the native rest.
                SkinnedMeshRenderer bodySmr = player.thisPlayerModel;
                if (bodySmr == null || bodySmr.rootBone == null)
                { failed = true; Plugin.Log.LogWarning("RE9Gameplay: native body rig not found"); return; }

                // Resolve the native skeleton from the root bone's parent when there is one.
                Transform natRoot = bodySmr.rootBone.parent != null ? bodySmr.rootBone.parent : bodySmr.rootBone;
                // The bone resolution log is built only when LogRig is on; sb stays null otherwise
                // and every append is skipped.
                var sb = Plugin.Cfg.LogRig.Value ? new StringBuilder() : null;
                sb?.AppendLine("RE9Gameplay rig for " + skin.Key + "\n Native (" + natRoot.name + "):");
                Transform[] natBase = HumanBones.Resolve(natRoot, skin.BoneOverrides, "native.", sb);
                sb?.AppendLine(" Leon (" + modelTop.name + "):");
                Transform[] leoBase = HumanBones.Resolve(modelTop, skin.BoneOverrides, null, sb);
                Array.Copy(natBase, nat, nat.Length);
                Array.Copy(leoBase, leo, leo.Length);

                // Without hips on both rigs the retarget cannot place the body, so setup fails and
                // prints the resolution log if there is one.
                if (nat[(int)Slot.Hips] == null || leo[(int)Slot.Hips] == null)
                    { failed = true; Plugin.Log.LogWarning("RE9Gameplay: could not find the hips on " + (nat[(int)Slot.Hips] == null ? "the LC rig" : skin.Model) + ". Set Debug.LogRig = true and add a \"bones\" map in characters.json."); if (sb != null) Plugin.Log.LogInfo(sb.ToString()); return; }

                // Every native bind pose is taken into world space through the body renderer's
                // matrix; natInv then moves the result into player space.
                var natBinds = RestMatrices(new[] { bodySmr }, t => bodySmr.transform.localToWorldMatrix);
                Matrix4x4 natInv = player.transform.worldToLocalMatrix;
                Matrix4x4 topWorld = modelTop.localToWorldMatrix;
                // Every model renderer's bind poses go through modelTop's matrix, whatever
                // renderer they belong to; rootInv then moves them into root space.
                var leoBinds = RestMatrices(root.GetComponentsInChildren<SkinnedMeshRenderer>(true), t => topWorld);
                Matrix4x4 rootInv = root.worldToLocalMatrix;
                for (int s = 0; s < (int)Slot.Count; s++)
                {
                    if (nat[s] != null)
                    {
                        Matrix4x4 m = natInv * Rest(nat[s], natBinds);
                        natRest[s] = Rot(m);
                        natPos[s] = m.GetColumn(3);
                    }
                    if (leo[s] != null)
                    {
                        Matrix4x4 m = rootInv * Rest(leo[s], leoBinds);
                        leoRest[s] = Rot(m);
                        leoPos[s] = m.GetColumn(3);
                    }
                }
                // All corrections are reset before the loop, so slots skipped below stay at
                // identity rather than keep a previous player's value.
                for (int s = 0; s < (int)Slot.Count; s++) corr[s] = Quaternion.identity;
                for (int s = 0; s < (int)Slot.Count; s++)
                {
                    if (nat[s] == null || leo[s] == null) continue;
                    Slot? np = HumanBones.ChildOf((Slot)s, nat), lp = HumanBones.ChildOf((Slot)s, leo);
                    if (np == null || lp == null || np != lp) continue;
                    // Same rule as in UseRe4: corrections only where both rigs name the same child
                    // slot and both bones have length.
                    Vector3 nd = natPos[(int)np] - natPos[s], ld = leoPos[(int)lp] - leoPos[s];
                    if (nd.sqrMagnitude > 1e-8f && ld.sqrMagnitude > 1e-8f)
                        corr[s] = Quaternion.FromToRotation(ld, nd);
                }
                // The native hips' live position at setup is the standing reference; it is not
                // taken from the bind pose.
                natStand = player.transform.InverseTransformPoint(nat[(int)Slot.Hips].position);
                float nh = natStand.y, lh = leoPos[(int)Slot.Hips].y;
                // Native hips lower than 0.05 above the player's origin give a ratio of 1,
                // avoiding a huge scale from a tiny divisor.
                hipRatio = (nh > 0.05f) ? lh / nh : 1f;
                sb?.AppendLine(" hip ratio " + hipRatio.ToString("0.###"));
                if (sb != null) Plugin.Log.LogInfo(sb.ToString());
                ready = true;
            }
            catch (Exception e) { failed = true; Plugin.Log.LogError("RE9Gameplay rig setup failed: " + e); }
        }

        // Rest pose (world space) of each skinned model's bones, from its bind poses.
        private static Dictionary<Transform, Matrix4x4> RestMatrices(SkinnedMeshRenderer[] smrs, Func<Transform, Matrix4x4> space)
        {
            var dict = new Dictionary<Transform, Matrix4x4>();
            foreach (SkinnedMeshRenderer smr in smrs)
            {
                if (smr == null || smr.sharedMesh == null) continue;
                Matrix4x4[] binds = smr.sharedMesh.bindposes;
                Transform[] bones = smr.bones;
                Matrix4x4 s = space(smr.transform);
                for (int i = 0; i < bones.Length && i < binds.Length; i++)
                    if (bones[i] != null && !dict.ContainsKey(bones[i])) dict[bones[i]] = s * binds[i].inverse;
            }
            return dict;
        }

        /// <summary>
        /// Rest matrix of a bone, computing missing entries from the nearest ancestor that has one,
        /// and caching each computed result in the dictionary.
        /// </summary>
        private static Matrix4x4 Rest(Transform t, Dictionary<Transform, Matrix4x4> d)
        {
            if (d.TryGetValue(t, out Matrix4x4 v)) return v;
            // A bone without a bind pose composes its parent's rest with its own local transform;
            // with no usable ancestor it keeps its live world matrix.
            if (t.parent != null && (d.ContainsKey(t.parent) || t.parent.parent != null))
            {
                Matrix4x4 m = Rest(t.parent, d) * Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
                d[t] = m;
                return m;
            }
            // The top of a hierarchy without bind poses keeps its current world matrix.
            return t.localToWorldMatrix;
        }

        // ------------------------------------------------------- per-frame retarget

        private static Quaternion Rot(Matrix4x4 m)
        {
            // Same as Frame but from a matrix; a zero-length column gives identity.
            Vector3 f = m.GetColumn(2), u = m.GetColumn(1);
            if (f.sqrMagnitude < 1e-10f || u.sqrMagnitude < 1e-10f) return Quaternion.identity;
            return Quaternion.LookRotation(f, u);
        }

        /// <summary>
        /// Native-mode copy: w is the native bone's player-space rotation relative to its rest,
        /// applied to the corrected model rest and then to the root's world rotation.
        /// </summary>
        private void Retarget()
        {
            Quaternion invPlayer = Quaternion.Inverse(player.transform.rotation), rootRot = root.rotation;
            for (int s = 0; s < (int)Slot.Count; s++)
            {
                Transform n = nat[s], l = leo[s];
                if (n == null || l == null) continue;
                Quaternion w = invPlayer * n.rotation * Quaternion.Inverse(natRest[s]);
                l.rotation = rootRot * (w * corr[s] * leoRest[s]);
            }

            // Only the vertical hip movement is copied, scaled by hipRatio; horizontal hip offsets
            // are not.
            Transform natHips = nat[(int)Slot.Hips], leoHips = leo[(int)Slot.Hips];
            float raw = (player.transform.InverseTransformPoint(natHips.position).y - natStand.y) * hipRatio;
            // The drop is limited to 60% of the model's hip height and the rise to 20%: with hips
            // at 1.0, a raw -0.8 becomes -0.6 and a raw 0.3 becomes 0.2.
            float dy = Mathf.Clamp(raw, -leoPos[(int)Slot.Hips].y * 0.6f, leoPos[(int)Slot.Hips].y * 0.2f);
            leoHips.position = root.TransformPoint(leoPos[(int)Slot.Hips] + (Vector3.up * dy));
        }

        // ------------------------------------------------------------------- arms

        // Aim direction from the context, else the camera, else the body's forward.
        private Vector3 AimDirection(CharacterAnimationContext ctx)
        {
            // A context vector shorter than 0.1 is treated as missing, then the camera's forward,
            // then the root's forward.
            var dir = new Vector3(ctx.AimDirection.X, ctx.AimDirection.Y, ctx.AimDirection.Z);
            if (dir.sqrMagnitude < 0.01f && player.gameplayCamera != null) dir = player.gameplayCamera.transform.forward;
            if (dir.sqrMagnitude < 0.01f) dir = root.forward;
            return dir.normalized;
        }
        private Vector3 LowReady(Vector3 aim)
        {
            // The aim is flattened onto the ground plane and pitched by LowReadyPitch about
            // root.right; a positive pitch tilts it downward.
            Vector3 flat = Vector3.ProjectOnPlane(aim, root.up);
            if (flat.sqrMagnitude < 0.0001f) flat = root.forward;
            return Quaternion.AngleAxis(skin.Aim.LowReadyPitch, root.right) * flat.normalized;
        }

        // Pitches the chest toward the aim and reaches the gun arm and the support arm to the grip.
        private void ApplyAim(Vector3 dir, float w, bool longGun)
        {
            Vector3 up = root.up, right = root.right;

            // chest/spine pitch toward the aim
            Transform chest = leo[(int)Slot.UpperChest] ?? leo[(int)Slot.Chest] ?? leo[(int)Slot.Spine];
            if (chest != null)
            {
                Vector3 flat = Vector3.ProjectOnPlane(dir, up);
                if (flat.sqrMagnitude > 0.0001f)
                {
                    // The aim's pitch from the horizon is clamped to ±70°, then scaled by the
                    // chest share and the weight: 30° with a share of 0.5 and full weight turns
                    // the chest 15°.
                    float pitch = Mathf.Clamp(Vector3.SignedAngle(flat, dir, right), -70f, 70f);
                    chest.rotation = Quaternion.AngleAxis(pitch * skin.Aim.ChestPitchShare * w, right) * chest.rotation;
                }
            }

            Transform sh = leo[(int)Slot.RUpperArm], el = leo[(int)Slot.RLowerArm], hand = leo[(int)Slot.RHand];
            Transform sp = leo[(int)Slot.LUpperArm], ep = leo[(int)Slot.LLowerArm], gp = leo[(int)Slot.LHand];
            if (sh == null || el == null || hand == null) return;
            float armLen = Vector3.Distance(sh.position, el.position) + Vector3.Distance(el.position, hand.position);
            // a scales the fixed offsets by arm size against 0.58: an arm of 0.7 gives a ≈ 1.21,
            // so the 0.1 pistol lift becomes about 0.12.
            float a = armLen / 0.58f;                                  // scale with the model's proportions

            Vector3 palm, support;
            if (!longGun)
            {
                // pistol: held centred in front of the chest, the support hand cupping it
                Vector3 centre = sp != null ? (sh.position + sp.position) * 0.5f : sh.position - right * (0.18f * a);
                palm = centre + up * (0.1f * a) + dir * (armLen * skin.Aim.ReachPistol);
                support = palm - right * (0.035f * a) - up * (0.02f * a) - dir * (0.02f * a);
            }
            else
            {
                // long gun: held at the shoulder, the support hand forward along the barrel
                palm = sh.position + dir * (armLen * skin.Aim.ReachLong) - right * (0.05f * a) - up * (0.03f * a);
                support = palm + dir * (skin.Aim.SupportForward * a) - right * (0.06f * a) - up * (0.04f * a);
            }
            // The hint sits right of, below and behind the shoulder, so the elbow bends out and
            // down.
            Vector3 hint = sh.position + right * (0.3f * a) - up * (0.35f * a) - dir * (0.1f * a);
            // Lerping from the current hand position by w blends the IK in; at w = 0.5 the hand
            // moves halfway to the palm target.
            TwoBone(sh, el, hand, Vector3.Lerp(hand.position, palm, w), hint);

            // An authored support point is looked for only on long guns; pistols always use the
            // cupping position.
            Transform supportPt = longGun ? FindSupport() : null;
            if (supportPt != null)
            {   // an authored support point on the held gun places the support hand
                Vector3 local = handProxy.InverseTransformPoint(supportPt.position);
                PredictGrip(dir, out Vector3 gripPos, out Quaternion gripRot);
                // The point's offset under the hand proxy is scaled to world size and rotated by
                // the grip frame, giving the support hand's target on the held gun.
                support = gripPos + gripRot * Vector3.Scale(local, handProxy.lossyScale);
            }

            if (sp != null && ep != null && gp != null)
            {
                // The support hint mirrors the gun arm's hint to the left side.
                Vector3 supportHint = sp.position - right * (0.3f * a) - up * (0.35f * a) - dir * (0.1f * a);
                TwoBone(sp, ep, gp, Vector3.Lerp(gp.position, support, w), supportHint);
            }
        }

        // A long gun by its inventory width, else by its id.
        private static bool IsLongGun(string weaponId)
        {
            if (string.IsNullOrEmpty(weaponId)) return false;
            ItemDefinition item = null;
            try { item = GameApi.FindItem(weaponId); } catch (Exception) { }
            if (item != null) return item.Width >= 6;
            // Without an item, the id minus an "re4:" prefix is matched against case-sensitive
            // substrings.
            string id = weaponId.StartsWith("re4:") ? weaponId.Substring(4) : weaponId;
            return id.Contains("shotgun") || id.Contains("rifle") || id.Contains("riot") || id.Contains("striker")
                || id.Contains("typewriter") || id.Contains("thrower") || id.Contains("rocket") || id.Contains("bow") || id.Contains("p_r_l");
        }

        // Knife swing: the gun hand runs low-forward, up to the side, then cuts across and down.
        private void ApplySwing(float t, float w)
        {
            Transform sh = leo[(int)Slot.RUpperArm], el = leo[(int)Slot.RLowerArm], h = leo[(int)Slot.RHand];
            if (sh == null || el == null || h == null) return;
            float armLen = Vector3.Distance(sh.position, el.position) + Vector3.Distance(el.position, h.position);
            Vector3 right = root.right, up = root.up, fwd = root.forward;
            Vector3 reach = new Vector3(0.15f, -0.55f, 0.35f);        // low and forward
            Vector3 apex = new Vector3(0.3f, 0.4f, 0.05f);            // raised out to the side
            Vector3 strike = new Vector3(-0.3f, -0.3f, 0.7f);         // across and down
            Vector3 off;
            // Each stretch is eased with Smooth; at t = 0.15 the factor is 0.5, so the offset is
            // halfway between reach and apex, (0.225, -0.075, 0.2).
            if (t < 0.3f) off = Vector3.Lerp(reach, apex, Smooth(t / 0.3f));
            else if (t < 0.55f) off = Vector3.Lerp(apex, strike, Smooth((t - 0.3f) / 0.25f));
            else off = Vector3.Lerp(strike, reach, Smooth((t - 0.55f) / 0.45f));
            Vector3 target = sh.position + (right * off.x + up * off.y + fwd * off.z) * armLen;
            // The hint is right of and slightly below the shoulder, keeping the elbow out to the
            // side during the swing.
            Vector3 hint = sh.position + right * (0.35f * armLen) - up * (0.15f * armLen);
            TwoBone(sh, el, h, Vector3.Lerp(h.position, target, w), hint);

            Transform chest = leo[(int)Slot.UpperChest] ?? leo[(int)Slot.Chest];
            if (chest != null)
            {
                // twist the torso the same way, slightly
                float twist = t < 0.3f ? Mathf.Lerp(0f, 20f, t / 0.3f) : t < 0.55f ? Mathf.Lerp(20f, -25f, (t - 0.3f) / 0.25f) : Mathf.Lerp(-25f, 0f, (t - 0.55f) / 0.45f);
                chest.rotation = Quaternion.AngleAxis(twist * w, up) * chest.rotation;
            }
        }

        /// <summary>
        /// Smoothstep 3x² - 2x³ on a clamped input: 0 at 0, 0.5 at 0.5, 1 at 1, flat at both ends.
        /// </summary>
        private static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        /// <summary>
        /// The bool parameter hides the knife field inside this method; here knife means only
        /// whether the knife is out.
        /// </summary>
        private void PlaceHatchet(bool knife)
        {
            if (hatchet == null) return;
            // A rebound model's hips are the RE4 hips, otherwise the model's own.
            Transform hips = rebound ? re4[(int)Slot.Hips] : leo[(int)Slot.Hips];
            if (knife)
            {
                // Into the hand, on the held knife when there is one, else just past the palm.
                if (hatchet.parent != handProxy)
                    SetHatchetParent(handProxy, Vector3.zero, Quaternion.identity);
                // Without a measurable held knife, the hatchet sits palmDist along the proxy's
                // forward; palmDist 0.07 on a proxy scaled 0.5 gives a local offset of 0.14.
                if (!HatchetOnKnife())
                {
                    hatchet.localRotation = Quaternion.identity;
                    hatchet.localPosition = Vector3.forward * (palmDist / Mathf.Max(0.0001f, handProxy.lossyScale.z));
                }
                if (!hatchet.gameObject.activeSelf) hatchet.gameObject.SetActive(true);
            }
            else if (skin.Holster && hips != null)
            {
                // Holstered: placed relative to the hips, like a belt-worn sheath.
                if (hatchet.parent != root)
                    SetHatchetParent(root, Vector3.zero, Quaternion.identity);
                float s = modelTop.lossyScale.x;
                // Holster offset is scaled by the model's size and turned with the facing, so it
                // stays at the same spot on the body as the character turns.
                hatchet.position = hips.position + Facing * (skin.HolsterOffset * s);
                hatchet.rotation = Facing * Quaternion.Euler(skin.HolsterEuler);
                if (!hatchet.gameObject.activeSelf) hatchet.gameObject.SetActive(true);
            }
            else if (hatchet.gameObject.activeSelf) hatchet.gameObject.SetActive(false);
        }

        // Seats the hatchet on the held knife's long axis, at the point nearest the palm.
        private bool HatchetOnKnife()
        {
            if (knife == null || !MeasureKnife()) return false;
            Transform wrist = re4[(int)Slot.RHand] ?? leo[(int)Slot.RHand];
            Transform forearm = re4[(int)Slot.RLowerArm] ?? leo[(int)Slot.RLowerArm];
            if (wrist == null) return false;
            Vector3 along = forearm != null ? wrist.position - forearm.position : CharForward;
            if (along.sqrMagnitude < 1e-8f) along = CharForward;
            along.Normalize();
            // The palm point lies palmDist past the wrist along the forearm.
            Vector3 palm = wrist.position + along * palmDist;
            Vector3 axis = knife.TransformVector(knifeAxis);
            float half = axis.magnitude * knifeHalf;
            if (half < 1e-5f) return false;
            axis.Normalize();
            Vector3 centre = knife.TransformPoint(knifeCentre);
            // The axis is flipped to point from the palm side toward the centre, so the clamped
            // offset below is never positive and the grip lands on the palm's half of the blade.
            if (Vector3.Dot(centre - palm, axis) < 0f) axis = -axis;
            // The palm is projected onto the axis and clamped to the knife's length: half 0.1 with
            // the palm 0.15 beyond the centre gives the end point.
            float offset = Mathf.Clamp(Vector3.Dot(palm - centre, axis), -half, half);
            Vector3 grip = centre + axis * offset;
            Vector3 face = Vector3.ProjectOnPlane(along, axis);
            if (face.sqrMagnitude < 1e-6f) face = Vector3.ProjectOnPlane(CharForward, axis);
            if (face.sqrMagnitude < 1e-6f) return false;
            // The hatchet's up runs along the knife axis and its forward is the forearm direction
            // with its axial part removed.
            hatchet.SetPositionAndRotation(grip, Quaternion.LookRotation(face.normalized, axis));
            return true;
        }

        // The knife model's centre, longest axis and half-length in its own space, measured once per knife.
        private Transform measuredKnife;
        private Vector3 knifeAxis, knifeCentre;
        private float knifeHalf;
        private bool MeasureKnife()
        {
            // Measured once per knife object; asking again for the same knife returns the cached
            // result.
            if (measuredKnife == knife) return knifeHalf > 0;
            measuredKnife = knife;
            knifeHalf = 0;
            Bounds? all = null;
            Matrix4x4 toKnifeLocal = knife.worldToLocalMatrix;
            foreach (Renderer r in knife.GetComponentsInChildren<Renderer>(true))
            {
                // Skinned renderers give their shared mesh, plain ones their MeshFilter's;
                // renderers without a mesh are skipped.
                Mesh mesh = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                Matrix4x4 toMesh = toKnifeLocal * r.transform.localToWorldMatrix;
                Bounds b = mesh.bounds;
                // All eight corners of each mesh's bounds are taken into the knife's local space
                // and united, giving bounds that include rotated parts.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = toMesh.MultiplyPoint3x4(c);
                    if (all == null) all = new Bounds(p, Vector3.zero);
                    else { Bounds u = all.Value; u.Encapsulate(p); all = u; }
                }
            }
            if (all == null) return false;
            Vector3 size = all.Value.size;
            knifeCentre = all.Value.center;
            // The longest local axis becomes the knife axis; ties go to x, then y.
            if (size.x >= size.y && size.x >= size.z) { knifeAxis = Vector3.right; knifeHalf = size.x * 0.5f; }
            else if (size.y >= size.z) { knifeAxis = Vector3.up; knifeHalf = size.y * 0.5f; }
            else { knifeAxis = Vector3.forward; knifeHalf = size.z * 0.5f; }
            return knifeHalf > 0;
        }

        // Reparents the hatchet, keeping its world scale.
        private void SetHatchetParent(Transform parent, Vector3 localPos, Quaternion localRot)
        {
            Vector3 before = hatchet.lossyScale;
            hatchet.SetParent(parent, false);
            hatchet.localPosition = localPos;
            hatchet.localRotation = localRot;
            Vector3 p = parent.lossyScale;
            hatchet.localScale = new Vector3(before.x / Mathf.Max(0.0001f, p.x), before.y / Mathf.Max(0.0001f, p.y), before.z / Mathf.Max(0.0001f, p.z));
        }

        private Transform supportPoint;
        private float nextSupportSearch;

        // The active "support" point under the hand proxy, searched at most twice a second.
        private Transform FindSupport()
        {
            if (handProxy == null) return null;
            // A cached point is kept while it is active and still under the hand proxy.
            if (supportPoint != null && supportPoint.gameObject.activeInHierarchy && supportPoint.IsChildOf(handProxy)) return supportPoint;
            if (Time.time < nextSupportSearch) return null;
            nextSupportSearch = Time.time + 0.5f;
            supportPoint = null;
            // Only active transforms are searched; the first one named exactly "support" is used.
            foreach (Transform t in handProxy.GetComponentsInChildren<Transform>(false))
            {
                if (t.name == "support") { supportPoint = t; break; }
            }
            return supportPoint;
        }

        // Where the gun hand holds the grip, and the grip's frame along the aim.
        private void PredictGrip(Vector3 aimDir, out Vector3 palm, out Quaternion frame)
        {
            // Uses the right hand as it is now, after the gun-arm IK in ApplyAim has moved it.
            palm = leo[(int)Slot.RHand].position;
            frame = LookSafe(aimDir, root.up);
        }

        // -------------------------------------------------------- anchors / other bones

        private void UpdateAnchors(Vector3 aimDir)
        {
            // The wrist is always the model's right hand; a rebound model takes the elbow from the
            // RE4 rig.
            Transform w = leo[(int)Slot.RHand], e = rebound ? re4[(int)Slot.RLowerArm] : leo[(int)Slot.RLowerArm];
            if (w != null && handProxy != null)
            {
                Vector3 fwd = e != null ? (w.position - e.position) : root.forward;   // along the forearm
                if (fwd.sqrMagnitude < 1e-8f) fwd = root.forward;
                fwd.Normalize();
                float forearm = e != null ? Vector3.Distance(w.position, e.position) : 0.25f;
                handProxy.position = w.position;
                // With a forearm of 0.25 this gives 0.07, the starting value; without an elbow the
                // length falls back to 0.25.
                palmDist = forearm * 0.28f;
                // aiming: the proxy looks along the aim; otherwise along the forearm
                Quaternion reach = LookSafe(aimDir, root.up);
                Quaternion grip = LookSafe(fwd, Vector3.Cross(fwd, CharRight));
                // The switch at aimW 0.5 is a hard cut, not a blend between the two rotations.
                handProxy.rotation = aimW >= 0.5f ? reach : grip;
            }
            // Head/chest proxies follow the matching bones.
            Transform head = rebound ? re4[(int)Slot.Head] : leo[(int)Slot.Head];
            if (head != null && headProxy != null)
            {
                headProxy.position = head.position;
                headProxy.rotation = head.rotation;
            }
            Transform chestBone = rebound ? (re4[(int)Slot.Chest] ?? re4[(int)Slot.Spine]) : (leo[(int)Slot.UpperChest] ?? leo[(int)Slot.Chest] ?? leo[(int)Slot.Spine]);
            if (chestBone != null && chestProxy != null)
            {
                chestProxy.position = chestBone.position;
                chestProxy.rotation = chestBone.rotation;
            }
        }

        /// <summary>
        /// LookRotation with fallbacks: a zero forward becomes root forward, and an up parallel to
        /// forward is replaced by one built from root.right, else root.forward.
        /// </summary>
        private Quaternion LookSafe(Vector3 forward, Vector3 up)
        {
            if (forward.sqrMagnitude < 1e-8f) forward = root.forward;
            if (Vector3.Cross(forward, up).sqrMagnitude < 1e-6f)
                up = Vector3.Cross(forward, root.right).sqrMagnitude > 1e-6f ? Vector3.Cross(root.right, forward) : root.forward;
            return Quaternion.LookRotation(forward, up);
        }

        // ------------------------------------------------------------------- IK

        internal static void TwoBone(Transform shoulder, Transform elbow, Transform hand, Vector3 target, Vector3 hint)
        {
            Vector3 a = shoulder.position, b = elbow.position, c = hand.position;
            Vector3 B = b - a, F = c - b, A = c - a, TA = target - a;
            float lenB = B.magnitude, lenF = F.magnitude, lenA = A.magnitude, lenTA = TA.magnitude;
            // Any zero-length bone, zero shoulder-to-hand span or target on the shoulder leaves
            // the chain untouched.
            if (lenB < 1e-5f || lenF < 1e-5f || lenA < 1e-5f || lenTA < 1e-5f) return;

            float maxReach = (lenB + lenF) * 0.999f;
            // The target distance is kept between |upper - lower| and 99.9% of full reach; with
            // bones of 0.3 and 0.28 that range is about 0.0201 to 0.579.
            lenTA = Mathf.Clamp(lenTA, Mathf.Abs(lenB - lenF) + 0.0001f, maxReach);
            // c0 is the elbow's current inner angle and c1 the one needed at the target distance,
            // both from the law of cosines.
            float c0 = TriangleAngle(lenA, lenB, lenF), c1 = TriangleAngle(lenTA, lenB, lenF);

            // The bend axis is the plane of the current arm; a straight arm falls back to the
            // plane with the hint, then with the target, then world up.
            Vector3 bP = Vector3.Cross(B, F);
            if (bP.sqrMagnitude < 1e-8f) bP = Vector3.Cross(hint - a, F);
            if (bP.sqrMagnitude < 1e-8f) bP = Vector3.Cross(TA, F);
            if (bP.sqrMagnitude < 1e-8f) bP = Vector3.up;
            bP.Normalize();

            // bend is half of c0 - c1 because a quaternion stores sine and cosine of half its
            // angle; the elbow turns by the full difference.
            float bend = 0.5f * (c0 - c1), s = Mathf.Sin(bend), co = Mathf.Cos(bend);
            elbow.rotation = new Quaternion(bP.x * s, bP.y * s, bP.z * s, co) * elbow.rotation;

            A = hand.position - a;
            // The elbow bend has already set the distance, so a direction-only rotation at the
            // shoulder brings the hand onto the target.
            shoulder.rotation = Quaternion.FromToRotation(A, TA) * shoulder.rotation;

            A = hand.position - a;
            float AA = A.sqrMagnitude;
            if (AA > 1e-8f)
            {
                Vector3 eb = elbow.position - a, eT = hint - a;
                // Both the elbow and the hint are projected onto the plane across the
                // shoulder-to-hand line, so the last rotation only rolls the arm about that line.
                Vector3 ebP = eb - A * (Vector3.Dot(eb, A) / AA); Vector3 eTP = eT - A * (Vector3.Dot(eT, A) / AA);
                float reach = lenB + lenF;
                // The roll is skipped when the elbow lies almost on the line, within 0.1% of reach
                // squared, where its direction is unstable.
                if (ebP.sqrMagnitude > reach * reach * 0.001f && eTP.sqrMagnitude > 1e-8f)
                    shoulder.rotation = Quaternion.FromToRotation(ebP, eTP) * shoulder.rotation;
            }
        }

        private static float TriangleAngle(float opposite, float side1, float side2)
        {
            // Law of cosines, clamped so rounding never gives NaN: sides 3 and 4 with 5 opposite
            // give 90°.
            return Mathf.Acos(Mathf.Clamp((side1 * side1 + side2 * side2 - opposite * opposite) / (side1 * side2) / 2f, -1f, 1f));
        }
    }
}
