using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace ThumbnailStudio
{
    /// <summary>
    /// Shared static state for screenshot capture and the on-screen composition guides.
    /// </summary>
    public static class Capture
    {
        /// <summary>
        /// Parallel to AspectValues: the same index in both arrays names and sizes one aspect.
        /// </summary>
        public static readonly string[] AspectNames = { "Screen", "16:9", "1:1", "4:5", "9:16", "2.39:1" };
        /// <summary>
        /// A value of 0 means "Screen", which uses the whole frame without cropping.
        /// </summary>
        static readonly float[] AspectValues = { 0f, 16f / 9f, 1f, 4f / 5f, 9f / 16f, 2.39f };

        public static bool Capturing;
        public static string LastFile;
        public static bool Guides;
        public static bool HudHidden { get; private set; }
        static readonly List<Canvas> _hiddenCanvases = new();

        public static void SetHudHidden(bool hide)
        {
            // Canvas toggling is the safe path: the UI never gets destroyed,
            // only the root canvases switch off (which also disables every
            // GraphicRaycaster = no input). This deliberately does NOT touch
            // Time.timeScale, so everything keeps running at full speed.
            if (hide == HudHidden) return;
            HudHidden = hide;
            if (hide)
            {
                _hiddenCanvases.Clear();
                // Only root canvases that are enabled now get switched off and recorded. Un-hiding
                // restores just those, so canvases that something else had disabled stay off.
                foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                {
                    if (c && c.enabled && c.isRootCanvas)
                    {
                        c.enabled = false;
                        _hiddenCanvases.Add(c);
                    }
                }
            }
            else
            {
                // Canvases destroyed while hidden test false and are skipped.
                foreach (var c in _hiddenCanvases) if (c) c.enabled = true;
                _hiddenCanvases.Clear();
            }
        }

        // Owners may re-enable canvases during their own scene transition events;
        // re-hide anything that came back while a thumbnail hide is active.
        public static void KeepHudHidden()
        {
            if (!HudHidden) return;
            foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (c && c.enabled && c.isRootCanvas)
                {
                    c.enabled = false;
                    // The Contains check stops a canvas from being listed twice, so it is
                    // re-enabled only once.
                    if (!_hiddenCanvases.Contains(c)) _hiddenCanvases.Add(c);
                }
        }

        public static IEnumerator TakeScreenshot()
        {
            // A call made while a capture is running returns at once instead of overlapping it.
            if (Capturing) yield break;
            Capturing = true;
            // This records the earlier state so a capture never brings back a HUD that was already
            // hidden before it started.
            bool hudWasHidden = HudHidden;
            if (Settings.HideHudInCapture.Value)
                SetHudHidden(true);
            // One frame lets the hidden canvases stop drawing. Then the capture waits for end of
            // frame, after rendering is complete.
            yield return null;
            yield return new WaitForEndOfFrame();
            string file = "";
            int scale = Mathf.Clamp(Settings.SuperSize.Value, 1, 4);
            try
            {
                // The folder is made inside the try, so one that can't be made fails this capture
                // like any other error and the HUD still comes back.
                string folder = Settings.ResolveScreenshotFolder();
                // The millisecond timestamp keeps file names apart when captures come in quick
                // succession.
                file = Path.Combine(folder, "PEAK_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".png");
                // With Aspect 0 or cropping turned off, the whole frame goes straight to disk.
                if (!(CropToAspect && Aspect != 0))
                {
                    // straight to disk, supersized
                    ScreenCapture.CaptureScreenshot(file, scale);
                }
                else
                {
                    // 9:16, 1:1, 4:5 etc: capture the full frame supersampled, then
                    // crop to the aspect window and write
                    var full = ScreenCapture.CaptureScreenshotAsTexture(scale);
                    // The crop is computed on the supersized texture. For example, a 1920x1080
                    // screen at scale 2 gives 3840x2160, and a 1:1 crop of that is 2160x2160
                    // starting at x=840.
                    Rect r = CropRect(full.width, full.height);
                    int x = Mathf.RoundToInt(r.x), y = Mathf.RoundToInt(r.y);
                    int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
                    var crop = new Texture2D(w, h, TextureFormat.RGB24, false);
                    crop.SetPixels(full.GetPixels(x, y, w, h));
                    crop.Apply();
                    byte[] png = crop.EncodeToPNG();
                    // Both textures are engine objects and are destroyed before the write, so that
                    // repeated captures, failed ones too, don't pile them up.
                    UnityEngine.Object.Destroy(full);
                    UnityEngine.Object.Destroy(crop);
                    File.WriteAllBytes(file, png);
                }
                // This is set only on success; the check at the end uses it to report success for
                // this capture only.
                LastFile = file;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Screenshot failed: " + ex);
                Studio.Toast("Screenshot failed: " + ex.Message);
            }
            // wait a couple of frames before the HUD comes back
            yield return null;
            yield return null;
            if (!hudWasHidden)
                SetHudHidden(false);
            // The flag is cleared only after the HUD is restored, so a new capture can't start in
            // between.
            Capturing = false;
            if (LastFile == file) Studio.Toast("Saved " + Path.GetFileName(file));
        }

        public static void OpenFolder()
        {
            try { Application.OpenURL("file:///" + Settings.ResolveScreenshotFolder().Replace("\\", "/")); }
            catch (Exception ex) { Studio.Toast(ex.Message); }
        }

        public static bool Thirds = true;
        public static bool Center = true;
        public static bool SafeArea;
        public static bool YouTubeBadge = true;
        public static int Aspect;
        // cropping the saved PNG to the chosen aspect is the default
        public static bool CropToAspect = true;
        public static bool Letterbox;
        public static float LetterboxRatio = 2.39f;

        /// <summary>
        /// Returns the largest centred rectangle of the chosen aspect that fits inside w x h. For
        /// example, 1920x1080 at 9:16 gives a width of 607.5 at x=656.25. An out-of-range Aspect is
        /// clamped to the nearest entry.
        /// </summary>
        public static Rect CropRect(float w, float h)
        {
            float ar = AspectValues[Mathf.Clamp(Aspect, 0, AspectValues.Length - 1)];
            if (ar <= 0f) return new Rect(0, 0, w, h);
            if ((w / h) > ar)
            {
                float cw = h * ar;
                return new Rect((w - cw) * 0.5f, 0, cw, h);
            }
            else
            {
                float ch = w / ar;
                return new Rect(0, (h - ch) * 0.5f, w, ch);
            }
        }

        /// <summary>
        /// IMGUI drawing, so this must be called from OnGUI. The letterbox bars are drawn even when
        /// guides are off.
        /// </summary>
        public static void DrawOverlays(bool showGuides)
        {
            float sw = Screen.width, sh = Screen.height;
            if (Letterbox)
            {
                // Bar height is half the height left over at LetterboxRatio. At 1920x1080 and
                // 2.39, that is (1080-803.3)/2, about 138. It is 0 when the screen is already
                // wider than the ratio.
                float bh = Mathf.Max(0, (sh - sw / LetterboxRatio) * 0.5f);
                Draw.GuiRect(new Rect(0, 0, sw, bh), Color.black);
                Draw.GuiRect(new Rect(0, sh - bh, sw, bh), Color.black);
            }
            if (!showGuides) return;

            var r = CropRect(sw, sh);
            var dim = new Color(0, 0, 0, 0.55f);
            // These four rects dim everything outside the crop. At Aspect 0 the crop fills the
            // screen, so there is nothing to dim.
            if (Aspect != 0)
            {
                Draw.GuiRect(new Rect(0, 0, sw, r.y), dim);
                Draw.GuiRect(new Rect(0, r.yMax, sw, sh - r.yMax), dim);
                Draw.GuiRect(new Rect(0, r.y, r.x, r.height), dim);
                Draw.GuiRect(new Rect(r.xMax, r.y, sw - r.xMax, r.height), dim);
            }
            var lineCol = new Color(1, 1, 1, 0.35f);
            if (Thirds)
            {
                for (int i = 1; i <= 2; i++)
                {
                    // Thirds lines are placed inside the crop rect, not across the full screen.
                    Draw.GuiRect(new Rect(r.x + r.width * i / 3f, r.y, 1, r.height), lineCol);
                    Draw.GuiRect(new Rect(r.x, r.y + r.height * i / 3f, r.width, 1), lineCol);
                }
            }
            if (Center)
            {
                var c = r.center;
                // The cross is 21 px wide, from c.x-10 to c.x+10.
                Draw.GuiRect(new Rect(c.x - 10, c.y, 21, 1), lineCol);
                Draw.GuiRect(new Rect(c.x, c.y - 10, 1, 21), lineCol);
            }
            if (SafeArea)
            {
                // classic 10% inset
                Rect s = new Rect(r.x + r.width * 0.05f, r.y + r.height * 0.05f, r.width * 0.9f, r.height * 0.9f);
                var sc = new Color(0.3f, 0.9f, 1f, 0.5f);
                Draw.GuiRect(new Rect(s.x, s.y, s.width, 1), sc);
                Draw.GuiRect(new Rect(s.x, s.yMax, s.width, 1), sc);
                Draw.GuiRect(new Rect(s.x, s.y, 1, s.height), sc);
                Draw.GuiRect(new Rect(s.xMax, s.y, 1, s.height), sc);
            }
            if (YouTubeBadge)
            {
                // YouTube's typical timestamp bottom-right of the frame
                float bw = r.width * 0.085f, bh = r.height * 0.075f;
                // The badge sits inside the crop rect. It is 8.5% by 7.5% of the crop, inset by
                // 1.2% of the width and 2% of the height.
                Rect badge = new Rect(r.xMax - bw - r.width * 0.012f, r.yMax - bh - r.height * 0.02f, bw, bh);
                Draw.GuiRect(badge, new Color(0, 0, 0, 0.6f));
                GUI.Label(badge, "  12:34", Studio.Instance.Ui.SmallLabel);
            }
        }
    }
}
