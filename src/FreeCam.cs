/*
 * Lets the user fly a free camera and play back keyframed camera moves. FreeCam keeps a target
 * pose (Pos, Yaw, Pitch, Roll, Fov) that Update changes from mouse and keys, from the orbit rig or
 * from path playback. Apply eases a separate smoothed copy toward that target and writes it to a
 * transform and camera; Snap copies the target into the smoothed copy so the next Apply jumps
 * instead of gliding. CamShot stores one pose, used both for bookmarks and for path keyframes,
 * which SampleShot blends with a Catmull-Rom spline and RenderPath draws on screen.
 */
namespace ThumbnailStudio;

using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Free camera with bookmarks and an animated keyframe path (position + yaw + pitch + roll + fov),
/// interpolated with a Catmull-Rom spline. Loop and orbit-the-selection included.
/// </summary>
public class CamShot {
    public string name = "Shot";
    /// <summary>
    /// Only this array is serialized; Pos is rebuilt from it and is marked JsonIgnore.
    /// </summary>
    public float[] pos;
    public float yaw, pitch, roll;
    public float fov = 60f;
    /// <summary>
    /// Seconds spent travelling from this keyframe to the next, floored at 0.05; the last
    /// keyframe's duration is never read.
    /// </summary>
    public float duration = 3f;
    [JsonIgnore] public Vector3 Pos => Util.V(pos);
}

public class FreeCam {
    public bool Active;
    public Vector3 Pos;
    public float Yaw, Pitch, Roll;
    public float Fov = 60f;
    public float Smoothing = 0.35f;
    public bool Looking;

    /// <summary>
    /// Smoothed pose written by Apply; it trails the public target pose unless Snap, the path or
    /// the orbit rig forces it equal.
    /// </summary>
    private Vector3 _sPos;
    private float _sYaw, _sPitch, _sRoll, _sFov;

    public readonly List<CamShot> Bookmarks = new();
    public readonly List<CamShot> Path = new();
    public bool PathPlaying, PathLoop, PathEase = true, ShowPath = true;
    public float PathTime;

    /// <summary>Multiplier on camera move speed for this session (mouse wheel while flying). 1 = configured speed.</summary>
    public float SpeedMul = 1f;

    /// <summary>Deg/s the orbit rig rotates around the subject (negative = the other way round).</summary>
    public float OrbitSpeed = 15f;
    public bool Orbiting;
    private float _orbitAngle, _orbitRadius, _orbitHeight;
    private Vector3 _orbitCenter;

    public void Enable(Transform from, Camera cam) {
        if (Active) return;
        Active = true;
        if (from) {
            Pos = from.position;
            var e = from.rotation.eulerAngles;
            Yaw = e.y; Pitch = Util.WrapAngle(e.x); Roll = 0f;
        }
        if (cam) Fov = cam.fieldOfView;
        // Without the snap, the first Apply would glide in from whatever smoothed pose was left
        // over.
        Snap();
    }

    public void Disable() {
        Active = false;
        PathPlaying = false;
        Orbiting = false;
        Looking = false;
    }

    public void Snap() { _sPos = Pos; _sYaw = Yaw; _sPitch = Pitch; _sRoll = Roll; _sFov = Fov; }

    public void Update(bool editorOpen, bool mouseOverUi, bool typing) {
        if (!Active) return;
        float dt = Time.unscaledDeltaTime;

        // Right mouse button (while hovering the 3D view) grabs the camera; releasing it hands the
        // mouse back to the panel. Once grabbed it keeps looking even if the cursor drifts over UI.
        Looking = !editorOpen || (Input.GetMouseButton(1) && (Looking || !mouseOverUi));
        if (Looking && !PathPlaying) {
            float s = Settings.LookSensitivity.Value;
            Yaw += Input.GetAxisRaw("Mouse X") * s;
            Pitch -= Input.GetAxisRaw("Mouse Y") * s;
            // Pitch stays just short of straight up or down, so the Euler rotation never flips
            // over the top.
            Pitch = Mathf.Clamp(Pitch, -89.5f, 89.5f);
        }

        if (!typing && !PathPlaying) {
            var move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += Vector3.forward;
            if (Input.GetKey(KeyCode.S)) move += Vector3.back;
            if (Input.GetKey(KeyCode.D)) move += Vector3.right;
            if (Input.GetKey(KeyCode.A)) move += Vector3.left;
            bool up = Input.GetKey(KeyCode.E) || Input.GetKey(KeyCode.Space);
            bool dn = Input.GetKey(KeyCode.Q) || Input.GetKey(KeyCode.LeftControl);
            float speed = Settings.CamSpeed.Value * SpeedMul;
            if (Input.GetKey(KeyCode.LeftShift)) speed *= 4f;
            if (Input.GetKey(KeyCode.LeftAlt)) speed *= 0.2f;
            var rot = Quaternion.Euler(Pitch, Yaw, 0);
            // Normalizing keeps diagonal moves at the same speed, and the pitched rotation makes W
            // fly along the view direction, climbing when looking up.
            Pos += rot * move.normalized * speed * dt;
            if (up) Pos += Vector3.up * speed * dt;
            if (dn) Pos -= Vector3.up * speed * dt;
            if (Input.GetKey(KeyCode.Z)) Roll += 30f * dt;
            if (Input.GetKey(KeyCode.C)) Roll -= 30f * dt;
            if (Input.GetKeyDown(KeyCode.X)) Roll = 0f;

            float scroll = Input.mouseScrollDelta.y;
            if (!mouseOverUi && Mathf.Abs(scroll) > 0.01f) {
                // Each wheel notch multiplies speed by 1.15 or divides by it, within 0.05 to 20;
                // two notches up from 1 give about 1.32. When not looking, the wheel zooms
                // instead, at 2 degrees of FOV per unit.
                if (Looking) SpeedMul = Mathf.Clamp(SpeedMul * (scroll > 0 ? 1.15f : 1f / 1.15f), 0.05f, 20f);
                else Fov = Mathf.Clamp(Fov - scroll * 2f, 5f, 120f);
            }
            if (Input.GetMouseButtonDown(2) && !mouseOverUi) Fov = 60f;
        }

        // ---- orbit rig: revolve around the selection at the held elevation ----
        if (Orbiting && Studio.Instance.Selected != null && Studio.Instance.Selected.Alive) {
            _orbitCenter = Studio.Instance.Selected.Position;
            // Unscaled time keeps the orbit turning even when the world time scale is paused.
            _orbitAngle += OrbitSpeed * Time.unscaledDeltaTime;
            // At angle 0 the camera sits on the centre's -Z side; the angle turns that point
            // around the vertical axis.
            var off = Quaternion.Euler(0, _orbitAngle, 0) * new Vector3(0, 0, -_orbitRadius);
            Pos = _orbitCenter + off + Vector3.up * _orbitHeight;
            LookAt(_orbitCenter);
        } else if (Orbiting) Orbiting = false;

        if (PathPlaying) EvaluatePath(dt);
    }

    public void StartOrbit() {
        var t = Studio.Instance.Selected;
        if (t == null) { Studio.Toast("Select something to orbit around."); return; }
        var center = t.Position;
        var off = Pos - center;
        _orbitHeight = off.y;
        off.y = 0;
        _orbitRadius = Mathf.Max(1f, off.magnitude);
        // This inverts the offset formula in Update, so orbiting starts exactly where the camera
        // is: an offset of (0,0,-5) gives atan2(0,5) = 0 degrees, and the radius is at least 1.
        _orbitAngle = Mathf.Atan2(-off.x, -off.z) * Mathf.Rad2Deg;
        Orbiting = true;
    }

    /// <summary>Point the camera at a world-space location (used by "Look at" and orbit mode).</summary>
    public void LookAt(Vector3 target) {
        var d = target - Pos;
        // When the target is within 0.01 units, the direction is undefined, so the angles are left
        // alone.
        if (d.sqrMagnitude < 1e-4f) return;
        Yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        // Looking up gives a negative pitch, because a positive X rotation tilts the view down; a
        // target straight above gives -90.
        Pitch = -Mathf.Asin(Mathf.Clamp(d.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
    }

    /// <summary>Look at the object (and move closer if it's far away) while keeping the current orbit direction.</summary>
    public void Focus(StudioObject o) {
        if (o == null || !o.Alive) return;
        var c = o.Position;
        // The framing distance is three times the bounds' half-diagonal, from 2.5 to 20: extents
        // of length 2 give 6, so the camera moves only if it is beyond 15 or within 0.5.
        float r = Mathf.Clamp(o.GetBounds().extents.magnitude * 3f, 2.5f, 20f);
        float d = Vector3.Distance(Pos, c);
        if (d > r * 2.5f || d < 0.5f) {
            var fromDir = (Pos - c).normalized;
            // If the camera sits on the object's centre, it backs off opposite the current yaw
            // instead.
            if (fromDir.sqrMagnitude < 0.01f) fromDir = -(Quaternion.Euler(0, Yaw, 0) * Vector3.forward);
            Pos = c + fromDir * r;
        }
        LookAt(c);
    }

    // ---------------- Bookmarks & path ----------------
    public CamShot Capture(string name) => new CamShot {
        name = name, pos = Util.F(Pos), yaw = Yaw, pitch = Pitch, roll = Roll, fov = Fov,
    };

    public void GoTo(CamShot s, bool cut) {
        Pos = s.Pos; Yaw = s.yaw; Pitch = s.pitch; Roll = s.roll; Fov = s.fov;
        // Without a cut, Apply glides smoothly to the bookmark.
        if (cut) Snap();
    }

    public float PathLength {
        // Adds up the durations of every keyframe but the last, each floored at 0.05.
        get { float t = 0; for (int i = 0; i < Path.Count - 1; i++) t += Mathf.Max(0.05f, Path[i].duration); return t; }
    }

    public void PlayPath() {
        if (Path.Count < 2) { Studio.Toast($"Add at least 2 path keyframes (key {Settings.KeyAddPathKey.Value})."); return; }
        Orbiting = false; PathTime = 0f; PathPlaying = true;
    }

    private void EvaluatePath(float dt) {
        float total = PathLength;
        PathTime += dt;
        if (PathTime >= total) {
            // When looping, time wraps around; otherwise it holds at the end and playback stops.
            if (PathLoop) PathTime %= total;
            else { PathTime = total; PathPlaying = false; }
        }
        var s = SampleShot(PathTime);
        Pos = s.Pos; Yaw = s.yaw; Pitch = s.pitch; Roll = s.roll; Fov = s.fov;
        // Snapping keeps the smoothed pose from lagging behind playback.
        Snap();
    }

    /// <summary>Samples the keyframe path at a given time (seconds from the start). Used for playback and the render tool.</summary>
    public CamShot SampleShot(float time) {
        // Clamping the index repeats the end keyframes as the outer control points of the first
        // and last segments.
        CamShot K(int i) => Path[Mathf.Clamp(i, 0, Path.Count - 1)];
        float total = PathLength;
        float t = total <= 0 ? 0 : Mathf.Clamp(time, 0f, total);
        // Easing reshapes time over the whole path, so only the start and end of the path slow
        // down, not each keyframe.
        if (PathEase && total > 0) t = Mathf.SmoothStep(0f, total, t / total);

        int seg = 0; float acc = 0f;
        for (; seg < Path.Count - 1; seg++) {
            float d = Mathf.Max(0.05f, Path[seg].duration);
            // Picks the segment and turns time into a 0-1 fraction within it. With durations 2 and
            // 3, time 3 falls in segment 1 at (3-2)/3 ≈ 0.33. The last segment also takes any
            // overshoot.
            if (t <= acc + d || seg == Path.Count - 2) { t = Mathf.Clamp01((t - acc) / d); break; }
            acc += d;
        }
        var p0 = K(seg - 1); var p1 = K(seg); var p2 = K(seg + 1); var p3 = K(seg + 2);

        float yBase = p1.yaw;
        // Neighbour yaws are unwrapped around p1, so the spline turns the short way: p1 at 350 and
        // p2 at 10 make ay2 = 370.
        float ay0 = yBase + Mathf.DeltaAngle(yBase, p0.yaw);
        float ay2 = yBase + Mathf.DeltaAngle(yBase, p2.yaw);
        float ay3 = ay2 + Mathf.DeltaAngle(p2.yaw, p3.yaw);

        return new CamShot {
            pos = Util.F(Util.CatmullRom(p0.Pos, p1.Pos, p2.Pos, p3.Pos, t)),
            yaw = Util.CatmullRom(ay0, yBase, ay2, ay3, t),
            pitch = Util.CatmullRom(p0.pitch, p1.pitch, p2.pitch, p3.pitch, t),
            roll = Util.CatmullRom(p0.roll, p1.roll, p2.roll, p3.roll, t),
            fov = Util.CatmullRom(p0.fov, p1.fov, p2.fov, p3.fov, t),
        };
    }

    public void Apply(Transform t, Camera cam) {
        float dt = Time.unscaledDeltaTime;
        // Smoothing 0 gives sharpness 40, 1 gives 1.5. The exponential form makes easing
        // independent of frame rate: 0.35 gives about 26.5, so k ≈ 0.36 at 60 fps.
        float sharp = Mathf.Lerp(40f, 1.5f, Mathf.Clamp01(Smoothing));
        float k = 1f - Mathf.Exp(-sharp * dt);
        // Path playback and orbit set the pose each frame directly, so smoothing is skipped.
        if (PathPlaying || Orbiting) k = 1f;
        _sPos = Vector3.Lerp(_sPos, Pos, k);
        // LerpAngle keeps yaw from spinning the long way round across 0/360.
        _sYaw = Mathf.LerpAngle(_sYaw, Yaw, k);
        _sPitch = Mathf.Lerp(_sPitch, Pitch, k);
        _sRoll = Mathf.Lerp(_sRoll, Roll, k);
        _sFov = Mathf.Lerp(_sFov, Fov, k);

        t.SetPositionAndRotation(_sPos, Quaternion.Euler(_sPitch, _sYaw, _sRoll));
        if (cam) cam.fieldOfView = _sFov;
    }

    public void RenderPath(Camera cam) {
        if (!ShowPath || Path.Count == 0 || cam == null) return;
        var col = new Color(1f, 0.6f, 0.15f, 0.9f);
        for (int i = 0; i < Path.Count; i++) {
            // Each keyframe is drawn as a square with a short tick showing its facing.
            if (!Draw.ToScreen(cam, Path[i].Pos, out var p)) continue;
            Draw.Rect(p, 5f, col);
            var fwd = Quaternion.Euler(Path[i].pitch, Path[i].yaw, 0) * Vector3.forward;
            if (Draw.ToScreen(cam, Path[i].Pos + fwd * 0.8f, out var q)) Draw.Line(p, q, 2f, col);
        }
        if (Path.Count < 2) return;
        float dur = PathLength;
        bool saveEase = PathEase;
        // Easing is switched off while sampling so samples are spread evenly in time; it is put
        // back after the loop.
        PathEase = false;
        // 16 samples per keyframe, between 16 and 300 in all.
        int steps = Mathf.Clamp(Path.Count * 16, 16, 300);
        Vector2 prev = default; bool havePrev = false;
        for (int i = 0; i <= steps; i++) {
            var s = SampleShot(dur * i / steps);
            bool vis = Draw.ToScreen(cam, s.Pos, out var p);
            if (vis && havePrev) Draw.Line(prev, p, 2f, new Color(1f, 0.8f, 0.3f, 0.7f));
            // Segments are drawn only between consecutive on-screen samples, so the curve breaks
            // where it leaves the view.
            prev = p; havePrev = vis;
        }
        PathEase = saveEase;
    }
}
