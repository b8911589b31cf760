/*
 * Tests placing and editing things in the studio: click spawning, gizmo dragging, the inspector,
 * freezing and animation scrubbing, the scene list, saved scenes, picking and dropping, camera
 * shots, paths and orbit. Each test runs a host script and checks numbered screen and scene
 * printouts, using Near for positions within a tolerance. Many expected positions come from the
 * studio's starting camera at (0, 1.7, 0) pitched 15° down. Its centre ray meets the ground at 1.7
 * / tan 15° ≈ 6.344, and a click at (640, 300) meets it at z 4.548, so a changed camera start or
 * screen size moves them all.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ThumbnailStudio.Tests
{
    /// <summary>Spawning, selecting and editing props, lights and backdrops; scenes; camera shots, path and orbit.</summary>
    public class ObjectTests
    {
        /// <summary>
        /// Reads the number in braces after a slider label, as in "Frame (s) | {0.3}"; the label is
        /// escaped so its parentheses match literally. A missing label leaves the group empty and
        /// float.Parse throws.
        /// </summary>
        public static float Slider(string screen, string label) =>
            float.Parse(System.Text.RegularExpressions.Regex.Match(screen, System.Text.RegularExpressions.Regex.Escape(label) + @" \| \{(-?[\d.]+)\}").Groups[1].Value,
                System.Globalization.CultureInfo.InvariantCulture);

        // The studio opens with the free camera at the player's eyes (0, 1.7, 0), looking 15° down;
        // a click at (640, 300) meets the ground at (0, 0, 4.548).
        private const string Open = "frames 1\nkey F6\n";
        /// <summary>
        /// Spawns a beetle at the click's ground point (0, 0, 4.548) and leaves it selected for the
        /// steps that follow.
        /// </summary>
        private const string Beetle = "gui Creatures\ngui Beetle\nmouse 640 300\nclick\n";
        /// <summary>
        /// The player's hip bone, whose rigidbody shows whether the player is frozen.
        /// </summary>
        private const string Hip = "Character(Clone)/Rig/Hip";

        [Fact]
        public void SpawnsEachKindWhereTheClickMeetsTheGround()
        {
            // The script searches the creature list, then places a bee swarm at (800, 300) and a
            // key light at (520, 300). Two green screens follow with Shift held, then a
            // right-click, and a Black Wall cancelled with Escape. Last come a White Wall with
            // spawn-in-front on, a rope from Items, and two prefab scans.
            var h = Host.Run(Open + "gui Creatures\ntype Search BEE\nscreen\ntype Search zzz\nscreen\ngui x\n" +
                "gui Bee Swarm\nscreen\nmouse 800 300\nclick\nscene\nframes 1\nscene\n" +
                "gui Lights\ngui Key Light (spot)\nmouse 520 300\nclick\n" +
                "gui Backdrops\ngui Green Screen\ndown LeftShift\nmouse 700 300\nclick\nmouse 500 300\nclick\nup LeftShift\nclick 1\nscreen\n" +
                "gui Black Wall\nkey Escape\nscreen\n" +
                "gui Spawn in front of camera instead of click-to-place\ngui White Wall\ngui Items\nscreen\ngui Rope  (RopeSpool)\n" +
                "gui Scanned\ngui Scan game prefabs\ngui Rescan game prefabs\nscene\nscreen");
            string found = h.Screen(1);
            Assert.Contains("[Beetle]\n[Bee Swarm]\n", found);
            Assert.DoesNotContain("[Scorpion]", found);
            Assert.Contains("Nothing here.", h.Screen(2));
            Assert.Contains("Click in the world to place Bee Swarm   (Shift = place several, Right-click = cancel)", h.Screen(3));

            var placed = h.Scene(1);
            // A click 160 pixels right of centre on the same row lands at x 1.24; the swarm
            // appears 0.3 above the hit and settles to y 0 a frame later.
            Near.Equal(new[] { 1.24f, 0.3f, 4.548f }, placed.Pos("BeeSwarm(Clone)"));
            // It turns to face the camera: atan(1.24 / 4.548) ≈ 15.25°, plus 180 because the
            // camera lies behind it.
            Near.Equal(195.25f, placed.Rot("BeeSwarm(Clone)")[1], 0.05f);
            Assert.Equal("1002", placed.Value("BeeSwarm(Clone)", "PhotonView", "ViewID"));
            Assert.Equal("True", placed.Value("BeeSwarm(Clone)", "Rigidbody", "isKinematic"));
            Assert.Equal("  Critter enabled=False speed=0.6 turn=20", placed.Component("BeeSwarm(Clone)", "Critter"));
            Near.Equal(0f, h.Scene(2).Pos("BeeSwarm(Clone)")[1]);

            var s = h.Scene(3);
            // The light placed left of centre sits 1.6 above the ground hit.
            Near.Equal(new[] { -0.93f, 1.6f, 4.548f }, s.Pos("TS Light Key Light (spot)"));
            // Turned about Y only to face the camera, then pitched 20° down.
            Near.Equal(new[] { 20f, 168.44f, 0f }, s.Rot("TS Light Key Light (spot)"), 0.05f);
            Assert.Equal("  Light enabled=True type=Spot color=RGBA(1, 0.95, 0.88, 1) intensity=8 range=15 spotAngle=45 shadows=Soft renderMode=ForcePixel shadowStrength=1",
                s.Component("TS Light Key Light (spot)", "Light"));
            var screens = s.Objects.Where(m => m.Groups["path"].Value == "TS Backdrop Green Screen").ToList();
            // Shift kept placement on for a second screen, and the right-click after releasing
            // Shift placed nothing more.
            Assert.Equal(2, screens.Count);
            Assert.All(screens, m => Near.Equal(new[] { 12f, 7f, 0.05f }, Scene.Vec(m.Groups["scale"].Value)));
            Assert.All(screens, m => Near.Equal(3.5f, Scene.Vec(m.Groups["pos"].Value)[1]));
            Assert.EndsWith("size (11.943, 7, 1.27)] shadowCastingMode=Off receiveShadows=False materialInfo=Universal Render Pipeline/Unlit _Color=RGBA(0, 0.85, 0.2, 1)",
                s.Component("TS Backdrop Green Screen", "MeshRenderer"));
            // Backdrops get no BoxCollider, so Component throws.
            Assert.Throws<System.InvalidOperationException>(() => s.Component("TS Backdrop Green Screen", "BoxCollider"));
            Assert.DoesNotContain("Click in the world", h.Screen(4));
            Assert.DoesNotContain("Click in the world", h.Screen(5));
            // Escape cancelled the Black Wall before it was placed.
            Assert.False(s.Has("TS Backdrop Black Wall"));
            // With spawn-in-front on, the wall goes to the centre ray's ground point, 6.344 ahead,
            // lifted to half its height of 7.
            Near.Equal(new[] { 0f, 3.5f, 6.344f }, s.Pos("TS Backdrop White Wall"));
            Assert.Contains("[Compass]\n[Lantern]\n[Rope  (RopeSpool)]\n[Signal Flare  (Flare)]\n", h.Screen(6));
            Assert.True(s.Has("RopeSpool(Clone)"));
            Assert.Contains("[Studio] Found 1 new prefabs", h.Output);
            // The first scan finds one new prefab, and the rescan none.
            Assert.Contains("[Studio] Found 0 new prefabs", h.Output);
            Assert.Contains("[Campfire]", h.Screen(7));
        }

        [Fact]
        public void SelectsAndDragsWithTheGizmo()
        {
            // The X handle of the beetle's gizmo runs right from (640, 300) to about (740, 300).
            var h = Host.Run(Open + Beetle + "key Escape\nscreen\nclick\nscreen\n" +
                "mdown\nmouse 760 300\nmup\nscene\n" +
                "mouse 820 300\nmdown\nmouse 760 300\nmup\nscene\n" +
                "key R\nmouse 700 300\nmdown\nmouse 760 300\nmup\nscene\n" +
                "key G\ngui Snap\nmouse 700 300\nmdown\nmouse 760 300\nmup\nscene\n" +
                "down LeftControl\nmdown\nmouse 640 300\nmup\nup LeftControl\nscene\nkey Escape\nscreen");
            // Escape deselects, and the click on the beetle selects it again.
            Assert.DoesNotContain("== BEETLE ==", h.Screen(1));
            string selected = h.Screen(2);
            Assert.Contains("== BEETLE ==", selected);
            Assert.Contains("You (Player)", selected);
            // The selection draws its gizmo as GL primitives.
            Assert.True(int.Parse(selected.Split("GL primitives: ")[1].Trim()) > 0);
            // The centre square moves across the camera plane.
            float x1 = h.Scene(1).Pos("Beetle(Clone)")[0];
            // A 120-pixel drag of the centre square from 640 to 760.
            Assert.InRange(x1, 0.8f, 1.05f);
            // The X handle moves along X only.
            float[] p2 = h.Scene(2).Pos("Beetle(Clone)");
            // Its X handle now starts near 760, so grabbing at 820 and dragging 60 pixels left
            // moves it back 0.4 to 0.55 m.
            Assert.InRange(x1 - p2[0], 0.4f, 0.55f);
            Near.Equal(new[] { 0f, 4.548f }, new[] { p2[1], p2[2] });
            // The centre square in Rotate turns about world up by horizontal travel.
            Near.Equal(210f, h.Scene(3).Rot("Beetle(Clone)")[1], 0.5f);
            // Snap rounds the offset to the step, and Ctrl held turns it off again.
            float snapped = h.Scene(4).Pos("Beetle(Clone)")[0] - p2[0];
            // In Scale mode (G) with Snap on, the same 60-pixel drag on the move handle is rounded
            // to an offset of exactly 0.5.
            Near.Equal(0.5f, snapped, 0.001f);
            float free = h.Scene(5).Pos("Beetle(Clone)")[0] - p2[0];
            // The free offset must be nonzero and off the 0.25 grid, so it cannot be a snapped
            // value.
            Assert.True(System.Math.Abs(free) > 0.02f && System.Math.Abs(free * 4 - System.MathF.Round(free * 4)) > 0.01f, "unsnapped " + free);
            // The final Escape deselects again.
            Assert.DoesNotContain("== BEETLE ==", h.Screen(3));
        }

        [Fact]
        public void InspectorEditsTheTransform()
        {
            var h = Host.Run(Open + Beetle + "type Name Bob\nscreen\ntype pos0 2\nframes 1\ngui +#3\nslide Yaw 90\ngui +10#1\nscene\n" +
                "gui Lie on back\nscene\ngui Upright\nslide Scale 2\nscene\n" +
                "gui Face cam\ngui To cam\nframes 1\nscene\ntype pos1 2\nframes 1\ngui Copy\nframes 1\nscene\nkey D\ndown LeftControl\nkey D\nup LeftControl\nscene\n" +
                "gui Delete\ngui Scene\ngui Bob  ·  Creature#1\nkey Delete\nscene\n" +
                "gui Spawn\ngui Backdrops\ngui Green Floor\nmouse 640 300\nclick\nslide \"  Height\" 2\nscene\n");
            var s1 = h.Scene(1);
            // x was typed as 2, and z moved from 4.548 by one 0.25 step of the third + button.
            Near.Equal(new[] { 2f, 0f, 4.798f }, s1.Pos("Beetle(Clone)"));
            // The Yaw slider set 90, and +10 on the first angle gave a pitch of 10.
            Near.Equal(new[] { 10f, 90f, 0f }, s1.Rot("Beetle(Clone)"), 0.05f);
            Assert.Contains("== BOB ==", h.Screen());
            // Lie on back sets the pitch to 270 and keeps the yaw.
            Near.Equal(new[] { 270f, 90f, 0f }, h.Scene(2).Rot("Beetle(Clone)"), 0.05f);
            var s3 = h.Scene(3);
            // Upright clears the pitch, Scale 2 is uniform, and the beetle stays on the ground.
            Near.Equal(new[] { 0f, 90f, 0f }, s3.Rot("Beetle(Clone)"), 0.05f);
            Near.Equal(new[] { 2f, 2f, 2f }, s3.Scale("Beetle(Clone)"));
            Near.Equal(0f, s3.Pos("Beetle(Clone)")[1]);
            // To cam: 3 m ahead of the camera, then dropped to the ground.
            Near.Equal(new[] { 0f, 0f, 2.898f }, h.Scene(4).Pos("Beetle(Clone)"));
            // Face cam and To cam, then a typed y of 2, then Copy.
            var copies = h.Scene(5).Objects.Where(m => m.Groups["path"].Value == "Beetle(Clone)").ToList();
            Assert.Equal(2, copies.Count);
            // A copy of a raised prop keeps its height.
            Near.Equal(new[] { 0.8f, 2f, 2.898f }, Scene.Vec(copies[1].Groups["pos"].Value));
            // Key D and then Ctrl+D add one more beetle between them.
            Assert.Equal(3, h.Scene(6).Objects.Count(m => m.Groups["path"].Value == "Beetle(Clone)"));
            // Delete removes the selection, and the Delete key removes Bob picked from the scene
            // list, leaving one.
            Assert.Equal(1, h.Scene(7).Objects.Count(m => m.Groups["path"].Value == "Beetle(Clone)"));
            // The floor's Height slider sets only its Y scale.
            Near.Equal(new[] { 12f, 2f, 12f }, h.Scene(8).Scale("TS Backdrop Green Floor"));
        }

        [Fact]
        public void FrozenPropsHoldStillAndThawExactly()
        {
            var h = Host.Run(Open + "gui Creatures\ngui Bee Swarm\nmouse 640 300\nclick\nframes 1\nscene\n" +
                "gui Frozen (sits still)\nframes 30\nscene\nkey K\nscene\n" +
                "gui Freeze stops its scripts (AI, buzzing...)\ngui Freeze pauses its particles\nframes 30\nscene\n" +
                "gui Scene\ngui frozen\nscene\n" +
                "gui Spawn\ngui Frog\nmouse 640 250\nclick\nscreen\ngui Frog_Hop\nslide \"Frame (s)\" 0.3\nframes 5\nscreen\nscene\n" +
                "gui Play\nslide Speed -2\nframes 12\nscreen\nslide Speed 3\ngui Pause\nslide \"Frame (s)\" 0.55\ngui Play\nframes 4\nscreen\n" +
                "gui (none)\nframes 2\nscene");
            var frozen = h.Scene(1);
            // A spawned prop starts frozen: a kinematic rigidbody, its Critter script off and its
            // particles stopped.
            Assert.Equal("True", frozen.Value("BeeSwarm(Clone)", "Rigidbody", "isKinematic"));
            Assert.Equal("False", frozen.Value("BeeSwarm(Clone)", "Critter", "enabled"));
            Assert.Equal("False", frozen.Value("BeeSwarm(Clone)/Bees", "ParticleSystem", "isPlaying"));
            var live = h.Scene(2);
            Assert.Equal("False", live.Value("BeeSwarm(Clone)", "Rigidbody", "isKinematic"));
            Assert.Equal("True", live.Value("BeeSwarm(Clone)", "Critter", "enabled"));
            Assert.Equal("True", live.Value("BeeSwarm(Clone)/Bees", "ParticleSystem", "isPlaying"));
            // Once thawed, the swarm has moved toward the camera within 30 frames.
            Assert.True(live.Pos("BeeSwarm(Clone)")[2] < 4.4f);
            // Refrozen with scripts and particles left running: the swarm still holds its place.
            float[] held = h.Scene(3).Pos("BeeSwarm(Clone)");
            var refrozen = h.Scene(4);
            Assert.Equal("True", refrozen.Value("BeeSwarm(Clone)", "Critter", "enabled"));
            Assert.Equal("True", refrozen.Value("BeeSwarm(Clone)/Bees", "ParticleSystem", "isPlaying"));
            // Over 30 frames it drifts by no more than 0.002 m on any axis.
            Near.Equal(held, refrozen.Pos("BeeSwarm(Clone)"), 0.002f);
            // The frozen button in the scene list thaws it again.
            Assert.Equal("False", h.Scene(5).Value("BeeSwarm(Clone)", "Rigidbody", "isKinematic"));

            Assert.Contains("Animation\n[*(none)*]\n[Frog_Hop]\n[Frog_Idle]\n", h.Screen(1));
            Assert.Contains("Frame (s) | {0.3}", h.Screen(2));
            // Scrubbing to 0.3 s poses the body at pitch 350 and turns the Animator off.
            Near.Equal(350f, h.Scene(6).Rot("Frog(Clone)/Body")[0], 0.1f);
            Assert.Equal("False", h.Scene(6).Value("Frog(Clone)", "Animator", "enabled"));
            // Backwards at -2/s from 0.317 for 12 frames wraps past 0 to 0.517; forwards at 3/s
            // from 0.55 for 4 frames wraps past the 0.6 s end to 0.15.
            Near.Equal(0.517f, Slider(h.Screen(3), "Frame (s)"), 0.002f);
            Near.Equal(0.15f, Slider(h.Screen(4), "Frame (s)"), 0.002f);
            // Choosing (none) hands the frog back to its Animator.
            Assert.Equal("True", h.Scene(7).Value("Frog(Clone)", "Animator", "enabled"));
        }

        [Fact]
        public void SceneListSelectsHidesFreezesAndDeletes()
        {
            var h = Host.Run(Open + Beetle + "gui Lights\ngui White Point\nmouse 520 300\nclick\ngui Scene\nscreen\n" +
                "gui hide#2\ngui hide#2\ngui Beetle  ·  Creature\nscreen\nscene\ngui show#1\ngui show#1\nscene\n" +
                "gui Unfreeze all\nscene\ngui Freeze all\nscene\n" +
                "gui Delete all\nscreen\ngui Really delete all?\nframes 1\nscreen\nscene");
            string list = h.Screen(1);
            // The list counts the player among the three objects.
            Assert.Contains("Objects (3)\n[You (Player)  ·  Player] | [hide] | [live] | ~[X]\n[Beetle  ·  Creature] | [hide] | [*frozen*] | [X]\n" +
                "[*White Point  ·  Light*] | [hide] | [X]", list);
            // After the first hide#2 hides the beetle, its button reads show, so the second hide#2
            // reaches the light; the two show#1 clicks work the same way.
            Assert.Contains("[*Beetle  ·  Creature*] | [show]", h.Screen(2));
            var hidden = h.Scene(1);
            Assert.Equal("False", hidden.Value("Beetle(Clone)/Body", "MeshRenderer", "enabled"));
            Assert.Equal("False", hidden.Value("TS Light White Point", "Light", "enabled"));
            Assert.Equal("True", h.Scene(2).Value("Beetle(Clone)/Body", "MeshRenderer", "enabled"));
            Assert.Equal("True", h.Scene(2).Value("TS Light White Point", "Light", "enabled"));
            // Unfreeze all thaws the beetle, and Freeze all freezes it again.
            Assert.Equal("False", h.Scene(3).Value("Beetle(Clone)", "Rigidbody", "isKinematic"));
            Assert.Equal("True", h.Scene(4).Value("Beetle(Clone)", "Rigidbody", "isKinematic"));
            // The player is neither frozen by Freeze all nor deleted by Delete all.
            Assert.Equal("False", h.Scene(4).Value(Hip, "Rigidbody", "isKinematic"));
            // Delete all first asks for confirmation.
            Assert.Contains("[*Really delete all?*]", h.Screen(3));
            // Only the player is left.
            Assert.Contains("Objects (1)\n", h.Screen(4));
            Assert.False(h.Scene(5).Has("Beetle(Clone)"));
            Assert.False(h.Scene(5).Has("TS Light White Point"));
            Assert.True(h.Scene(5).Has("Character(Clone)"));
        }

        [Fact]
        public void SavesAndLoadsScenes()
        {
            // The name "a/b " saves as a_b, and a name of only spaces saves under the default name
            // scene.
            var h = Host.Run(Open + Beetle + "type Name Bob\ntype pos1 2\ngui Lights\ngui White Point\nmouse 520 300\nclick\nslide \"  Red\" 0.5\n" +
                "gui Scene\ntype \"Saved scenes\" a/b \ngui Save\ntype \"Saved scenes\"    \ngui Save\nscreen\n" +
                "gui Bob  ·  Creature\ntype pos0 3\nframes 1\ngui Load#1\nframes 5\nscene\ngui Add#1\nframes 5\nscene\ngui Del#2\nscreen");
            Assert.Contains("[Studio] Saved scene 'a_b' (2 objects)", h.Output);
            Assert.True(File.Exists(Path.Combine(h.SceneFolder, "a_b.json")));
            // Both saved scenes are listed by name.
            Assert.Contains("a_b | [Load] | [Add] | [Del]\nscene | [Load] | [Add] | [Del]", h.Screen(1));
            var loaded = h.Scene(1);
            Assert.Contains("[Studio] Loaded scene 'a_b' (2 objects)", h.Output);
            // Load replaces the current objects, so the moved Bob is gone and one beetle remains.
            Assert.Single(loaded.Objects, m => m.Groups["path"].Value == "Beetle(Clone)");
            // The frozen beetle comes back in mid-air, where it was saved.
            Near.Equal(new[] { 0f, 2f, 4.548f }, loaded.Pos("Beetle(Clone)"));
            Assert.Equal("True", loaded.Value("Beetle(Clone)", "Rigidbody", "isKinematic"));
            Assert.Contains("color=RGBA(0.5, 1, 1, 1)", loaded.Component("TS Light White Point", "Light"));
            // Add loads on top of what is there, giving two beetles.
            Assert.Equal(2, h.Scene(2).Objects.Count(m => m.Groups["path"].Value == "Beetle(Clone)"));
            // Del#2 removed the second listed scene and its file.
            Assert.DoesNotContain("\nscene | [Load]", h.Screen(2));
            Assert.False(File.Exists(Path.Combine(h.SceneFolder, "scene.json")));

            string file = Path.Combine(h.SceneFolder, "a_b.json");
            // a_b is marked as saved on another map, and a truncated broken.json is added; they
            // list as Load#1 and Load#2.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"map\": \"Island\"", "\"map\": \"Airport\""));
            File.WriteAllText(Path.Combine(h.SceneFolder, "broken.json"), "{ \"objects\": [ {");
            // The mismatched map only warns, while the broken file fails to load.
            h.Again(Open + Beetle + "gui Scene\ngui Load#1\nframes 5\nscene\ngui Load#2\nframes 2\nscene");
            Assert.Contains("[Studio] Scene was saved on 'Airport', positions may not match this map.", h.Output);
            Assert.Contains("[Studio] Load failed: ", h.Output);
            Assert.Single(h.Scene(1).Objects, m => m.Groups["path"].Value == "Beetle(Clone)");
            // The failed load neither adds nor removes objects.
            Assert.Equal(h.Scene(1).Objects.Count(), h.Scene(2).Objects.Count());
        }

        [Fact]
        public void PicksACharacterJustBehindAPropAndDropsPastItsOwnColliders()
        {
            // A double stands at (0, 0, 6.345); a beetle floats at (0, 1, 5) in front of it.
            var h = Host.Run(Open + "gui Spawn in front of camera instead of click-to-place\ngui Scout Double\nframes 10\ngui Drop\nframes 3\nscene\n" +
                "gui Spawn in front of camera instead of click-to-place\ngui Creatures\ngui Beetle\nmouse 640 300\nclick\n" +
                "type pos1 1\ntype pos2 5\nframes 1\nscene\ngui Drop\nframes 1\nscene\ntype pos1 1\nframes 1\ngui Close\nmouse 640 446\nclick\nscreen\n" +
                "gui Scene\ngui Player (double)  ·  Actor\ntype pos2 9\nframes 3\ngui Close\nmouse 640 446\nclick\nscreen");
            // Dropping looks for the ground past the object's own colliders and its children's.
            Near.Equal(0.96f, h.Scene(1).Pos("MushroomZombie_Player(Clone)/Rig/Hip")[1]);
            // Typed to height 1 and z 5, the beetle floats; Drop then brings it down to the
            // ground.
            Near.Equal(1f, h.Scene(2).Pos("Beetle(Clone)")[1]);
            Near.Equal(0f, h.Scene(3).Pos("Beetle(Clone)")[1]);
            // The character 1.3 m behind the prop wins; 4 m behind, the prop does.
            Assert.Contains("== PLAYER (DOUBLE) ==", h.Screen(1));
            // Moved to z 9, the double is 9 − 5 = 4 m behind the beetle instead of 6.345 − 5 ≈ 1.3
            // m.
            Assert.Contains("== BEETLE ==", h.Screen(2));
        }

        [Fact]
        public void SavesGoesToAndCutsToCameraShots()
        {
            var h = Host.Run(Open + "gui Camera\ngui Save current shot\ndown W\nframes 30\nup W\ngui Save current shot\n" +
                "gui Cut#1\nframes 1\nscene\ngui Go#2\nframes 1\nscene\nframes 60\nscene\n" +
                "type \"Shot bookmarks\" Wide\ngui Set#1\ngui X#1\nscreen");
            // Cut#1 jumps exactly to the first shot, the starting pose.
            Near.Equal(new[] { 0f, 1.7f, 0f }, h.Scene(1).Pos("MainCamera"));
            // Go flies there with smoothing, Cut jumps.
            float z = h.Scene(2).Pos("MainCamera")[2];
            // One frame after Go#2 the camera is only part of the way there.
            Assert.InRange(z, 0.1f, 2.5f);
            // Shot 2 is 3.1 m along the 15° downward view from 30 frames of W: z = 3.1·cos 15° ≈
            // 2.994 and y = 1.7 − 3.1·sin 15° ≈ 0.898.
            Near.Equal(new[] { 0f, 0.898f, 2.994f }, h.Scene(3).Pos("MainCamera"));
            string screen = h.Screen();
            // Shot 1 was renamed Wide and then deleted with X#1, so only Shot 2 remains.
            Assert.Contains("Shot bookmarks\n[Save current shot]\n<Shot 2> | [Go] | [Cut] | [Set] | [X]\nCamera path", screen);
        }

        [Fact]
        public void CameraPathPlaysThroughItsKeys()
        {
            // Keys at yaw 350 and 10: the path turns the short way, through 0.
            var h = Host.Run("frames 1\nkey F7\nkey P\nlook 175 0\nkey O\ndown D\nframes 30\nup D\nlook -170 0\nkey O\nkey P\nframes 60\nscreen\nframes 150\nscene\n" +
                "key F6\ngui Camera\nslide Scrub 0\nframes 1\nscene\nslide Scrub 1.5\nframes 1\nscene\nslide Scrub 3\nframes 1\nscene\n" +
                "gui Loop\ngui Play (P)\nframes 200\nscreen\nkey P\ngui Clear\nscreen");
            // The first P, with no keys yet, only prints the hint.
            Assert.Contains("[Studio] Add at least 2 path keyframes (key O).", h.Output);
            Assert.Contains("[Studio] Path key 2 added", h.Output);
            // Sixty frames into the 3 s path, 1 s has played.
            Assert.Contains("Playing camera path  1.0s / 3.0s", h.Screen(1));
            var end = h.Scene(1);
            // The path ends at the second key, yaw 10.
            Near.Equal(10f, end.Rot("MainCamera")[1], 0.05f);
            // Scrub 0 gives the first key's pose, pitch 15 and yaw 350.
            Near.Equal(new[] { 15f, 350f, 0f }, h.Scene(2).Rot("MainCamera"), 0.05f);
            float mid = h.Scene(3).Rot("MainCamera")[1];
            // Scrub 1.5, halfway, sits near yaw 0 because the path wraps through 0.
            Assert.True(mid < 0.5f || mid > 359.5f, "mid yaw " + mid);
            // Scrub 3 matches the pose at the end of playback.
            Near.Equal(end.Pos("MainCamera"), h.Scene(4).Pos("MainCamera"));
            Near.Equal(10f, h.Scene(4).Rot("MainCamera")[1], 0.05f);
            // With Loop on, the path is still playing after 200 frames.
            Assert.Contains("[*Stop*]", h.Screen(2));
            Assert.Contains("[Play (P)]", h.Screen(3));
            // Stopping and Clear leave no path and no next-key hint.
            Assert.DoesNotContain("→ next", h.Screen(3));
        }

        [Fact]
        public void OrbitsAndFocusesTheSelection()
        {
            var h = Host.Run(Open + "gui Camera\ngui Orbit selected\ngui Spawn\n" + Beetle + "gui Camera\ngui Orbit selected\nframes 60\nscene\n" +
                "gui Stop orbit\nslide \"Orbit speed\" -30\ngui Orbit selected\nframes 61\nscene\ngui Stop orbit\n" +
                "type pos2 30\nframes 1\ngui Camera\nkey F\nframes 90\nscene");
            // Orbiting with nothing selected only prints the hint.
            Assert.Contains("[Studio] Select something to orbit around.", h.Output);
            // 15°/s for a second round the beetle at (0, 0, 4.548), at the camera's distance and height.
            var s1 = h.Scene(1);
            // Going 15° round the beetle at a horizontal distance of 4.548 gives x = −4.548·sin
            // 15° = −1.177 and z = 4.548 − 4.548·cos 15° = 0.155.
            Near.Equal(new[] { -1.177f, 1.7f, 0.155f }, s1.Pos("MainCamera"), 0.02f);
            Near.Equal(15f, s1.Rot("MainCamera")[1], 0.3f);
            var s2 = h.Scene(2);
            // At −30°/s for about a second, the camera swings from +15° to −15°, which mirrors
            // scene 1 in x.
            Near.Equal(new[] { 1.177f, 1.7f, 0.155f }, s2.Pos("MainCamera"), 0.02f);
            // Focus brings the camera to 2.5 m from a far selection and looks at it.
            float[] cam = h.Scene(3).Pos("MainCamera"), bug = h.Scene(3).Pos("Beetle(Clone)");
            // The beetle was first moved to z 30, out of reach, before F.
            Near.Equal(2.5f, Near.Distance(cam, bug), 0.05f);
        }

        [Fact]
        public void LoadFallsBackForUnknownTypesAndSkipsLocalProps()
        {
            // The first object has a spawn type the loader doesn't know, and the second is a
            // LocalProp.
            var h = Host.WithScene("old", "{ \"map\": \"Island\", \"objects\": [" +
                "{ \"kind\": \"Creature\", \"prefab\": \"0_Items/Frog\", \"name\": \"Hopper\", \"spawnType\": \"Teleporter\", \"pos\": [1, 0, 5] }," +
                "{ \"kind\": \"Prop\", \"prefab\": \"Skeleton\", \"name\": \"Bones\", \"spawnType\": \"LocalProp\", \"pos\": [0, 0, 5] } ] }");
            h.Again(Open + "gui Scene\ngui Load\nframes 5\nscreen\nscene");
            // Only one object counts as loaded.
            Assert.Contains("[Studio] Loaded scene 'old' (1 objects)", h.Output);
            Assert.Contains("[Hopper  ·  Creature]", h.Screen());
            Near.Equal(new[] { 1f, 0f, 5f }, h.Scene().Pos("Frog(Clone)"));
            // An unknown type loads as a network prop.
            Assert.Equal("1002", h.Scene().Value("Frog(Clone)", "PhotonView", "ViewID"));
            // The LocalProp is skipped, not spawned.
            Assert.False(h.Scene().Has("Skeleton(Clone)"));
        }
}
}
