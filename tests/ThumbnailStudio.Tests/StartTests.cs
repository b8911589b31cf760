/*
 * Drives the plugin through scripted runs, where each Host.Run script is a newline-separated list
 * of key, mouse, gui and frame commands. Afterwards the log, the screen dumps and the scene dumps
 * are checked. Screen(n) and Scene(n) pick the nth dump of the script, counted from 1. Again
 * reruns a script in the same folder, so a config written by one run is read by the next. The
 * tests cover the load message and config file, the studio window taking the cursor, the free
 * camera's controls and the interface settings being saved.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ThumbnailStudio.Tests
{
    /// <summary>Loading, the studio window, the free camera and the interface settings.</summary>
    public class StartTests
    {
        /// <summary>
        /// Rig path of the spawned player's hip, which shows whether a movement key walked the
        /// player.
        /// </summary>
        private const string Hip = "Character(Clone)/Rig/Hip";

        [Fact]
        public void LoadsWritesItsConfigAndReadsItBack()
        {
            var h = Host.Run("frames 1");
            Assert.Contains("[Info   :Thumbnail Studio] Thumbnail Studio 1.0.0 loaded (18 patches ok, 0 failed). Press F6 in a run to open the studio.", h.Output);
            string cfg = Path.Combine(h.Dir, "BepInEx", "config", "com.thumbnailstudio.peak.cfg");
            string text = File.ReadAllText(cfg);
            // Counts setting lines, each a word followed by " = " at a line start, so adding or
            // dropping a setting fails here.
            Assert.Equal(20, Regex.Matches(text, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("## Screenshot resolution multiplier.\n# Setting type: Int32\n# Default value: 2\n# Acceptable value range: From 1 to 4\nSuperSize = 2", text);

            // SuperSize 9 is outside the declared range of 1 to 4, and the next run shows it
            // clamped to 4.
            File.WriteAllText(cfg, text.Replace("ToggleStudio = F6", "ToggleStudio = F5").Replace("SuperSize = 2", "SuperSize = 9"));
            h.Again("key F5\ngui Capture\nscreen");
            Assert.Contains("Press F5 in a run to open the studio.", h.Output);
            Assert.Contains("Resolution x | {4} | 4", h.Screen());
        }

        [Fact]
        public void StudioWindowFreesTheCursorAndHoldsThePlayer()
        {
            // Opens every tab in turn, so a tab that fails to draw or lacks a control leaves a
            // message in the output that the asserts below catch.
            var h = Host.Run("key F6\nscreen\ngui Scene\ngui Camera\ngui World\ngui Look\ngui Capture\ngui Spawn\n" +
                "down W\nframes 30\nup W\nscene\nkey F6\nscreen");
            string screen = h.Screen();
            Assert.Contains("== THUMBNAIL STUDIO ==", screen);
            Assert.Contains("[*Spawn*] | [Scene] | [Camera] | [World] | [Look] | [Capture]", screen);
            Assert.Contains("F6 close   F7 freecam", screen);
            Assert.DoesNotContain("UI action failed", h.Output);
            Assert.DoesNotContain("no control", h.Output);
            var scene = h.Scene();
            Assert.Equal("Cursor lockState=None visible=True", scene.Line("Cursor "));
            // The hip stays at its spawn point (0, 0.9, 0) even though W was held for 30 frames.
            Near.Equal(new[] { 0f, 0.9f, 0f }, scene.Pos(Hip));
            // The free camera came on with the studio, so W flew it instead.
            Assert.True(scene.Pos("MainCamera")[2] > 2f);
            Assert.DoesNotContain("THUMBNAIL STUDIO", h.Screen(2));
        }

        [Fact]
        public void FreeCameraFliesTurnsAndHandsBack()
        {
            var h = Host.Run("key F7\nscreen\ndown W\nframes 30\nup W\nscene\n" +
                "down LeftShift\ndown W\nframes 30\nup W\nup LeftShift\nlook 10 5\ndown Z\nframes 30\nup Z\nframes 40\nscene\n" +
                "key X\nkey F6\nmouse 900 300\nscroll 2\nframes 40\nscene\nclick 2\nframes 40\nscene\nkey F6\n" +
                "key Escape\nkey F7\ndown W\nframes 30\nup W\nscene");
            Assert.Contains("Free camera  -  F7 exit   F6 studio   F8 hide UI", h.Screen());
            // About 2.85 units after 30 frames of W at the default fly speed; the shifted leg
            // multiplies that by four, about 11.4.
            float z1 = h.Scene(1).Pos("MainCamera")[2];
            Assert.InRange(z1, 2.6f, 3.1f);
            var s2 = h.Scene(2);
            // Shift is four times as fast along the same heading.
            Assert.InRange(s2.Pos("MainCamera")[2] - z1, 10.5f, 12.2f);
            float[] rot = s2.Rot("MainCamera");
            Near.Equal(5f, rot[0], 0.1f);
            Near.Equal(20f, rot[1], 0.1f);
            Near.Equal(15.5f, rot[2], 0.1f);
            // Scroll 2 narrows the field of view from 60 to 56, and the click 2 before scene 4
            // puts it back to 60; key X has already cleared the 15.5 degrees of roll.
            Near.Equal(56f, h.Scene(3).Float("MainCamera", "Camera", "fieldOfView"), 0.1f);
            Near.Equal(0f, h.Scene(3).Rot("MainCamera")[2], 0.1f);
            Near.Equal(60f, h.Scene(4).Float("MainCamera", "Camera", "fieldOfView"), 0.1f);
            var s5 = h.Scene(5);
            // With the studio closed, Escape brings up the game's pause menu, and F7 then hands
            // the camera back.
            Assert.Equal("active", s5.Object("PauseMenu").Groups["state"].Value);
            // The game's camera movement has the camera again and W walks the player.
            Assert.InRange(s5.Pos(Hip)[2], 1.3f, 1.8f);
            Near.Equal(s5.Pos("Character(Clone)/Rig/Head")[2], s5.Pos("MainCamera")[2]);
        }

        [Fact]
        public void InterfaceSettingsActAndAreSaved()
        {
            // Each slider and toggle below maps to a config entry checked at the end: UI scale to
            // Scale, Resolution x to SuperSize, Fly speed to Speed, Look sensitivity to
            // LookSensitivity.
            var h = Host.Run("key F6\ngui Capture\nslide \"UI scale\" 1.5\ngui Show hotkey bar\nslide \"Resolution x\" 3\n" +
                "gui Hide game HUD in screenshots\ngui Camera\nslide \"Fly speed\" 12\nslide \"Look sensitivity\" 3\nscreen\n" +
                "gui Spawn\ngui Lights\ngui White Point\nmouse 500 200\nclick\nscene");
            Assert.DoesNotContain("F6 close", h.Screen());
            // At scale 1.5 the main window reaches past x = 500, so the click there is over it.
            Assert.DoesNotContain("TS Light White Point", h.Scene().Text);
            string cfg = File.ReadAllText(Path.Combine(h.Dir, "BepInEx", "config", "com.thumbnailstudio.peak.cfg"));
            // The two toggles start on, so one click each saves them as false.
            foreach (string line in new[] { "Scale = 1.5", "ShowHotkeyHints = false", "SuperSize = 3", "HideHudInScreenshots = false", "Speed = 12", "LookSensitivity = 3" })
                Assert.Contains(line, cfg);
        }
    }
}
