/*
 * Defines the objects a studio scene holds and edits. StudioObject holds id, kind, name and hidden
 * or frozen state, and exposes pose access that other code drives through MoveTo. PropObject wraps
 * an existing GameObject. Freezing a prop makes its rigidbodies kinematic, disables game-logic
 * scripts, stops animators and pauses particles, recording each so unfreezing restores it.
 * LightObject creates and owns a standalone Light. Each object writes an ObjData record in Save
 * and reads it in Load, where subclasses apply their own fields before calling the base Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;

namespace ThumbnailStudio
{
    /// <summary>
    /// What an object is. Saved by name, so the names are part of the scene format.
    /// </summary>
    public enum ObjKind { Actor, Prop, Creature, Item, Light, Backdrop }

    /// <summary>
    /// Flat save record shared by all object kinds. The float arrays hold vector and quaternion
    /// components as written by Util.F and read by Util.V and Util.Q.
    /// </summary>
    public class ObjData
    {
        public string kind, prefab, name, spawnType;
        public float[] pos, rot, scale;
        public bool frozen = true, hidden;
        public string mode, clip; public float clipTime, headTilt, headTurn;
        public bool animatorMode, clipPlaying = true; public float clipSpeed = 1f;
        public bool mushrooms = true; public int eyes = -1, mouth = -1;
        public bool disableScripts = true, pauseParticles = true;
        public string lookPlayer;
        public float[] limbs;
        public float[] color; public float intensity, range, angle, w, h, d;
        public int lightType; public bool shadows;
    }

    public abstract class StudioObject
    {
        /// <summary>
        /// Taken from a static counter starting at 1 when the object is constructed; Save does not
        /// write it, so a loaded object gets a new id.
        /// </summary>
        public readonly int Id = _nextId++;
        private static int _nextId = 1;
        public ObjKind Kind;
        public SpawnType SpawnType;
        public string Name = "Object";
        public string Prefab = "";
        public bool Frozen { get; protected set; }
        public virtual bool CanFreeze { get { return true; } }
        public virtual bool CanDelete { get { return true; } }
        public bool Hidden { get; protected set; }
        /// <summary>
        /// Only renderers this object switched off are recorded, so unhiding does not enable
        /// renderers that were already off.
        /// </summary>
        private readonly List<Renderer> _hiddenRenderers = new List<Renderer>();

        public virtual void SetHidden(bool hidden)
        {
            // Repeated calls with the same state, or on a dead object, return early so the
            // recorded list is not overwritten.
            if (hidden == Hidden || !Alive) return;
            Hidden = hidden;
            if (hidden)
            {
                _hiddenRenderers.Clear();
                foreach (Renderer r in Go.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled) { r.enabled = false; _hiddenRenderers.Add(r); }
            }
            else
            {
                foreach (Renderer r in _hiddenRenderers)
                    if (r) r.enabled = true;
                _hiddenRenderers.Clear();
            }
        }

        public abstract GameObject Go { get; }
        public abstract Vector3 Position { get; }
        public abstract Quaternion Rotation { get; }
        public abstract void MoveTo(Vector3 pos, Quaternion rot);
        public abstract void SetFrozen(bool frozen);

        public virtual bool Alive { get { return Go != null; } }
        public virtual bool CanScale { get { return true; } }
        public virtual Vector3 Scale
        {
            get { return Go.transform.localScale; }
            set { Go.transform.localScale = value; }
        }

        /// <summary>
        /// Starts as a 0.3-unit box at Position, which is returned if the object is dead or no
        /// renderer qualifies. Particle, trail and line renderers are skipped. Renderers turned off
        /// by SetHidden still count, so hiding does not change the bounds.
        /// </summary>
        public virtual Bounds GetBounds()
        {
            Bounds b = new Bounds(Position, Vector3.one * 0.3f);
            bool first = true;
            if (!Alive) return b;
            foreach (Renderer r in Go.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (!r.enabled && !_hiddenRenderers.Contains(r)) continue;
                if (first) { b = r.bounds; first = false; }
                else b.Encapsulate(r.bounds);
            }
            return b;
        }

        public virtual bool Raycast(Ray ray, out float dist)
        {
            Bounds b = GetBounds();
            // Bounds with extents over 30 units are replaced by a 1-unit box at Position for
            // picking.
            if (b.extents.magnitude > 30f)
                b = new Bounds(Position, Vector3.one);
            return b.IntersectRay(ray, out dist);
        }

        public virtual void Update() { }

        public virtual void LateUpdate() { }

        public virtual void OnDeleted() { }

        /// <summary>
        /// OnDeleted runs before the alive check, so subclass cleanup happens even if the
        /// GameObject is gone. Networked objects go through PhotonNetwork.Destroy only when in a
        /// room and owned by this client or it is master; otherwise, or if that throws, the object
        /// is destroyed locally.
        /// </summary>
        public void Delete()
        {
            OnDeleted();
            if (!Alive) return;
            PhotonView pv = Go.GetComponent<PhotonView>();
            try
            {
                if (pv != null && pv.ViewID != 0 && PhotonNetwork.InRoom && (pv.IsMine || PhotonNetwork.IsMasterClient))
                    PhotonNetwork.Destroy(Go);
                else UnityEngine.Object.Destroy(Go);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Delete failed, destroying locally: " + e.Message);
                UnityEngine.Object.Destroy(Go);
            }
        }

        public virtual float BottomY { get { return GetBounds().min.y; } }
        public void DropToGround()
        {
            if (!Alive) return;
            Bounds b = GetBounds();
            RaycastHit hit;
            // Casts down 500 units from 0.5 above the bounds' top at the pivot's x and z; with no
            // hit nothing moves.
            if (!Util.RaycastWorld(new Ray(new Vector3(Position.x, b.max.y + 0.5f, Position.z), Vector3.down), 500f, Go.transform, out hit)) return;
            // Shifts the object so its BottomY meets the hit, e.g. bottom at 1.2 over ground at 0
            // gives a drop of -1.2.
            float drop = hit.point.y - BottomY;
            MoveTo(Position + Vector3.up * drop, Rotation);
        }

        public virtual ObjData Save()
        {
            return new ObjData
            {
                kind = Kind.ToString(), spawnType = SpawnType.ToString(), prefab = Prefab, name = Name,
                pos = Util.F(Position), rot = Util.F(Rotation),
                scale = CanScale ? Util.F(Scale) : null,
                frozen = Frozen, hidden = Hidden
            };
        }

        /// <summary>
        /// Scale and pose are applied before freezing, because freezing a prop captures the current
        /// transform as the pose it holds; hidden state comes last.
        /// </summary>
        public virtual void Load(ObjData d)
        {
            if (!string.IsNullOrEmpty(d.name)) Name = d.name;
            if (d.scale != null && CanScale) Scale = Util.V(d.scale);
            MoveTo(Util.V(d.pos), Util.Q(d.rot));
            if (CanFreeze) SetFrozen(d.frozen);
            SetHidden(d.hidden);
        }

        public virtual string KindLabel { get { return Kind.ToString(); } }
    }

    /// <summary>
    /// Pairs a clip with the animator it came from. Label is the clip name, or "-" when the clip is
    /// gone, and is what Save writes and Load matches.
    /// </summary>
    public class ClipRef
    {
        public Animator Animator;
        public AnimationClip Clip;
        public string Label { get { return Clip ? Clip.name : "-"; } }
    }

    public class PropObject : StudioObject
    {
        private readonly GameObject _go;
        public override GameObject Go { get { return _go; } }

        private Vector3 _pos; private Quaternion _rot;
        private readonly List<KeyValuePair<Rigidbody, bool>> _rbState = new List<KeyValuePair<Rigidbody, bool>>();
        private readonly List<Behaviour> _disabled = new List<Behaviour>();
        private readonly List<KeyValuePair<Animator, float>> _animSpeed = new List<KeyValuePair<Animator, float>>();
        private readonly List<ParticleSystem> _paused = new List<ParticleSystem>();

        public bool DisableScripts = true;
        public bool PauseParticles = true;
        public readonly List<ClipRef> Clips = new List<ClipRef>();
        public bool ClipPlaying = true;
        public float ClipSpeed = 1f;
        public ClipRef Clip;
        public float ClipTime;

        /// <summary>
        /// Gathers clips from every animator under the object that has a controller, including
        /// inactive ones. Each clip is kept once, paired with the first animator found, and the
        /// list is sorted by name ignoring case. The pose is cached so Position and Rotation still
        /// answer after the GameObject is destroyed.
        /// </summary>
        public PropObject(GameObject go, ObjKind kind, string prefab, string name)
        {
            _go = go; Kind = kind; Prefab = prefab; Name = name;
            _pos = go.transform.position; _rot = go.transform.rotation;
            foreach (Animator a in go.GetComponentsInChildren<Animator>(true))
            {
                if (a.runtimeAnimatorController == null) continue;
                foreach (AnimationClip c in a.runtimeAnimatorController.animationClips.Distinct())
                {
                    if (c != null && Clips.All(x => x.Clip != c))
                        Clips.Add(new ClipRef { Animator = a, Clip = c });
                }
            }
            Clips.Sort((x, y) => string.Compare(x.Label, y.Label, StringComparison.OrdinalIgnoreCase));
        }

        public override Vector3 Position { get { return Alive ? _go.transform.position : _pos; } }
        public override Quaternion Rotation { get { return Alive ? _go.transform.rotation : _rot; } }

        public override void MoveTo(Vector3 pos, Quaternion rot)
        {
            if (!Alive) return;
            _pos = pos; _rot = rot;
            _go.transform.SetPositionAndRotation(pos, rot);
            Rigidbody rb = _go.GetComponent<Rigidbody>();
            // The rigidbody pose is set too, and a non-kinematic body's velocities are zeroed so
            // it does not keep moving from before.
            if (rb != null) { rb.position = pos; rb.rotation = rot; if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; } }
        }

        /// <summary>
        /// Each rigidbody, script, animator speed and particle system is recorded before being
        /// overridden, so unfreezing restores its exact earlier state. The pose captured here is
        /// what LateUpdate holds the object to.
        /// </summary>
        public override void SetFrozen(bool frozen)
        {
            if (!Alive || frozen == Frozen) return;
            Frozen = frozen;
            if (frozen)
            {
                _pos = _go.transform.position; _rot = _go.transform.rotation;
                _rbState.Clear();
                foreach (Rigidbody rb in _go.GetComponentsInChildren<Rigidbody>(true))
                {
                    _rbState.Add(new KeyValuePair<Rigidbody, bool>(rb, rb.isKinematic));
                    if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                    rb.isKinematic = true;
                }
                _disabled.Clear();
                if (DisableScripts)
                    foreach (MonoBehaviour mb in _go.GetComponentsInChildren<MonoBehaviour>(true))
                        if (mb != null && mb.enabled && Util.IsGameLogic(mb)) { mb.enabled = false; _disabled.Add(mb); }
                _animSpeed.Clear();
                foreach (Animator a in _go.GetComponentsInChildren<Animator>(true))
                { _animSpeed.Add(new KeyValuePair<Animator, float>(a, a.speed)); a.speed = 0f; }
                _paused.Clear();
                if (PauseParticles)
                    foreach (ParticleSystem p in _go.GetComponentsInChildren<ParticleSystem>(true))
                        if (p.isPlaying) { p.Pause(false); _paused.Add(p); }
            }
            else
            {
                // Entries whose components were destroyed meanwhile are skipped.
                foreach (var kv in _rbState) if (kv.Key) kv.Key.isKinematic = kv.Value;
                foreach (Behaviour b in _disabled) if (b) b.enabled = true;
                foreach (var kv in _animSpeed) if (kv.Key) kv.Key.speed = kv.Value;
                foreach (ParticleSystem p in _paused) if (p) p.Play(false);
                _rbState.Clear(); _disabled.Clear(); _animSpeed.Clear(); _paused.Clear();
            }
        }

        /// <summary>
        /// Thawing and refreezing rebuilds the recorded lists, picks up the current DisableScripts
        /// and PauseParticles, and recaptures the pose.
        /// </summary>
        public void Refreeze()
        {
            if (!Frozen) return;
            SetFrozen(false);
            SetFrozen(true);
        }

        public void SetClip(ClipRef c)
        {
            // Re-enables the previous clip's animator, unless the new clip uses the same one,
            // because LateUpdate disables it while sampling.
            if (Clip != null && Clip.Animator) { if (c == null || c.Animator != Clip.Animator) Clip.Animator.enabled = true; }
            Clip = c; ClipTime = 0f;
        }

        public override void Update()
        {
            // Wraps time into the clip length, floored at 0.0001 to avoid dividing by zero. For
            // example, with length 2 a time of 2.5 becomes 0.5 and -0.5 becomes 1.5.
            if (!Alive || Clip == null || !Clip.Clip) return;
            if (ClipPlaying) ClipTime += Time.deltaTime * ClipSpeed;
            float len = Mathf.Max(0.0001f, Clip.Clip.length);
            if (ClipTime > len) ClipTime %= len;
            if (ClipTime < 0) ClipTime = len + (ClipTime % len);
        }

        public override void LateUpdate()
        {
            if (!Alive) return;
            if (Frozen)
            {
                // A frozen prop that drifted more than 1 mm or 0.01 degrees is snapped back, and
                // any recorded rigidbody that was made non-kinematic again is reset.
                if ((_go.transform.position - _pos).sqrMagnitude > 0.000001f
                    || Quaternion.Angle(_go.transform.rotation, _rot) > 0.01f)
                    _go.transform.SetPositionAndRotation(_pos, _rot);
                foreach (var kv in _rbState) if (kv.Key && !kv.Key.isKinematic) kv.Key.isKinematic = true;
            }
            if (Clip != null && Clip.Animator && Clip.Clip)
            {
                // The animator is disabled so it does not overwrite the sampled pose; this runs
                // whether or not the prop is frozen.
                Clip.Animator.enabled = false;
                Clip.Clip.SampleAnimation(Clip.Animator.gameObject, ClipTime);
            }
        }

        public override ObjData Save()
        {
            ObjData d = base.Save();
            d.disableScripts = DisableScripts; d.pauseParticles = PauseParticles;
            d.clip = Clip != null ? Clip.Label : null; d.clipTime = ClipTime;
            d.clipPlaying = ClipPlaying; d.clipSpeed = ClipSpeed;
            return d;
        }

        public override void Load(ObjData d)
        {
            // These flags are set before base.Load, which may freeze the prop and reads them while
            // doing so.
            DisableScripts = d.disableScripts;
            PauseParticles = d.pauseParticles;
            // SetClip resets ClipTime, so the saved time is assigned after it. An unknown label
            // yields null and clears the clip.
            if (!string.IsNullOrEmpty(d.clip)) SetClip(Clips.FirstOrDefault(c => c.Label == d.clip));
            ClipTime = d.clipTime; ClipPlaying = d.clipPlaying; ClipSpeed = d.clipSpeed;
            base.Load(d);
        }
    }

    /// <summary>
    /// Always counts as frozen and cannot scale. It owns a GameObject created in the active scene,
    /// carrying one soft-shadowed, per-pixel Light.
    /// </summary>
    public class LightObject : StudioObject
    {
        private readonly GameObject _go;
        public readonly Light Light;
        public override GameObject Go { get { return _go; } }

        public override bool CanScale { get { return false; } }
        public override bool CanFreeze { get { return false; } }

        public LightObject(string name, LightType type, Color color, float intensity, float range, float angle)
        {
            Kind = ObjKind.Light; SpawnType = SpawnType.Light; Name = name; Prefab = name;
            _go = new GameObject("TS Light " + name);
            SceneManager.MoveGameObjectToScene(_go, SceneManager.GetActiveScene());
            Light = _go.AddComponent<Light>();
            Light.type = type; Light.color = color; Light.intensity = intensity;
            Light.range = range; Light.spotAngle = angle;
            Light.shadows = LightShadows.Soft;
            Light.renderMode = LightRenderMode.ForcePixel;
            Frozen = true;
        }

        public override Vector3 Position { get { return _go.transform.position; } }
        public override Quaternion Rotation { get { return _go.transform.rotation; } }
        public override void MoveTo(Vector3 pos, Quaternion rot) { _go.transform.SetPositionAndRotation(pos, rot); }
        public override void SetFrozen(bool frozen) { }
        /// <summary>
        /// A fixed 0.4 box is used for picking. BottomY sits 1.5 below the light, so DropToGround
        /// leaves it 1.5 above the ground.
        /// </summary>
        public override Bounds GetBounds() { return new Bounds(Position, Vector3.one * 0.4f); }
        public override float BottomY { get { return Position.y - 1.5f; } }

        public override void SetHidden(bool hidden)
        {
            base.SetHidden(hidden);
            // The base call hides any renderers, and the Light itself is switched with the hidden
            // state.
            if (Light) Light.enabled = !hidden;
        }

        public override ObjData Save()
        {
            ObjData d = base.Save();
            d.color = new[] { Light.color.r, Light.color.g, Light.color.b };
            d.intensity = Light.intensity; d.range = Light.range; d.angle = Light.spotAngle;
            d.lightType = (int)Light.type; d.shadows = Light.shadows != LightShadows.None;
            return d;
        }

        public override void Load(ObjData d)
        {
            if (d.color != null) Light.color = new Color(d.color[0], d.color[1], d.color[2]);
            Light.intensity = d.intensity; Light.range = d.range; Light.spotAngle = d.angle;
            Light.type = (LightType)d.lightType;
            // Shadows are saved as on or off and always come back as Soft; the saved colour has no
            // alpha, so it loads as opaque.
            Light.shadows = d.shadows ? LightShadows.Soft : LightShadows.None;
            base.Load(d);
        }
    }
}
