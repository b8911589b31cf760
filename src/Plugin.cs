/*
 * BepInEx entry point. It stores static handles for itself, the logger and Harmony, then binds the
 * config. Next it patches every class in the assembly that carries [HarmonyPatch]. Last, it
 * creates a persistent hidden host object that carries the Studio component.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ThumbnailStudio
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.thumbnailstudio.peak";
        public const string NAME = "Thumbnail Studio";
        public const string VERSION = "1.0.0";

        public static Plugin Instance;
        public static ManualLogSource Log;
        public static Harmony Harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Settings.Bind(Config);
            Harmony = new Harmony(GUID);

            int ok = 0, fail = 0;
            // Only types marked directly with HarmonyPatch are picked up, since inherit is false.
            // Each class is patched on its own so one failure is logged and counted without
            // stopping the rest.
            foreach (var type in typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
            {
                try
                {
                    Harmony.CreateClassProcessor(type).Patch();
                    ok++;
                }
                catch (Exception e)
                {
                    fail++;
                    Log.LogWarning($"Patch {type.Name} failed: {e.Message}");
                }
            }

            Log.LogInfo($"{NAME} {VERSION} loaded ({ok} patches ok, {fail} failed). Press {Settings.KeyToggleStudio.Value} in a run to open the studio.");

            var host = new GameObject("ThumbnailStudio");
            DontDestroyOnLoad(host);
            // HideAndDontSave keeps the host out of the hierarchy and out of saving.
            // DontDestroyOnLoad keeps it alive across scene loads.
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<Studio>();
        }
    }
}
