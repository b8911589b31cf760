/*
 * Saves a studio session as indented JSON and loads it back. Save gathers the saved data of living
 * objects other than the local player's actor, the camera bookmarks and path, the free camera's
 * shot when it is active, and the time and sun settings into a SceneFile. Load is a coroutine that
 * parses the file, restores camera and environment state, then rebuilds objects through
 * Studio.Recreate, one per frame. Every entry point passes the name through Safe, so saving,
 * loading and deleting one name all reach the same file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Util = ThumbnailStudio.Util;

namespace ThumbnailStudio
{
    /// <summary>Saved scenes live as json files under BepInEx/config/ThumbnailStudio/Scenes.</summary>
    public static class SceneIO
    {
        /// <summary>
        /// The getter creates the directory on every access, so callers can list or write without
        /// checking first; CreateDirectory does nothing if the directory already exists.
        /// </summary>
        public static string Folder
        {
            get
            {
                string dir = Path.Combine(Paths.ConfigPath, "ThumbnailStudio", "Scenes");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Returns file names without the extension, sorted; any IO error gives an empty array
        /// instead of an exception.
        /// </summary>
        public static string[] List()
        {
            try
            {
                return Directory.GetFiles(Folder, "*.json")
                    .Select(Path.GetFileNameWithoutExtension)
                    .OrderBy(n => n)
                    .ToArray();
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Each character the platform forbids in file names becomes an underscore, then the result
        /// is trimmed, and a blank result becomes "scene". For example, "a/b " becomes "a_b".
        /// </summary>
        private static string Safe(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return string.IsNullOrWhiteSpace(name) ? "scene" : name.Trim();
        }

        /// <summary>
        /// Overwrites any existing file with the same safe name.
        /// </summary>
        public static void Save(string name, Studio s)
        {
            SceneFile file = new SceneFile();
            file.map = SceneManager.GetActiveScene().name;
            file.objects = s.Objects
                .Where(o => o.Alive && !(o is CharacterActor ch && ch.IsPlayer))
                .Select(o => o.Save())
                .ToList();
            file.bookmarks = s.Cam.Bookmarks.ToList();
            file.path = s.Cam.Path.ToList();
            // A camera shot is stored only while the free camera is active; otherwise Load leaves
            // the camera alone.
            if (s.Cam.Active) file.camera = s.Cam.Capture("camera");

            file.lockTime = Env.LockTime;
            file.time = Env.CurrentTime;
            file.sunYaw = Env.SunYaw;
            file.sunIntensity = Env.SunIntensity;

            string path = Path.Combine(Folder, Safe(name) + ".json");
            // Ignore skips members that loop back to an object already being written, instead of
            // throwing.
            JsonSerializerSettings settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
            File.WriteAllText(path, JsonConvert.SerializeObject(file, Formatting.Indented, settings));
            Studio.Toast("Saved scene '" + Safe(name) + "' (" + file.objects.Count + " objects)");
        }

        public static IEnumerator Load(string name, Studio s, bool clear)
        {
            string path = Path.Combine(Folder, Safe(name) + ".json");
            SceneFile file;
            // A read or parse failure shows a toast and stops before anything in the scene is
            // cleared.
            try { file = JsonConvert.DeserializeObject<SceneFile>(File.ReadAllText(path)); }
            catch (Exception e) { Studio.Toast("Load failed: " + e.Message); yield break; }
            if (file == null) yield break;

            // Clearing happens only after a successful parse, and DeleteAll keeps objects that
            // cannot be deleted.
            if (clear) s.DeleteAll();
            string current = SceneManager.GetActiveScene().name;
            // A map mismatch only warns; loading still goes ahead.
            if (!string.IsNullOrEmpty(file.map) && file.map != current)
                Studio.Toast("Scene was saved on '" + file.map + "', positions may not match this map.");

            // Bookmarks and path are replaced even when clear is false; a missing list in the file
            // leaves them empty.
            s.Cam.Bookmarks.Clear(); s.Cam.Bookmarks.AddRange(file.bookmarks ?? new List<CamShot>());
            s.Cam.Path.Clear(); s.Cam.Path.AddRange(file.path ?? new List<CamShot>());

            Env.SunYaw = file.sunYaw;
            Env.SunIntensity = file.sunIntensity;
            // The saved time is applied only if it was locked; otherwise the current time stays.
            if (file.lockTime) Env.SetTime(file.time, true);
            // The free camera is switched on before GoTo so the shot lands on the active free
            // camera.
            if (file.camera != null) { s.SetFreecam(true); s.Cam.GoTo(file.camera, true); }

            int count = 0;
            foreach (ObjData d in file.objects)
            {
                StudioObject o = s.Recreate(d);
                if (o == null) continue;
                count++;
                // Characters get their data after a delay; other objects load at once.
                if (o is CharacterActor)
                    s.StartCoroutine(ApplyLater(o, d));
                else
                    o.Load(d);
                // Yields one frame per recreated object; objects Recreate skips cost no frame.
                yield return null;
            }
            // The count leaves out objects that Recreate returned null for, and the message shows
            // the raw name, not the safe one.
            Studio.Toast("Loaded scene '" + name + "' (" + count + " objects)");
        }

        /// <summary>
        /// Waits eight fixed updates, then applies the data only if the object is still alive. This
        /// is the same delay as Studio.LoadLater.
        /// </summary>
        private static IEnumerator ApplyLater(StudioObject o, ObjData d)
        {
            for (int i = 0; i < 8; i++) yield return new WaitForFixedUpdate();
            if (o.Alive) o.Load(d);
        }

        /// <summary>
        /// Any error is swallowed.
        /// </summary>
        public static void Delete(string name)
        {
            try { File.Delete(Path.Combine(Folder, Safe(name) + ".json")); } catch { }
        }
    }
}
