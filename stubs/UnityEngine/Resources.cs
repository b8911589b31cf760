// Stand-in for the Unity engine's Resources and scene manager (a plain stand-in, not the engine):
// prefabs are registered by path as builders; each path gives one asset object that never runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Func<GameObject>> Builders = new Dictionary<string, Func<GameObject>>();
        private static readonly Dictionary<string, GameObject> Assets = new Dictionary<string, GameObject>();

        /// <summary>Host-side: the game registers its prefabs.</summary>
        public static void Register(string path, Func<GameObject> build) => Builders[path] = build;

        public static T Load<T>(string path) where T : Object
        {
            if (path == null || !Builders.TryGetValue(path, out var build)) return null;
            if (!Assets.TryGetValue(path, out var asset))
            {
                Assets[path] = asset = EngineLoop.BuildAsset(build);
                asset.builder = build;
            }
            return asset as T;
        }

        public static T[] LoadAll<T>(string path) where T : Object =>
            Builders.Keys.Where(p => p.StartsWith(path)).ToList().Select(Load<T>).Where(a => a).ToArray();

        /// <summary>Scene objects, loaded assets and scriptable objects alike.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            IEnumerable<GameObject> gos = EngineLoop.scene.Concat(Assets.Values.SelectMany(a => a.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject)));
            return gos.Cast<Object>().Concat(gos.SelectMany(g => g.components)).Concat(ScriptableObject.all)
                .OfType<T>().Where(o => o).Distinct().ToArray();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        /// <summary>Host-side: the name of the one scene the run plays in.</summary>
        public static string activeSceneName = "SampleScene";

        public static Scene GetActiveScene() => new Scene { name = activeSceneName };

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.kept = false;
    }
}
