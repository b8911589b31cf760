/*
 * Tests the studio's look and capture features end to end. Each test starts the host with a
 * script, then reads the numbered screen and scene printouts to check the post-processing volume,
 * screenshot files, guide and crop drawing, clean-view hiding, and the record helper's countdown
 * and playback. Screens and scenes are numbered by how often the script ran that command, so an
 * extra screen or scene in a script shifts every index asserted after it. Open runs one frame and
 * presses F6, the studio's toggle key, before anything else.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ThumbnailStudio.Tests
{
    /// <summary>Post-processing, screenshots, guides, clean view and the record helper.</summary>
    public class LookCaptureTests
    {
        private const string Open = "frames 1\nkey F6\n";
        /// <summary>
        /// The path of the studio's post-processing object in the scene printout.
        /// </summary>
        private const string Fx = "ThumbnailStudio PostFX";

        /// <summary>
        /// Overrides print four spaces deep under the volume; this returns the first line starting
        /// with the name and a space, and throws if there is none.
        /// </summary>
        private static string Override(Scene s, string name) =>
            s.Text.Split('\n').First(l => l.StartsWith("    " + name + " "));

        /// <summary>Width and height from the PNG's IHDR chunk.</summary>
        private static (int, int) PngSize(string file)
        {
            // Reads the PNG format: after the 8-byte signature come the first chunk's 4-byte
            // length and its 4-byte type at offset 12, which must be IHDR.
            byte[] b = File.ReadAllBytes(file);
            Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(b, 12, 4));
            // Builds a big-endian 32-bit value: the bytes 00 00 0A 00 give 2560.
            int Be(int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
            // IHDR's data starts at 16 with the width, followed by the height at 20.
            return (Be(16), Be(20));
        }

        [Fact]
        public void GradesThePictureThroughOneStudioVolume()
        {
            // The script selects a beetle so depth of field has a focus target. Screen 1 is the
            // untouched Look panel and scene 1 follows the first enable; scene 2 follows the
            // sliders and effect toggles, and scene 3 follows disabling. Scene 4 and screen 2
            // follow re-enabling and picking Dreamy and then Golden Hour, scene 5 follows Off, and
            // screen 3 follows Reset look.
            var h = Host.Run(Open + "gui Creatures\ngui Beetle\nmouse 640 300\nclick\ngui Look\nscreen\ngui Enable studio post-processing\nframes 1\nscene\n" +
                "slide Exposure 1\nslide Contrast 20\nslide Saturation -30\nslide \"Hue shift\" 40\nslide Red 0.5\nslide Temperature 10\n" +
                "gui Bloom\nslide Intensity#1 2\ngui Vignette\nslide Smoothness 0.6\ngui Depth of field (background blur)\n" +
                "slide \"Film grain\" 0.3\nslide \"Lens distortion\" -0.3\nframes 1\nscene\n" +
                "gui Enable studio post-processing\nframes 1\nscene\ngui Enable studio post-processing\ngui Dreamy\ngui Golden Hour\nframes 1\nscene\nscreen\n" +
                "gui Off\nframes 1\nscene\ngui Reset look\nscreen");
            // Exposure reads 0 before anything is enabled.
            Assert.Contains("~Exposure | ~{0} | ~0.00", h.Screen(1));
            var on = h.Scene(1);
            Assert.Equal("kept", on.Object(Fx).Groups["flags"].Value.Trim());
            // The lowest layer in the game camera's volume mask (layers 3 and 4).
            Assert.Equal("3", on.Object(Fx).Groups["layer"].Value);
            Assert.Equal("  Volume enabled=True isGlobal=True priority=10000 weight=1", on.Component(Fx, "Volume"));
            Assert.StartsWith("    ColorAdjustments active=True", Override(on, "ColorAdjustments"));
            Assert.StartsWith("    WhiteBalance active=False", Override(on, "WhiteBalance"));
            var graded = h.Scene(2);
            // Each slider lands in its override field as typed; Red 0.5 changes only the red
            // channel of the colour filter.
            Assert.Equal("    ColorAdjustments active=True postExposure=1 contrast=20 saturation=-30 hueShift=40 colorFilter=RGBA(0.5, 1, 1, 1)", Override(graded, "ColorAdjustments"));
            Assert.Equal("    WhiteBalance active=True temperature=10 tint=0", Override(graded, "WhiteBalance"));
            Assert.Equal("    Bloom active=True intensity=2 threshold=0.9 scatter=0.7", Override(graded, "Bloom"));
            Assert.Equal("    Vignette active=True intensity=0.35 smoothness=0.6", Override(graded, "Vignette"));
            // Auto-focus measures from the camera to the selected beetle.
            Assert.Equal("    DepthOfField active=True mode=Bokeh focusDistance=4.855 aperture=2.8 focalLength=50", Override(graded, "DepthOfField"));
            Assert.Equal("    FilmGrain active=True intensity=0.3 type=Medium3", Override(graded, "FilmGrain"));
            Assert.StartsWith("    ChromaticAberration active=False", Override(graded, "ChromaticAberration"));
            Assert.Equal("    LensDistortion active=True intensity=-0.3", Override(graded, "LensDistortion"));
            // Off weighs nothing, and the same volume comes back.
            Assert.Contains("weight=0", h.Scene(3).Component(Fx, "Volume"));
            var preset = h.Scene(4);
            // Re-enabling and the presets reuse the one volume object instead of adding another.
            Assert.Single(preset.Objects, m => m.Groups["path"].Value == Fx);
            Assert.Equal("    ColorAdjustments active=True postExposure=0.15 contrast=0 saturation=15 hueShift=0 colorFilter=RGBA(1, 1, 1, 1)", Override(preset, "ColorAdjustments"));
            // Golden Hour after Dreamy keeps Dreamy's scatter; the vignette keeps its strength though it is off.
            Assert.Equal("    Bloom active=True intensity=1.5 threshold=0.8 scatter=0.85", Override(preset, "Bloom"));
            Assert.Equal("    Vignette active=False intensity=0.35 smoothness=0.6", Override(preset, "Vignette"));
            Assert.StartsWith("    DepthOfField active=False", Override(preset, "DepthOfField"));
            // Off after the presets zeroes the weight again.
            Assert.Contains("weight=0", h.Scene(5).Component(Fx, "Volume"));
            string reset = h.Screen(3);
            // Reset look brings Exposure back to 0 and unchecks Bloom.
            Assert.Contains("~Exposure | ~{0} | ~0.00", reset);
            Assert.Contains("~[ ] Bloom", reset);
        }

        [Fact]
        public void TakesScreenshotsWithoutHudOrGuidesAndCropsThem()
        {
            var h = new Host();
            // HOME is the game folder, so the screenshots land in a subfolder of the Pictures
            // folder made here.
            Directory.CreateDirectory(Path.Combine(h.Dir, "Pictures"));
            string folder = Path.Combine(h.Dir, "Pictures", "PEAK Thumbnails");
            // F9 with guides shown gives screen 1 and scene 1 on the capture frame, and three
            // frames later screen 2 and scene 2. The 1:1 button shot and Open screenshot folder
            // come next, then F8 clean view with another F9 for scene 3.
            h.Again(Open + "gui Capture\ngui Show guides\nkey F9\nscreen\nscene\nkey F9\nframes 3\nscreen\nscene\n" +
                "gui 1:1\ngui Take screenshot (F9)\nframes 5\ngui Open screenshot folder\n" +
                "key F8\nkey F9\nframes 5\nscene");
            // No guide primitives are drawn on the capture frame.
            Assert.Equal("GL primitives: 0", h.Screen(1).Trim());
            Assert.Contains("  Canvas enabled=False isRootCanvas=True", h.Scene(1).Component("GUI", "Canvas"));
            Assert.Contains("  Canvas enabled=True isRootCanvas=True", h.Scene(2).Component("GUI", "Canvas"));
            // The timestamped names sort in capture order: files[0] is the F9 shot and files[1]
            // the 1:1 shot.
            string[] files = Directory.GetFiles(folder).OrderBy(f => f).ToArray();
            Assert.Equal(3, files.Length);
            string name = Path.GetFileName(files[0]);
            Assert.Matches(@"^PEAK_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d-\d{3}\.png$", name);
            Assert.Contains("[Studio] Saved " + name, h.Output);
            Assert.Contains("Last: " + files[0], h.Screen(2));
            // The full shot is twice the 1280×720 screen each way; the 1:1 crop keeps the full
            // 1440 height.
            Assert.Equal((2560, 1440), PngSize(files[0]));
            Assert.Equal((1440, 1440), PngSize(files[1]));
            Assert.Contains("[OpenURL] file:///" + folder, h.Output);
            // A HUD that clean view hid stays hidden after the capture.
            Assert.Contains("  Canvas enabled=False isRootCanvas=True", h.Scene(3).Component("GUI", "Canvas"));

            // A plain file named "file" means the configured file/shots path runs through a file,
            // so that folder cannot be made.
            File.WriteAllText(Path.Combine(h.Dir, "file"), "");
            string cfg = Path.Combine(h.Dir, "BepInEx", "config", "com.thumbnailstudio.peak.cfg");
            // The first start wrote the config with an empty Folder entry, which is swapped for
            // that path here.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Folder = \n", "Folder = " + Path.Combine(h.Dir, "file", "shots") + "\n"));
            h.Again(Open + "gui Capture\ngui Open screenshot folder\nkey F9\nframes 5\nscene");
            // Between the open-folder command and the next F9, a studio message is printed and no
            // folder is opened.
            Assert.Contains("[Studio] ", h.Output.Split("gui Open screenshot folder")[1].Split("> key F9")[0]);
            Assert.DoesNotContain("[OpenURL]", h.Output);
            // A capture into it fails with a toast and gives the HUD back.
            Assert.Contains("[Studio] Screenshot failed: ", h.Output);
            Assert.DoesNotContain("[Studio] Saved", h.Output);
            Assert.Contains("  Canvas enabled=True isRootCanvas=True", h.Scene().Component("GUI", "Canvas"));
        }

        [Fact]
        public void DrawsGuidesInsideTheCropAndLetterboxBars()
        {
            // F10 shows the thirds for screen 1; Safe area and 1:1 give screen 2; Show guides
            // clicked again and the letterbox bars give screen 3.
            var h = Host.Run(Open + "gui Capture\nkey F10\nscreen\ngui Safe area\ngui 1:1\nscreen\ngui Show guides\ngui Cinematic letterbox bars (visible in recordings)\nscreen");
            string thirds = h.Screen(1);
            // Thirds on 1280×720: verticals at 1280/3 = 426.667 and 853.333, horizontals at 240
            // and 480, plus a 21-pixel cross at the centre (640, 360).
            foreach (string r in new[] { "(426.667, 0, 1, 720)", "(853.333, 0, 1, 720)", "(0, 240, 1280, 1)", "(0, 480, 1280, 1)", "(630, 360, 21, 1)", "(640, 350, 1, 21)" })
                Assert.Contains("#rect " + r + " RGBA(1, 1, 1, 0.35)", thirds);
            Assert.Contains("  12:34", thirds);
            string square = h.Screen(2);
            // 1:1 on a 1280×720 screen is the middle 720×720; the sides are dimmed.
            Assert.Contains("#rect (0, 0, 280, 720) RGBA(0, 0, 0, 0.55)", square);
            Assert.Contains("#rect (1000, 0, 280, 720) RGBA(0, 0, 0, 0.55)", square);
            // Inside the crop, the first third line sits at 280 + 720/3 = 520.
            Assert.Contains("#rect (520, 0, 1, 720) RGBA(1, 1, 1, 0.35)", square);
            // The safe area is inset 5% of the 720 crop: 280 + 36 = 316 across, 36 down, and 720 −
            // 72 = 648 wide.
            Assert.Contains("#rect (316, 36, 648, 1) RGBA(0.3, 0.9, 1, 0.5)", square);
            string bars = h.Screen(3);
            // Two 92.218 bars leave 720 − 184.436 = 535.564 of picture, and 1280 / 535.564 ≈ 2.39.
            Assert.Contains("#rect (0, 0, 1280, 92.218) RGBA(0, 0, 0, 1)", bars);
            Assert.Contains("#rect (0, 627.782, 1280, 92.218) RGBA(0, 0, 0, 1)", bars);
            // With guides toggled off, no rect in the guide colour is drawn.
            Assert.DoesNotContain("0.35)", bars);

            // A tall screen crops 16:9 across its middle; a screen wider than the bars' ratio gets none.
            string tall = Host.Run(Open + "gui Capture\ngui 16:9\nkey F10\nscreen", "--screen", "720x1280").Screen();
            // On 720×1280 a 16:9 crop is 720 × 9/16 = 405 high, leaving (1280 − 405)/2 = 437.5
            // dimmed above and below.
            Assert.Contains("#rect (0, 0, 720, 437.5) RGBA(0, 0, 0, 0.55)", tall);
            Assert.Contains("#rect (0, 842.5, 720, 437.5) RGBA(0, 0, 0, 0.55)", tall);
            string wide = Host.Run(Open + "gui Capture\ngui Cinematic letterbox bars (visible in recordings)\nscreen", "--screen", "2560x720").Screen();
            // 2560×720 is wider than about 2.39, so the bars are 0 high.
            Assert.Contains("#rect (0, 0, 2560, 0) RGBA(0, 0, 0, 1)", wide);
        }

        [Fact]
        public void CleanViewHidesEveryUiAndGivesBackWhatItHid()
        {
            // Screen 1 and scene 1 are in clean view just after P has shown the path warning, and
            // screen 2 and scene 2 come after leaving it. Then the studio is closed, clean view is
            // entered again and Escape opens the pause menu, giving scene 3 after 30 frames and
            // scene 4 after F8.
            var h = Host.Run(Open + "key F8\nkey P\nscreen\nscene\nkey F8\nscreen\nscene\n" +
                "key F6\nkey F7\nkey F8\nkey Escape\nframes 30\nscene\nkey F8\nscene");
            string clean = h.Screen(1);
            Assert.DoesNotContain("THUMBNAIL STUDIO", clean);
            Assert.DoesNotContain("F6 close", clean);
            Assert.DoesNotContain("Add at least 2 path keyframes", clean);
            Assert.Contains("Canvas enabled=False", h.Scene(1).Component("GUI", "Canvas"));
            // Only the root GUI canvas is switched off; the child HUD canvas keeps its own enabled
            // flag.
            Assert.Contains("Canvas enabled=True", h.Scene(1).Component("GUI/HUD", "Canvas"));
            Assert.Contains("THUMBNAIL STUDIO", h.Screen(2));
            Assert.Contains("Add at least 2 path keyframes", h.Screen(2));
            Assert.Contains("Canvas enabled=True", h.Scene(2).Component("GUI", "Canvas"));
            // The pause menu the game opened during clean view is hidden within 30 frames, then given back.
            Assert.Equal("active", h.Scene(3).Object("PauseMenu").Groups["state"].Value);
            // The pause menu object stays active; only its canvas is disabled.
            Assert.Contains("Canvas enabled=False", h.Scene(3).Component("PauseMenu", "Canvas"));
            Assert.Contains("Canvas enabled=True", h.Scene(4).Component("PauseMenu", "Canvas"));
            Assert.Contains("Canvas enabled=True", h.Scene(4).Component("GUI", "Canvas"));
        }

        [Fact]
        public void RecordHelperCountsDownThenPlaysThePathInCleanView()
        {
            // The first Record helper, with no path yet, only prints a hint; two keys are then
            // added around 30 frames of strafing right with D before the helper runs for real.
            var h = Host.Run(Open + "gui Capture\ngui Record helper\ngui Camera\ngui Add key (O)\ndown D\nframes 30\nup D\ngui Add key (O)\n" +
                "gui Capture\ngui Record helper\nframes 1\nscene\nscreen\nframes 60\nscreen\nframes 200\nscreen\nscene\nframes 180\nscreen\nscene");
            Assert.Contains("[Studio] Make a camera path first (Camera tab).", h.Output);
            // During the countdown the camera waits at the path's first key.
            Near.Equal(new[] { 0f, 1.7f, 0f }, h.Scene(1).Pos("MainCamera"));
            // The countdown digit is the only one-character line of the screen printout.
            Assert.Equal("3", h.Screen(1).Split('\n').First(l => l.Length == 1));
            Assert.Equal("2", h.Screen(2).Split('\n').First(l => l.Length == 1));
            string playing = h.Screen(3);
            Assert.DoesNotContain("THUMBNAIL STUDIO", playing);
            Assert.DoesNotContain("Playing camera path", playing);
            // After the countdown the camera moves along the path toward the second key, to the
            // right of its start.
            Assert.True(h.Scene(2).Pos("MainCamera")[0] > 0.5f);
            // 180 frames later playback has ended and the studio's UI and HUD canvas are back.
            Assert.Contains("THUMBNAIL STUDIO", h.Screen(4));
            Assert.Contains("Canvas enabled=True", h.Scene(3).Component("GUI", "Canvas"));
        }
    }
}
