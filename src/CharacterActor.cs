/*
 * Wraps one game Character as a studio object that can be Posed, Frozen, left to Physics or handed
 * to its AI, and supplies position, rotation, bounds and ray hits for selection and gizmos.
 * SetMode is the single switch: it reads the current pose, toggles ragdoll kinematics and the AI
 * behaviours, and sets the base Frozen flag. In Posed mode, Update advances the clip time and
 * ApplyAnimationOverride samples the clip, adds limb and head offsets and captures the layout.
 * ApplyPuppetPose then re-drives every part from that capture around PosePos, and it does nothing
 * until a capture exists. LateUpdate re-applies eye and mouth textures and hiding, and Save/Load
 * round-trip all of this through ObjData, with Load setting the mode before it places the body.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

namespace ThumbnailStudio
{
    /// <summary>
    /// How an actor's body is driven. The order matches UI.ModeNames, whose index is cast to it.
    /// </summary>
    public enum ActorMode { Posed, Frozen, Physics, AI }

    /// <summary>
    /// Every body-related read goes through Ch, and almost every method returns early when Alive is
    /// false, so a destroyed Character leaves the actor inert rather than throwing.
    /// </summary>
    public class CharacterActor : StudioObject
    {
        /// <summary>
        /// Each constructor call overwrites the entry for its Character, so the newest actor wins;
        /// OnDeleted removes an entry only if it still points at the actor being deleted.
        /// </summary>
        public static readonly Dictionary<Character, CharacterActor> ByCharacter =
            new Dictionary<Character, CharacterActor>();

        public readonly Character Ch;
        public readonly bool IsPlayer;
        /// <summary>
        /// Null when the Character has no MushroomZombie component; zombie-only paths check it
        /// first.
        /// </summary>
        public readonly MushroomZombie Zombie;
        /// <summary>
        /// Filled once at construction with any MushroomZombie, Scoutmaster, Bot or
        /// BotToCharacterTranslator behaviours; HasAI and SetAI depend on this list only.
        /// </summary>
        readonly List<Behaviour> _ai = new List<Behaviour>();

        /// <summary>
        /// Starts as Physics and changes only through SetMode, which keeps kinematics, AI and the
        /// Frozen flag consistent with it.
        /// </summary>
        public ActorMode Mode { get; private set; } = ActorMode.Physics;

        /// <summary>
        /// The mouth lookup includes inactive children. Both stored rotations start from the
        /// current flat facing, so Rotation is sensible before any mode switch.
        /// </summary>
        public CharacterActor(Character ch, bool isPlayer, SpawnType spawnType, string prefab, string name)
        {
            Ch = ch;
            IsPlayer = isPlayer;
            SpawnType = spawnType;
            Prefab = prefab;
            Name = name;
            Kind = ObjKind.Actor;
            Zombie = ch.GetComponent<MushroomZombie>();
            ByCharacter[ch] = this;
            foreach (var b in ch.GetComponents<Behaviour>())
                if (b is MushroomZombie || b is Scoutmaster || b is Bot || b is BotToCharacterTranslator)
                    _ai.Add(b);
            RefreshClips();
            _mouth = ch.GetComponentInChildren<AnimatedMouth>(true);
            PoseRot = YawRotation();
            _frozenRot = PoseRot;
        }

        // ---- pivot & pose ----
        
        public override GameObject Go => Ch ? Ch.gameObject : null;
        /// <summary>
        /// The player's own character can never be removed from the scene, only reset.
        /// </summary>
        public override bool CanDelete => !IsPlayer;
        public override bool CanScale => false;
        public override string KindLabel => IsPlayer ? "Player" : "Actor";
        public bool HasAI => _ai.Count > 0;

        /// <summary>
        /// Any exception from GetBodypart becomes null, so every caller null-checks the part
        /// instead of guarding the call.
        /// </summary>
        Bodypart Part(BodypartType t)
        {
            try { return Ch.GetBodypart(t); } catch { return null; }
        }

        /// <summary>
        /// Null when the hip part is missing; Position, CapturePose and YawRotation fall back when
        /// it is.
        /// </summary>
        public Transform HipTf => Part(BodypartType.Hip)?.transform;

        // While posed, the displayed position is the pose pivot rather than the hips, so
        // gizmos/highlights sit where the posed body is placed.
        public Vector3 PosePos;
        public Quaternion PoseRot = Quaternion.identity;
        /// <summary>
        /// Frozen mode reports this rotation, and MoveTo rotates the rigid body from it to the
        /// requested one.
        /// </summary>
        Quaternion _frozenRot = Quaternion.identity;
        /// <summary>
        /// Set only by CapturePose and cleared when entering Posed; until it is true, Position
        /// reports the hips and ApplyPuppetPose is a no-op.
        /// </summary>
        bool _poseCaptured;
        // Joint hierarchy of the ragdoll parts, resolved parents-first.
        int[] _order, _parentIdx;

        /// <summary>
        /// These arrays are indexed by ragdoll part-list position. They start empty, so an
        /// uncaptured actor yields n = 0 in ApplyPuppetPose.
        /// </summary>
        Vector3[] _poseOffsets = new Vector3[0];
        Quaternion[] _poseRots = new Quaternion[0];
        Vector3[] _solvedPos = new Vector3[0];
        /// <summary>
        /// Stays -1 until BuildChain finds a Hip part; -1 makes root parts use a zero reference
        /// offset.
        /// </summary>
        int _hipIdx = -1;

        public override Vector3 Position
        {
            get
            {
                if (Mode == ActorMode.Posed && _poseCaptured) return PosePos;
                // A dead actor, or one without hips, reports the world origin.
                return Alive && HipTf ? HipTf.position : Vector3.zero;
            }
        }

        /// <summary>
        /// Computes each part's joint parent index and an order that places parents before
        /// children. For example, parts listed [Head, Torso, Hip] with Head→Torso→Hip give Hip in
        /// pass 0, Torso in pass 1 and Head in pass 2, so _order is [2, 1, 0].
        /// </summary>
        void BuildChain(List<Bodypart> parts)
        {
            int n = parts.Count;
            _parentIdx = new int[n];
            for (int i = 0; i < n; i++)
            {
                _parentIdx[i] = -1;
                var jp = parts[i] ? parts[i].jointParent : null;
                // A parent counts only when the part has both a jointParent and a joint; IndexOf
                // gives -1 when that parent is not in the list, which makes the part a root.
                if (jp && parts[i].joint) _parentIdx[i] = parts.IndexOf(jp);
                if (parts[i] && (BodypartType)parts[i].partType == BodypartType.Hip) _hipIdx = i;
            }
            var o = new List<int>();
            var done = new bool[n];
            // Each pass adds every part whose parent is already done. Without a cycle, at least
            // one part is added per pass, so n passes are enough.
            for (int pass = 0; pass < n && o.Count < n; pass++)
                for (int i = 0; i < n; i++)
                    if (!done[i] && (_parentIdx[i] < 0 || done[_parentIdx[i]]))
                    {
                        done[i] = true; o.Add(i);
                    }
            // Parts still unresolved, which can only be parts on a parent cycle, are detached and
            // appended as roots, so they are placed by hip offset instead.
            for (int i = 0; i < n; i++)
                if (!done[i]) { _parentIdx[i] = -1; o.Add(i); }
            _order = o.ToArray();
            _solvedPos = new Vector3[n];
        }

        /// <summary>Drives every body part kinematically to the captured layout: a part with a joint
        /// parent is placed through the joint anchors from its parent's solved position, any other part
        /// by its captured offset from the hips, relative to PosePos.</summary>
        public void ApplyPuppetPose()
        {
            // Without a capture there are no offsets or rotations to drive toward.
            if (Mode != ActorMode.Posed || !_poseCaptured || !Alive) return;
            var parts = Ch.refs.ragdoll.partList;
            // Parts beyond the captured arrays are skipped, which covers a part list that grew
            // after the capture.
            int n = Mathf.Min(parts.Count, _poseOffsets.Length);
            // The chain is rebuilt lazily, and again whenever the part count changes.
            if (_order == null || _order.Length != parts.Count) BuildChain(parts);
            for (int k = 0; k < _order.Length; k++)
            {
                int i = _order[k];
                if (i >= n) continue;
                var p = parts[i];
                if (!p) continue;
                var rot = _poseRots[i];
                Vector3 pos;
                int par = _parentIdx[i];
                // This makes the parent's connectedAnchor and the child's anchor meet in world
                // space. The child is put at the parent's solved position plus the parent's
                // rotated, scaled connectedAnchor, minus its own rotated, scaled anchor. The joint
                // is non-null here because BuildChain sets a parent only for parts that have one.
                if (par >= 0 && par < n && parts[par])
                {
                    var j = p.joint;
                    var pp = parts[par];
                    pos = _solvedPos[par]
                        + (_poseRots[par] * Vector3.Scale(j.connectedAnchor, pp.transform.lossyScale))
                        - (rot * Vector3.Scale(j.anchor, p.transform.lossyScale));
                }
                else
                {
                    // CapturePose measures offsets from the same hip transform, so the hip's own
                    // offset is normally zero. A root with a captured offset (0, 0.5, 0) and
                    // PosePos (2, 0, 0) lands at (2, 0.5, 0).
                    var ro = _hipIdx >= 0 && _hipIdx < n ? _poseOffsets[_hipIdx] : Vector3.zero;
                    pos = PosePos + (_poseOffsets[i] - ro);
                }
                // Children read this later in the same loop, which is why _order must list parents
                // first.
                _solvedPos[i] = pos;
                // Kinematic parts ignore gravity and joint forces, so the solved layout is not
                // pulled apart before the next frame.
                if (p.Rig && !p.Rig.isKinematic) p.Rig.isKinematic = true;
                SetPart(p, pos, rot);
            }
        }

        /// <summary>
        /// Writes both the rigidbody and the transform, so code reading either one later in the
        /// same frame sees the new placement.
        /// </summary>
        static void SetPart(Bodypart p, Vector3 pos, Quaternion rot)
        {
            var rb = p.Rig;
            if (rb)
            {
                rb.position = pos;
                rb.rotation = rot;
            }
            p.transform.SetPositionAndRotation(pos, rot);
        }

        // Posed and frozen actors report their stored rotation; live ones face their flat look direction.
        public override Quaternion Rotation
        {
            get
            {
                switch (Mode)
                {
                    case ActorMode.Posed: return PoseRot;
                    case ActorMode.Frozen: return _frozenRot;
                    default: return YawRotation();
                }
            }
        }

        /// <summary>
        /// Falls back in turn from the flat look direction to the hips' forward projected onto the
        /// ground, then to world forward. Each is rejected when its squared length is under 0.001,
        /// a length of about 0.03.
        /// </summary>
        Quaternion YawRotation()
        {
            if (!Alive) return Quaternion.identity;
            Vector3 f = Ch.data.lookDirection_Flat;
            if (f.sqrMagnitude < 0.001f && HipTf)
                f = Vector3.ProjectOnPlane(HipTf.forward, Vector3.up);
            if (f.sqrMagnitude < 0.001f) f = Vector3.forward;
            return Quaternion.LookRotation(f.normalized, Vector3.up);
        }

        /// <summary>
        /// Turns a rotation into the character's look values: the yaw is in degrees from the flat
        /// forward, and the pitch is the negated HeadTilt clamped to ±85. A rotation facing +X
        /// gives Atan2(1, 0) = 90°. A rotation whose forward is vertical uses its up vector
        /// instead, and if both are vertical the look is left unchanged.
        /// </summary>
        void SyncLook(Quaternion rot)
        {
            Vector3 f = Vector3.ProjectOnPlane(rot * Vector3.forward, Vector3.up);
            if (f.sqrMagnitude < 0.0001f)
                f = Vector3.ProjectOnPlane(rot * Vector3.up, Vector3.up);
            if (f.sqrMagnitude < 0.0001f) return;
            float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            Ch.data.lookValues = new Vector2(yaw, Mathf.Clamp(-HeadTilt, -85f, 85f));
            Ch.RecalculateLookDirections();
        }

        /// <summary>
        /// The lowest part pivot minus 0.12, as an approximate sole height below the feet'
        /// transforms.
        /// </summary>
        public override float BottomY
        {
            get
            {
                if (!Alive) return 0f;
                float min = float.MaxValue;
                foreach (var p in Ch.refs.ragdoll.partList)
                    if (p) min = Mathf.Min(min, p.transform.position.y);
                return min - 0.12f;
            }
        }

        /// <summary>
        /// Starts from a 0.3 cube at Position, so a dead actor still has a small box. It then grows
        /// by a 0.35 cube around each part.
        /// </summary>
        public override Bounds GetBounds()
        {
            var b = new Bounds(Position, Vector3.one * 0.3f);
            if (!Alive) return b;
            foreach (var p in Ch.refs.ragdoll.partList)
                if (p) b.Encapsulate(new Bounds(p.transform.position, Vector3.one * 0.35f));
            return b;
        }

        /// <summary>
        /// Picks the nearest hit among 0.45 boxes around each part pivot; dist stays float.MaxValue
        /// when nothing is hit.
        /// </summary>
        public override bool Raycast(Ray ray, out float dist)
        {
            dist = float.MaxValue;
            bool hit = false;
            if (!Alive) return false;
            foreach (var p in Ch.refs.ragdoll.partList)
            {
                if (!p) continue;
                float d;
                if (new Bounds(p.transform.position, Vector3.one * 0.45f).IntersectRay(ray, out d) && d < dist)
                {
                    dist = d;
                    hit = true;
                }
            }
            return hit;
        }

        // ---- animation clips ----

        public readonly List<AnimationClip> Clips = new List<AnimationClip>();
        /// <summary>
        /// The clip chosen from Clips; ClipTime is in seconds within it and ClipSpeed multiplies
        /// time, with negative values playing backwards.
        /// </summary>
        public AnimationClip Clip;
        public float ClipTime;
        public bool ClipPlaying = true;
        public float ClipSpeed = 1f;
        public bool AnimatorMode; // true = drive the character's Animator state directly
        /// <summary>
        /// The state name last passed to Animator.Play; setting it to null forces the next
        /// DriveAnimatorState to play again.
        /// </summary>
        string _animatorStatePlayed;

        /// <summary>
        /// Merges the animator controller's clips with the zombie's mushroom-man clips, keeps the
        /// first clip per name, and sorts the result by name so UI indices are stable.
        /// </summary>
        public void RefreshClips()
        {
            Clips.Clear();
            var a = Ch.refs.animator;
            if (a && a.runtimeAnimatorController)
                Clips.AddRange(a.runtimeAnimatorController.animationClips.Where(c => c).Distinct());
            if (Zombie && Zombie.animatorMushroomMan)
                Clips.AddRange(Zombie.animatorMushroomMan.animationClips
                    .Where(c => c && Clips.All(x => x.name != c.name)));
            var sorted = Clips.GroupBy(c => c.name).Select(g => g.First()).OrderBy(c => c.name).ToList();
            Clips.Clear();
            Clips.AddRange(sorted);
        }

        /// <summary>
        /// Returns the shortest-named clip containing "idle" and none of the excluded words,
        /// otherwise the first "idle" clip in name order, otherwise null. From "Idle", "Idle_Climb"
        /// and "IdleLong", "Idle_Climb" is excluded and "Idle" wins as the shortest.
        /// </summary>
        public AnimationClip DefaultIdleClip()
        {
            string[] bad = { "item", "climb", "crouch", "hang", "rope", "vine", "swim", "carry", "web", "sit", "fall", "lie" };
            return Clips.Where(c => NameContains(c, "idle") && !bad.Any(b => NameContains(c, b))).OrderBy(c => c.name.Length).FirstOrDefault()
                ?? Clips.FirstOrDefault(c => NameContains(c, "idle"));
        }

        /// <summary>
        /// A case-insensitive substring test on the clip name.
        /// </summary>
        internal static bool NameContains(AnimationClip c, string w) => c.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// While Posed, this keeps the game from counting a fall or passing out, and keeps the look
        /// values matching PoseRot.
        /// </summary>
        public override void Update()
        {
            if (!Alive) return;
            if (Mode == ActorMode.Posed)
            {
                Ch.data.fallSeconds = 0f;
                Ch.data.passedOut = false;
                SyncLook(PoseRot);
                if (Clip)
                {
                    // The floor avoids a modulo by zero on an empty clip.
                    float len = Mathf.Max(0.0001f, Clip.length);
                    if (ClipPlaying) ClipTime += Time.deltaTime * ClipSpeed;
                    // This wraps both ways. With len 2, 2.5 becomes 0.5, and -0.5 becomes 2 +
                    // (-0.5 % 2) = 1.5.
                    if (ClipTime > len) ClipTime %= len;
                    if (ClipTime < 0f) ClipTime = len + ClipTime % len;
                }
                if (AnimatorMode) DriveAnimatorState();
            }
            // With the zombie script disabled, the mushroom visuals follow the Mushrooms toggle
            // and are restored to full scale when shown.
            if (Zombie && !Zombie.enabled)
            {
                foreach (var v in Zombie.mushroomVisuals)
                {
                    if (!v) continue;
                    if (v.activeSelf != Mushrooms) v.SetActive(Mushrooms);
                    if (Mushrooms && v.transform.localScale.x < 1f) v.transform.localScale = Vector3.one;
                }
            }
        }

        /// <summary>
        /// Plays the clip's state on layer 0 at the normalized time ClipTime / length, so 1 s of a
        /// 4 s clip gives 0.25.
        /// </summary>
        void DriveAnimatorState()
        {
            var anim = Ch.refs.animator;
            if (!Clip || !anim) return;
            int hash = Animator.StringToHash(Clip.name);
            float norm = Clip.length > 0f ? ClipTime / Clip.length : 0f;
            // Play is reissued only when the clip changes or playback is paused; a paused state is
            // re-seeked every frame, while a playing one runs on with its speed forced.
            if (_animatorStatePlayed != Clip.name || !ClipPlaying)
            {
                if (anim.HasState(0, hash)) anim.Play(hash, 0, norm);
                _animatorStatePlayed = Clip.name;
            }
            Ch.refs.animations.ForceSpeed(ClipPlaying ? ClipSpeed : 0f);
        }

        // ---- mode control ----

        public void SetMode(ActorMode mode)
        {
            // Rotation and Position both depend on Mode, so they are read before Mode is
            // reassigned.
            if (!Alive) return;
            Quaternion curRot = Rotation;
            Vector3 curPos = Position;
            // Switching INTO posed re-captures the layout from wherever the body actually is,
            // so a fresh pose or ragdoll pose always starts square.
            if (mode == ActorMode.Posed && Mode != ActorMode.Posed)
            {
                PosePos = curPos;
                _poseCaptured = false;
            }
            Mode = mode;
            var rag = Ch.refs.ragdoll;
            switch (mode)
            {
                case ActorMode.Posed:
                    SetAI(false);
                    rag.ToggleKinematic(true);
                    Ch.data.passedOut = false;
                    Ch.data.fallSeconds = 0;
                    PoseRot = curRot;
                    // A default idle is picked only when nothing is chosen and animator mode is
                    // off, so a loaded or user-picked clip survives the switch.
                    if (Clip == null && !AnimatorMode)
                        Clip = DefaultIdleClip();
                    // Clearing this forces DriveAnimatorState to re-enter the state on the next
                    // update.
                    _animatorStatePlayed = null;
                    break;
                case ActorMode.Frozen:
                    SetAI(false);
                    rag.ToggleKinematic(true);
                    _frozenRot = curRot;
                    break;
                case ActorMode.Physics:
                    SetAI(false);
                    rag.ToggleKinematic(false);
                    // Stops the velocity left from kinematic moves so the body does not fling when
                    // physics resumes.
                    rag.HaltBodyVelocity(true);
                    Ch.refs.animations.ResetForceSpeed();
                    // Carries the facing shown while Posed or Frozen over into the live look
                    // direction.
                    SyncLook(curRot);
                    break;
                case ActorMode.AI:
                    rag.ToggleKinematic(false);
                    rag.HaltBodyVelocity(true);
                    Ch.refs.animations.ResetForceSpeed();
                    SetAI(true);
                    break;
            }
            // The base Frozen flag is true exactly for Posed and Frozen.
            Frozen = mode == ActorMode.Posed || mode == ActorMode.Frozen;
        }

        /// <summary>
        /// Freezing keeps an already Posed actor posed and otherwise uses Frozen. Unfreezing always
        /// sends a player to Physics, sends Frozen or Posed non-players to Physics, and leaves
        /// other modes, such as AI, as they are.
        /// </summary>
        public override void SetFrozen(bool frozen)
        {
            if (frozen) SetMode(Mode == ActorMode.Posed ? ActorMode.Posed : ActorMode.Frozen);
            else SetMode(IsPlayer ? ActorMode.Physics
                : (Mode == ActorMode.Frozen || Mode == ActorMode.Posed) ? ActorMode.Physics : Mode);
        }

        /// <summary>
        /// Enabling does not reactivate the bite collider; only the disabling path touches it.
        /// </summary>
        void SetAI(bool on)
        {
            foreach (var b in _ai) if (b) b.enabled = on;
            // The zombie's bite collider is switched off separately from its AI script.
            if (Zombie && !on && Zombie.biteColliderObject) Zombie.biteColliderObject.SetActive(false);
        }

        // ---- transform ----

        public override void MoveTo(Vector3 pos, Quaternion rot)
        {
            if (!Alive) return;
            var rag = Ch.refs.ragdoll;
            // Uses Position from before the move, which is the hips in live modes.
            Vector3 delta = pos - Position;
            switch (Mode)
            {
                case ActorMode.Posed:
                    // Record the requested pivot and facing; re-apply the captured layout if there is one.
                    PosePos = pos;
                    PoseRot = rot;
                    SyncLook(rot);
                    if (_poseCaptured) ApplyPuppetPose();
                    break;
                case ActorMode.Frozen:
                    // Rotate the whole body rigidly about the pivot.
                    Quaternion dr = rot * Quaternion.Inverse(_frozenRot);
                    // Cached before the loop, because moving the hip part would otherwise change
                    // Position partway through.
                    Vector3 oldPos = Position;
                    foreach (var part in rag.partList)
                    {
                        if (!part) continue;
                        var t = part.transform;
                        SetPart(part, pos + dr * (t.position - oldPos), dr * t.rotation);
                    }
                    _frozenRot = rot;
                    break;
                default:
                    // Live modes: move the whole body via its rigs, face via the look direction.
                    if (delta.sqrMagnitude > 1e-08f)
                        rag.MoveAllRigsInDirection(delta);
                    SyncLook(rot);
                    break;
            }
        }

        /// <summary>Snapshot every body part's world position relative to the hips and its world
        /// rotation, in part-list order, for ApplyPuppetPose.</summary>
        private void CapturePose()
        {
            // Offsets are world positions minus the hip position, so the hip's own entry is zero.
            var parts = Ch.refs.ragdoll.partList;
            var hip = HipTf;
            // Without hips nothing is recorded and _poseCaptured keeps its previous value.
            if (!hip) return;
            // The arrays are reallocated only when the part count changes; otherwise old entries
            // are overwritten in place.
            if (_poseOffsets.Length != parts.Count)
            {
                _poseOffsets = new Vector3[parts.Count];
                _poseRots = new Quaternion[parts.Count];
            }
            Vector3 h = hip.position;
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                // A destroyed part keeps whatever was stored for its index before.
                if (!p) continue;
                // Position from the hips, rotation from the Bodypart transform.
                _poseOffsets[i] = p.transform.position - h;
                _poseRots[i] = p.transform.rotation;
            }
            _poseCaptured = true;
        }


        // ---- posing ----

        public static readonly BodypartType[] PosableParts =
        {
            BodypartType.Hip, BodypartType.Torso, BodypartType.Arm_L, BodypartType.Arm_R,
            BodypartType.Head, BodypartType.Leg_L, BodypartType.Leg_R,
            BodypartType.Elbow_L, BodypartType.Elbow_R, BodypartType.Knee_L, BodypartType.Knee_R,
            BodypartType.Hand_L, BodypartType.Hand_R, BodypartType.Feet_L, BodypartType.Feet_R,
            BodypartType.Jaw, BodypartType.Tail,
        };

        /// <summary>
        /// Euler degrees keyed by part, interpreted in the pivot's axes. Only keys in PosableParts
        /// take effect, and zero vectors are skipped.
        /// </summary>
        public readonly Dictionary<BodypartType, Vector3> LimbOffsets = new Dictionary<BodypartType, Vector3>();
        /// <summary>
        /// In degrees: HeadTilt turns about the pivot's right axis and is also fed, negated, into
        /// the look pitch. HeadTurn turns about the pivot's up axis.
        /// </summary>
        public float HeadTilt;
        public float HeadTurn;
        public int Eyes = -1;  // -1 = default, else index into EyeOptions
        public int Mouth = -1; // -1 = normal, else AnimatedMouth.mouthTextures index
        public bool Mushrooms = true;
        public string LookPlayer;

        /// <summary>Sample the current clip onto the model, apply the limb and head offsets on top,
        /// then capture the resulting layout.</summary>
        public void ApplyAnimationOverride()
        {
            // Only Posed, live actors get an override; the capture at the end is what
            // ApplyPuppetPose later replays.
            if (Mode != ActorMode.Posed || !Alive) return;
            var anim = Ch.refs.animator;
            if (!AnimatorMode && Clip && anim)
            {
                // A sampling exception switches to animator mode for good, so later calls skip
                // sampling and Update drives the Animator instead.
                try { Clip.SampleAnimation(anim.gameObject, ClipTime); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("SampleAnimation failed, switching to animator mode: " + e.Message);
                    AnimatorMode = true;
                }
            }
            // Apply limb offsets as rotations about the chosen pivot, recomputed each
            // frame on top of the sampled pose, so they never accumulate.
            Quaternion pivot = Ch.refs.rigCreator
                ? Ch.refs.rigCreator.transform.rotation : PoseRot;
            foreach (var t in PosableParts)
            {
                Vector3 offset;
                if (!LimbOffsets.TryGetValue(t, out offset) || offset == Vector3.zero) continue;
                var part = Part(t);
                if (!part) continue;
                // Conjugating by the pivot expresses the Euler offset in pivot axes. An offset of
                // (0, 30, 0) turns the part 30° about the pivot's up.
                Quaternion dRot = pivot * Quaternion.Euler(offset) * Quaternion.Inverse(pivot);
                part.transform.rotation = dRot * part.transform.rotation;
            }
            if (HeadTilt != 0f || HeadTurn != 0f)
            {
                var head = Part(BodypartType.Head);
                if (head)
                {
                    // Turn is applied after tilt in world terms, both about pivot axes, on the
                    // head's sampled rotation.
                    Quaternion d = Quaternion.AngleAxis(HeadTurn, pivot * Vector3.up)
                        * Quaternion.AngleAxis(HeadTilt, pivot * Vector3.right);
                    head.transform.rotation = d * head.transform.rotation;
                }
            }
            CapturePose();
        }

        // Expressions (eyes/mouth) are re-applied every LateUpdate.
        public override void LateUpdate()
        {
            if (!Alive) return;
            ApplyExpressions();
            // Hiding is enforced again each frame in case the renderers were shown by other code.
            if (Hidden && !Ch.refs.customization._allRenderersHidden)
                Ch.refs.customization.HideAllRenderers();
        }

        public override void SetHidden(bool hidden)
        {
            if (!Alive) return;
            if (hidden) Ch.refs.customization.HideAllRenderers();
            else Ch.refs.customization.ShowAllRenderers();
            Hidden = hidden;
        }

        /// <summary>Candidate eye textures: the game's own eye styles plus passed-out / dead / zombie.</summary>
        public static List<KeyValuePair<string, Texture>> EyeOptions(CharacterActor a)
        {
            var list = new List<KeyValuePair<string, Texture>>();
            var cust = Singleton<Customization>.Instance;
            if (cust != null && cust.eyes != null)
                for (int i = 0; i < cust.eyes.Length; i++)
                {
                    var e = cust.eyes[i];
                    if (e != null && e.texture) list.Add(new KeyValuePair<string, Texture>("Eyes " + (i + 1), e.texture));
                }
            if (a != null && a.Alive)
            {
                var c = a.Ch.refs.customization;
                if (c.passedOutEyes) list.Add(new KeyValuePair<string, Texture>("Passed out", c.passedOutEyes));
                if (c.deadEyes) list.Add(new KeyValuePair<string, Texture>("Dead", c.deadEyes));
            }
            var z = Catalog.ZombieEyeTexture;
            if (z) list.Add(new KeyValuePair<string, Texture>("Zombie", z));
            return list;
        }

        /// <summary>
        /// Original eye textures, saved on the first override and restored, then cleared, once Eyes
        /// is set back below zero.
        /// </summary>
        Texture[] _origEyes;
        AnimatedMouth _mouth;

        public int MouthCount
        {
            get { return _mouth && _mouth.mouthTextures != null ? _mouth.mouthTextures.Length : 0; }
        }

        void ApplyExpressions()
        {
            var refs = Ch.refs.customization.refs;
            // eyes
            if (Eyes >= 0 && refs != null && refs.EyeRenderers != null)
            {
                var opts = EyeOptions(this);
                // An out-of-range index changes nothing and keeps any earlier override on screen.
                if (Eyes < opts.Count)
                {
                    if (_origEyes == null)
                        _origEyes = refs.EyeRenderers.Select(r => r ? r.material.GetTexture(CharacterCustomization.MainTex) : null).ToArray();
                    foreach (var r in refs.EyeRenderers)
                        if (r) r.material.SetTexture(CharacterCustomization.MainTex, opts[Eyes].Value);
                }
            }
            else if (_origEyes != null && refs != null && refs.EyeRenderers != null)
            {
                for (int i = 0; i < refs.EyeRenderers.Length && i < _origEyes.Length; i++)
                    if (refs.EyeRenderers[i] && _origEyes[i])
                        refs.EyeRenderers[i].material.SetTexture(CharacterCustomization.MainTex, _origEyes[i]);
                _origEyes = null;
            }
            // mouth
            if (_mouth && _mouth.mouthRenderer)
            {
                // Mouth -1 or an out-of-range index leaves the material alone; only ResetMouth
                // turns talk sprites off.
                if (Mouth >= 0 && Mouth < MouthCount)
                {
                    _mouth.mouthRenderer.material.SetInt("_UseTalkSprites", 1);
                    _mouth.mouthRenderer.material.SetTexture("_TalkSprite", _mouth.mouthTextures[Mouth]);
                }
            }
        }

        public void ResetMouth()
        {
            Mouth = -1;
            if (_mouth && _mouth.mouthRenderer)
                _mouth.mouthRenderer.material.SetInt("_UseTalkSprites", 0);
        }

        // ---- actions ----

        public void Ragdoll(float seconds)
        {
            // Drop the pose override and any AI writes before handing the body to the game.
            SetMode(ActorMode.Physics);
            // Failures from the game's Fall are logged, and the actor stays in Physics.
            try { Ch.Fall(seconds, 0f); }
            catch (Exception e) { Plugin.Log.LogWarning("Fall failed: " + e.Message); }
        }

        /// <summary>
        /// The velocity is set only on non-kinematic rigidbodies. After the switch to Physics the
        /// ragdoll is non-kinematic, so normally every body receives it.
        /// </summary>
        public void Launch(Vector3 velocity, float ragdollSeconds)
        {
            SetMode(ActorMode.Physics);
            // Any exception from Fall is swallowed here, and the launch still applies the
            // velocity.
            if (ragdollSeconds > 0) try { Ch.Fall(ragdollSeconds, 0f); } catch { }
            foreach (var rb in Ch.refs.ragdoll.rigidbodies)
                if (rb && !rb.isKinematic) rb.linearVelocity = velocity;
        }

        /// <summary>
        /// Does nothing for non-zombies; otherwise it enables the AI first, then asks the zombie to
        /// wake.
        /// </summary>
        public void WakeZombie()
        {
            if (!Zombie) return;
            SetMode(ActorMode.AI);
            try { Zombie.WakeUpFromSleep(); }
            catch (Exception e) { Plugin.Log.LogWarning(e.Message); }
        }

        /// <summary>
        /// Loads the "Skeleton" resource, lets its Skelleton component take on this character
        /// through SpawnSkelly, and returns it as a frozen local prop. It returns null with a toast
        /// when the resource is missing.
        /// </summary>
        public PropObject SpawnSkeletonCopy()
        {
            var prefab = Resources.Load<GameObject>("Skeleton");
            if (!prefab) { Studio.Toast("Skeleton prefab not found"); return null; }
            var go = UnityEngine.Object.Instantiate(prefab);
            var sk = go.GetComponent<Skelleton>();
            if (sk) sk.SpawnSkelly(Ch);
            var obj = new PropObject(go, ObjKind.Prop, "Skeleton", Name + " skeleton")
            { SpawnType = SpawnType.LocalProp };
            obj.SetFrozen(true);
            return obj;
        }

        public override void OnDeleted()
        {
            // A newer actor for the same Character keeps its entry.
            if (Ch && ByCharacter.TryGetValue(Ch, out var a) && a == this) ByCharacter.Remove(Ch);
        }

        /// <summary>
        /// Clears all posing state; with Eyes at -1, the next LateUpdate restores the original eye
        /// textures. Players return to Physics, and non-players return to AI when they have AI
        /// behaviours.
        /// </summary>
        public void Release()
        {
            LimbOffsets.Clear();
            HeadTilt = HeadTurn = 0f;
            Eyes = -1;
            ResetMouth();
            SetMode(IsPlayer ? ActorMode.Physics : (HasAI ? ActorMode.AI : ActorMode.Physics));
        }

        // ---- persistence ----

        public override ObjData Save()
        {
            var d = base.Save();
            d.mode = Mode.ToString();
            d.clip = Clip ? Clip.name : null;
            d.clipTime = ClipTime;
            d.clipPlaying = ClipPlaying;
            d.clipSpeed = ClipSpeed;
            d.animatorMode = AnimatorMode;
            d.headTilt = HeadTilt;
            d.headTurn = HeadTurn;
            d.eyes = Eyes;
            d.mouth = Mouth;
            d.mushrooms = Mushrooms;
            d.lookPlayer = LookPlayer;
            // Flattened as four floats per entry: the part type, then x, y and z. A Head offset of
            // (10, 0, 0) becomes [(float)Head, 10, 0, 0].
            var limbs = new List<float>();
            foreach (var kv in LimbOffsets)
            {
                limbs.Add((float)kv.Key);
                limbs.Add(kv.Value.x);
                limbs.Add(kv.Value.y);
                limbs.Add(kv.Value.z);
            }
            d.limbs = limbs.ToArray();
            return d;
        }

        public override void Load(ObjData d)
        {
            if (!string.IsNullOrEmpty(d.name)) Name = d.name;
            AnimatorMode = d.animatorMode;
            Clip = string.IsNullOrEmpty(d.clip) ? null
                : Clips.FirstOrDefault(c => c.name == d.clip);
            ClipTime = d.clipTime;
            ClipPlaying = d.clipPlaying;
            ClipSpeed = d.clipSpeed;
            HeadTilt = d.headTilt;
            HeadTurn = d.headTurn;
            Eyes = d.eyes;
            Mouth = d.mouth;
            Mushrooms = d.mushrooms;
            LookPlayer = d.lookPlayer;
            LimbOffsets.Clear();
            if (d.limbs != null)
                for (int i = 0; i + 3 < d.limbs.Length; i += 4)
                    LimbOffsets[(BodypartType)(int)d.limbs[i]] =
                        new Vector3(d.limbs[i + 1], d.limbs[i + 2], d.limbs[i + 3]);
            // Unknown or legacy "Frozen" modes load as Posed.
            if (!Enum.TryParse(d.mode, out ActorMode m)) m = ActorMode.Posed;
            if (m == ActorMode.Frozen) m = ActorMode.Posed;
            // The mode must be set first, because MoveTo branches on it; in Posed it stores the
            // saved transform as PosePos and PoseRot.
            SetMode(m);
            // Re-place afterwards so the body lands on the saved transform.
            MoveTo(Util.V(d.pos), Util.Q(d.rot));
            // Apply last.
            SetHidden(d.hidden);
        }
    }
}
