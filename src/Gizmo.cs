/*
 * Implements an editor-style transform handle for one StudioObject. HandleInput picks a handle
 * under the mouse each time it is called. While the left button is held, it turns mouse motion
 * into a new position or rotation and applies it through MoveTo. Render draws the same handles
 * from the same axes, size and hover or drag state. Handle indices 0 to 2 are the X, Y and Z axes,
 * and 3 is the centre handle. Values captured on mouse-down let each drag frame be computed from
 * the drag's start instead of building up frame by frame.
 */
using UnityEngine;

namespace ThumbnailStudio
{
    /// <summary>
    /// The order matches the inspector's "Move (G)", "Rotate (R)" row, whose index is cast to it.
    /// </summary>
    public enum GizmoMode { Move, Rotate }

    public class Gizmo
    {
        public GizmoMode Mode = GizmoMode.Move;
        /// <summary>
        /// When true the three axes follow the object's rotation; otherwise they are the world X, Y
        /// and Z axes.
        /// </summary>
        public bool LocalSpace = false;
        /// <summary>
        /// Holding either Ctrl key flips this for the current drag frame; MoveSnap is in world
        /// units and AngleSnap in degrees.
        /// </summary>
        public bool Snap = false;
        public float MoveSnap = 0.25f;
        public float AngleSnap = 15f;

        /// <summary>
        /// Indexed by handle number: red, green and blue for axes 0 to 2, and near-white for the
        /// centre handle 3.
        /// </summary>
        private static readonly Color[] AxisCol = { new Color(1,.25f,.25f), new Color(.35f,1,.35f), new Color(.3f,.55f,1), new Color(1,1,1,0.9f) };
        private static readonly Color Hot = new Color(1f, 0.85f, 0.1f);

        /// <summary>
        /// -1 means no handle; otherwise a handle index 0 to 3. While _drag is set, hover picking
        /// is skipped.
        /// </summary>
        private int _hover = -1, _drag = -1;
        private Vector3 _startPos, _startHit, _axis;
        private Quaternion _startRot;
        private float _startParam;
        private Vector2 _startMouse;

        public bool Dragging { get { return _drag >= 0; } }
        public bool Hovering { get { return _hover >= 0; } }

        private Vector3 Axis(StudioObject o, int i)
        {
            Vector3 a = i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
            return LocalSpace ? o.Rotation * a : a;
        }

        /// <summary>
        /// Scales the handle with camera distance so it keeps a similar screen size, e.g. 10 units
        /// away gives 1.6, never below 0.05.
        /// </summary>
        private static float Size(Camera cam, Vector3 pivot)
        {
            return Mathf.Max(0.05f, Vector3.Distance(cam.transform.position, pivot) * 0.16f);
        }

        /// <summary>
        /// Returns true while the gizmo is hovered or dragging, so the caller can keep the click
        /// for itself. mouseFree only gates new hover picks; an ongoing drag continues regardless.
        /// </summary>
        public bool HandleInput(Camera cam, StudioObject o, bool mouseFree)
        {
            // Losing the target clears both states, so a drag cannot carry over to the next
            // object.
            if (o == null || !o.Alive || cam == null) { _hover = _drag = -1; return false; }
            Vector2 mouse = Input.mousePosition;
            Ray ray = cam.ScreenPointToRay(mouse);
            Vector3 pivot = o.Position;
            float size = Size(cam, pivot);

            if (_drag < 0)
            {
                _hover = mouseFree ? Pick(cam, o, mouse, pivot, size) : -1;
                if (_hover >= 0 && Input.GetMouseButtonDown(0))
                {
                    _drag = _hover;
                    _startPos = pivot;
                    _startRot = o.Rotation;
                    _startMouse = mouse;
                    // The centre handle uses the camera's forward direction, so a Move drag on it
                    // slides in the plane facing the camera.
                    _axis = _drag < 3 ? Axis(o, _drag) : cam.transform.forward;
                    if (Mode == GizmoMode.Move)
                    {
                        // Stores where along the axis the ray is closest at grab time; later
                        // frames subtract it so the grabbed point stays under the cursor instead
                        // of the pivot jumping to it.
                        if (_drag < 3) _startParam = LineParam(_startPos, _axis, ray);
                        else _startHit = PlaneHit(ray, _startPos, cam.transform.forward);
                    }
                    else _startHit = PlaneHit(ray, _startPos, _axis);
                    return true;
                }
                return _hover >= 0;
            }

            // Releasing the button ends the drag and leaves the last applied pose in place.
            if (!Input.GetMouseButton(0)) { _drag = -1; return false; }

            bool snap = Snap ^ (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));

            if (Mode == GizmoMode.Move)
            {
                Vector3 np;
                if (_drag < 3)
                {
                    float p = LineParam(_startPos, _axis, ray) - _startParam;
                    // NaN (ray parallel to axis) or a jump over 500 units near grazing angles
                    // skips this frame but still reports the drag as active.
                    if (float.IsNaN(p) || Mathf.Abs(p) > 500f) return true;
                    // Snaps the offset from the start, not the absolute position: with MoveSnap
                    // 0.25, an offset of 0.37 gives 0.37/0.25 = 1.48, which rounds to 1 and so
                    // becomes 0.25.
                    if (snap) p = Mathf.Round(p / MoveSnap) * MoveSnap;
                    np = _startPos + _axis * p;
                }
                else
                {
                    Vector3 hit = PlaneHit(ray, _startPos, cam.transform.forward);
                    Vector3 d = hit - _startHit;
                    if (d.magnitude > 500f) return true;
                    if (snap) d = new Vector3(Mathf.Round(d.x/MoveSnap), Mathf.Round(d.y/MoveSnap), Mathf.Round(d.z/MoveSnap)) * MoveSnap;
                    np = _startPos + d;
                }
                o.MoveTo(np, o.Rotation);
            }
            else
            {
                float ang;
                Vector3 c = cam.transform.forward;
                // When the axis is nearly edge-on to the view (|dot| < 0.2), plane hits are
                // unstable, so the angle comes from horizontal mouse travel at 0.5 degrees per
                // pixel, e.g. 60 px right gives 30 degrees; the centre handle always uses this.
                if (_drag == 3 || Mathf.Abs(Vector3.Dot(_axis, c)) < 0.2f)
                {
                    ang = (mouse.x - _startMouse.x) * 0.5f;
                }
                else
                {
                    Vector3 hit = PlaneHit(ray, _startPos, _axis);
                    // Both vectors are projected into the rotation plane, so SignedAngle measures
                    // only the turn about the axis.
                    Vector3 v0 = Vector3.ProjectOnPlane(_startHit - _startPos, _axis);
                    Vector3 v1 = Vector3.ProjectOnPlane(hit - _startPos, _axis);
                    ang = Vector3.SignedAngle(v0, v1, _axis);
                }
                if (snap) ang = Mathf.Round(ang / AngleSnap) * AngleSnap;
                Vector3 rax = (_drag == 3) ? Vector3.up : _axis;
                // The angle is applied to the rotation saved at grab time, so it is the total for
                // the drag; the centre handle turns about world up.
                o.MoveTo(o.Position, Quaternion.AngleAxis(ang, rax) * _startRot);
            }
            return true;
        }

        /// <summary>
        /// Within 11 px of the pivot's screen point the centre handle wins. Otherwise the nearest
        /// axis within 10 px is returned, measured to its line in Move mode or its ring in Rotate
        /// mode. Returns -1 if the pivot is not on screen or nothing is close.
        /// </summary>
        private int Pick(Camera cam, StudioObject o, Vector2 mouse, Vector3 pivot, float size)
        {
            Vector2 sp;
            if (!Draw.ToScreen(cam, pivot, out sp)) return -1;
            if (Vector2.Distance(mouse, sp) < 11f) return 3;

            int best = -1; float bd = 10f;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = Axis(o, i);
                if (Mode == GizmoMode.Move)
                {
                    Vector2 e;
                    if (!Draw.ToScreen(cam, pivot + ax * size, out e)) continue;
                    float d = Draw.DistToSegment(mouse, sp, e);
                    if (d < bd) { bd = d; best = i; }
                }
                else
                {
                    float d = RingDistance(cam, pivot, ax, size * 0.85f, mouse);
                    if (d < bd) { bd = d; best = i; }
                }
            }
            return best;
        }

        private static float RingDistance(Camera cam, Vector3 pivot, Vector3 axis, float r, Vector2 mouse)
        {
            // u and v span the plane perpendicular to the axis; the helper vector switches to
            // right for near-vertical axes so the cross product does not vanish.
            Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 v = Vector3.Cross(axis, u);
            const int seg = 40;
            float best = float.MaxValue;
            Vector2 prev = default; bool havePrev = false;
            // k runs to seg inclusive so the last segment closes the circle; a segment is skipped
            // when either end fails ToScreen, and float.MaxValue comes back if none is usable.
            for (int k = 0; k <= seg; k++)
            {
                float a = k / (float)seg * Mathf.PI * 2f;
                Vector2 p;
                bool ok = Draw.ToScreen(cam, pivot + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * r, out p);
                if (ok && havePrev) best = Mathf.Min(best, Draw.DistToSegment(mouse, prev, p));
                prev = p; havePrev = ok;
            }
            return best;
        }

        /// <summary>
        /// Returns t for the point p0 + d*t closest to the ray's infinite line, by the
        /// closest-points formula for two lines; a near-zero denominator means the lines are
        /// parallel and gives NaN.
        /// </summary>
        private static float LineParam(Vector3 p0, Vector3 d, Ray ray)
        {
            Vector3 w = p0 - ray.origin;
            float a = Vector3.Dot(d, d), b = Vector3.Dot(d, ray.direction), c = Vector3.Dot(ray.direction, ray.direction);
            float dD = Vector3.Dot(d, w), e = Vector3.Dot(ray.direction, w);
            float den = a * c - b * b;
            if (Mathf.Abs(den) < 1e-5f) return float.NaN;
            return (b * e - c * dD) / den;
        }

        private static Vector3 PlaneHit(Ray ray, Vector3 point, Vector3 normal)
        {
            Plane p = new Plane(normal, point);
            float t;
            // A ray parallel to the plane or pointing away from it yields the plane point itself.
            if (!p.Raycast(ray, out t)) return point;
            return ray.GetPoint(t);
        }

        public void Render(Camera cam, StudioObject o)
        {
            if (o == null || !o.Alive || cam == null) return;
            Vector3 pivot = o.Position;
            Vector2 sp;
            if (!Draw.ToScreen(cam, pivot, out sp)) return;
            float size = Size(cam, pivot);
            // The dragged handle outranks the hovered one for highlighting.
            int active = _drag >= 0 ? _drag : _hover;

            for (int i = 0; i < 3; i++)
            {
                Color c = (active == i) ? Hot : AxisCol[i];
                Vector3 ax = Axis(o, i);
                if (Mode == GizmoMode.Move)
                {
                    Vector2 e;
                    if (Draw.ToScreen(cam, pivot + ax * size, out e))
                    {
                        Draw.Line(sp, e, active == i ? 4f : 3f, c);
                        Draw.Rect(e, 5f, c);
                    }
                }
                else
                {
                    // Same ring basis and 0.85 radius as RingDistance, so the drawn ring matches
                    // the one Pick tests, with 48 segments instead of 40.
                    Vector3 u = Vector3.Cross(ax, Mathf.Abs(ax.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                    Vector3 v = Vector3.Cross(ax, u);
                    const int seg = 48;
                    Vector2 prev = default; bool havePrev = false;
                    for (int k = 0; k <= seg; k++)
                    {
                        float a = k / (float)seg * Mathf.PI * 2f;
                        Vector2 p;
                        bool ok = Draw.ToScreen(cam, pivot + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * size * 0.85f, out p);
                        if (ok && havePrev) Draw.Line(prev, p, active == i ? 3.5f : 2.5f, c);
                        prev = p; havePrev = ok;
                    }
                }
            }
            // The centre square is drawn after the axes so it sits on top, enlarged and
            // highlighted when active.
            Draw.Rect(sp, active == 3 ? 7f : 5f, active == 3 ? Hot : AxisCol[3]);
        }
    }
}
