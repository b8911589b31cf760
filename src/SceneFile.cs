/*
 * Plain data holder for a saved scene: placed objects, camera shot, bookmarks, path, time lock and
 * sun settings.
 */
using System.Collections.Generic;

namespace ThumbnailStudio
{
    public class SceneFile
    {
        public int version = 1;
        public string map;
        public List<ObjData> objects = new();
        public CamShot camera;
        public List<CamShot> bookmarks = new();
        public List<CamShot> path = new();
        public bool lockTime;
        public float time, sunYaw, sunIntensity = 1f;
    }
}
