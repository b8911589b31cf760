/*
 * Declares the config entries for hotkeys, capture, UI and camera and binds them in Bind. Every
 * field stays null until Bind runs, which the plugin does first in Awake. Each entry lives under a
 * section and key in the BepInEx config file and takes the given default when the key is absent.
 * ResolveScreenshotFolder turns the folder setting into an existing directory.
 */
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace ThumbnailStudio
{
    public static class Settings
    {
        public static ConfigEntry<KeyCode> KeyToggleStudio;
        public static ConfigEntry<KeyCode> KeyFreecam;
        public static ConfigEntry<KeyCode> KeyCleanView;
        public static ConfigEntry<KeyCode> KeyScreenshot;
        public static ConfigEntry<KeyCode> KeyGuides;
        public static ConfigEntry<KeyCode> KeyFreezeSelected;
        public static ConfigEntry<KeyCode> KeyPlayPath;
        public static ConfigEntry<KeyCode> KeyGizmoMove;
        public static ConfigEntry<KeyCode> KeyGizmoRotate;
        public static ConfigEntry<KeyCode> KeyDelete;
        public static ConfigEntry<KeyCode> KeyFocus;
        public static ConfigEntry<KeyCode> KeyAddPathKey;
        public static ConfigEntry<string> ScreenshotFolder;
        public static ConfigEntry<int> SuperSize;
        public static ConfigEntry<float> UIScale;
        public static ConfigEntry<float> CamSpeed;
        public static ConfigEntry<float> LookSensitivity;
        public static ConfigEntry<bool> HideHudInCapture;
        public static ConfigEntry<bool> ShowHints;
        public static ConfigEntry<bool> FreecamWithStudio;

        public static void Bind(ConfigFile c)
        {
            // Function keys cover the studio-wide toggles, and single letters cover editing
            // actions. All of them can be rebound in the config file.
            KeyToggleStudio = c.Bind("Keys", "ToggleStudio", KeyCode.F6, "Open/close the Thumbnail Studio editor (frees the mouse, blocks player input).");
            KeyFreecam = c.Bind("Keys", "ToggleFreecam", KeyCode.F7, "Detach the camera and fly freely.");
            KeyCleanView = c.Bind("Keys", "CleanView", KeyCode.F8, "Hide every UI element (studio + game HUD) for a clean view.");
            KeyScreenshot = c.Bind("Keys", "Screenshot", KeyCode.F9, "Take a supersampled screenshot without any UI.");
            KeyGuides = c.Bind("Keys", "ToggleGuides", KeyCode.F10, "Toggle composition guides (thirds, safe areas...).");
            KeyFreezeSelected = c.Bind("Keys", "FreezeSelected", KeyCode.K, "Freeze / unfreeze the selected object (works great with slow motion).");
            KeyPlayPath = c.Bind("Keys", "PlayCameraPath", KeyCode.P, "Play / stop the camera path.");
            KeyAddPathKey = c.Bind("Keys", "AddCameraPathKey", KeyCode.O, "Add a camera path keyframe at the current camera.");
            KeyGizmoMove = c.Bind("Keys", "GizmoMove", KeyCode.G, "Switch gizmo to move.");
            KeyGizmoRotate = c.Bind("Keys", "GizmoRotate", KeyCode.R, "Switch gizmo to rotate.");
            KeyDelete = c.Bind("Keys", "DeleteSelected", KeyCode.Delete, "Delete the selected object.");
            KeyFocus = c.Bind("Keys", "FocusSelected", KeyCode.F, "Point the free camera at the selected object.");

            // The empty default is resolved in ResolveScreenshotFolder rather than stored as a
            // path.
            ScreenshotFolder = c.Bind("Capture", "Folder", "", "Where screenshots go. Empty = Pictures\\PEAK Thumbnails.");
            // AcceptableValueRange makes BepInEx clamp the multiplier to the range 1 to 4.
            SuperSize = c.Bind("Capture", "SuperSize", 2, new ConfigDescription("Screenshot resolution multiplier.", new AcceptableValueRange<int>(1, 4)));
            HideHudInCapture = c.Bind("Capture", "HideHudInScreenshots", true, "Hide the game HUD while taking a screenshot.");

            // The scale is clamped to the range 0.6 to 2.5.
            UIScale = c.Bind("UI", "Scale", 1f, new ConfigDescription("Studio UI scale.", new AcceptableValueRange<float>(0.6f, 2.5f)));
            ShowHints = c.Bind("UI", "ShowHotkeyHints", true, "Show the hotkey hint bar while the studio is open.");

            FreecamWithStudio = c.Bind("Camera", "FreecamWhenStudioOpens", true, "Switch to the free camera automatically when the studio opens.");
            // Speed and sensitivity have no range, so zero or negative values are accepted as
            // written.
            CamSpeed = c.Bind("Camera", "Speed", 6f, "Free camera move speed (m/s).");
            LookSensitivity = c.Bind("Camera", "LookSensitivity", 2f, "Free camera mouse sensitivity.");
        }

        public static string ResolveScreenshotFolder()
        {
            var dir = ScreenshotFolder.Value;
            // An empty or whitespace-only setting falls back to a subfolder of the user's Pictures
            // folder.
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures), "PEAK Thumbnails");
            // CreateDirectory does nothing for an existing folder and creates any missing parents.
            // It throws on an invalid path or denied access, and that exception reaches the
            // caller.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
