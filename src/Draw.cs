using UnityEngine;

namespace ThumbnailStudio
{
    /// <summary>
    /// Viewport drawing in screen pixels (y up) with GL, between Begin and End, and tinted
    /// rectangles in GUI space.
    /// </summary>
    public static class Draw
    {
        private static Material _mat;
        private static Texture2D _white;

        public static void Begin()
        {
            // One vertex-coloured material serves every primitive.
            if (!_mat) _mat = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
            _mat.SetPass(0);
            GL.PushMatrix();
            GL.LoadPixelMatrix();
        }

        public static void End()
        {
            GL.PopMatrix();
        }

        /// <summary>False for a point behind the camera, which has no place on screen.</summary>
        public static bool ToScreen(Camera cam, Vector3 world, out Vector2 screen)
        {
            Vector3 p = cam.WorldToScreenPoint(world);
            screen = new Vector2(p.x, p.y);
            return p.z > 0f;
        }

        public static void Line(Vector2 a, Vector2 b, float width, Color c)
        {
            Vector2 d = (b - a).normalized;
            // The quad is offset half the width to each side of the line.
            Vector2 n = new Vector2(-d.y, d.x) * (width * 0.5f);
            Quad(a - n, a + n, b + n, b - n, c);
        }

        /// <summary>A filled square of side 2 * size centred on p.</summary>
        public static void Rect(Vector2 p, float size, Color c)
        {
            Quad(new Vector2(p.x - size, p.y - size), new Vector2(p.x - size, p.y + size),
                new Vector2(p.x + size, p.y + size), new Vector2(p.x + size, p.y - size), c);
        }

        public static void Circle(Vector2 centre, float radius, float width, Color c, int segments)
        {
            Vector2 prev = centre + new Vector2(radius, 0f);
            for (int i = 1; i <= segments; i++)
            {
                float a = i / (float)segments * Mathf.PI * 2f;
                Vector2 p = centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
                Line(prev, p, width, c);
                prev = p;
            }
        }

        public static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float len2 = Vector2.Dot(ab, ab);
            // A zero-length segment is its end point.
            float t = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>GUI space (y down); a white texture tinted by the colour.</summary>
        public static void GuiRect(Rect r, Color c)
        {
            if (!_white)
            {
                _white = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = old;
        }

        private static void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color col)
        {
            GL.Begin(GL.QUADS);
            GL.Color(col);
            GL.Vertex3(a.x, a.y, 0f);
            GL.Vertex3(b.x, b.y, 0f);
            GL.Vertex3(c.x, c.y, 0f);
            GL.Vertex3(d.x, d.y, 0f);
            GL.End();
        }
    }
}
