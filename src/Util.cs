using UnityEngine;

namespace ThumbnailStudio
{
    /// <summary>
    /// Small helpers shared by the studio: scene-file vectors, angles, splines, world raycasts and
    /// materials.
    /// </summary>
    public static class Util
    {
        /// <summary>A missing or short array reads as zero, so older scene files still load.</summary>
        public static Vector3 V(float[] a)
        {
            return a != null && a.Length >= 3 ? new Vector3(a[0], a[1], a[2]) : Vector3.zero;
        }

        /// <summary>Reads the x, y, z, w order that F(Quaternion) writes; missing gives identity.</summary>
        public static Quaternion Q(float[] a)
        {
            return a != null && a.Length >= 4 ? new Quaternion(a[0], a[1], a[2], a[3]) : Quaternion.identity;
        }

        public static float[] F(Vector3 v) { return new[] { v.x, v.y, v.z }; }

        public static float[] F(Quaternion q) { return new[] { q.x, q.y, q.z, q.w }; }

        /// <summary>Signed angle in -180..180, so 350 reads as -10.</summary>
        public static float WrapAngle(float a)
        {
            return Mathf.Repeat(a + 180f, 360f) - 180f;
        }

        /// <summary>Uniform Catmull-Rom through p1 (t = 0) and p2 (t = 1).</summary>
        public static float CatmullRom(float p0, float p1, float p2, float p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }

        public static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            return new Vector3(CatmullRom(p0.x, p1.x, p2.x, p3.x, t), CatmullRom(p0.y, p1.y, p2.y, p3.y, t),
                CatmullRom(p0.z, p1.z, p2.z, p3.z, t));
        }

        /// <summary>
        /// The nearest collider hit within the distance. Hits on the ignored transform or anything
        /// under it don't count, so an object can look for the ground beneath itself.
        /// </summary>
        public static bool RaycastWorld(Ray ray, float maxDistance, Transform ignore, out RaycastHit hit)
        {
            hit = default;
            bool found = false;
            foreach (RaycastHit h in Physics.RaycastAll(ray, maxDistance))
            {
                if (ignore && h.transform.IsChildOf(ignore)) continue;
                if (!found || h.distance < hit.distance) { hit = h; found = true; }
            }
            return found;
        }

        public static Material MakeUnlitMaterial(Color c)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            SetMaterialColor(m, c);
            return m;
        }

        public static void SetMaterialColor(Material m, Color c)
        {
            if (m) m.color = c;
        }

        /// <summary>
        /// The game's own scripts live outside the engine's, the network's and the studio's
        /// namespaces; only those are switched off when a prop freezes.
        /// </summary>
        public static bool IsGameLogic(MonoBehaviour mb)
        {
            string ns = mb.GetType().Namespace ?? "";
            return !(ns.StartsWith("UnityEngine") || ns.StartsWith("Photon") || ns.StartsWith("ThumbnailStudio")
                || ns.StartsWith("BepInEx"));
        }
    }
}
