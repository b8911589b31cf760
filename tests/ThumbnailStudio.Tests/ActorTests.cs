/*
 * End-to-end tests of the studio's actors, each driven by a newline-separated script that Host.Run
 * plays against the game, or Host.Again on a host already set up. In a script, frames lets time
 * pass; key, down/up, mouse, click, gui, slide and type act on the game and the studio's panels;
 * screen and scene capture the panel text and a dump of the scene. Captures are fetched afterwards
 * by their order in the script, counting from 1, and checked through the Scene helpers, Near's
 * tolerant comparisons and the host's log output. In panel text, asterisks mark the selected or
 * active entry, and a leading ~ marks a button that is shown but can't be used.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ThumbnailStudio.Tests
{
    /// <summary>Actors: spawning, posing, animating, expressions, actions and the player.</summary>
    public class ActorTests
    {
        /// <summary>
        /// Every script starts from this: one frame for the game to start, then the F6 key, and
        /// only after it do the scripts below use the studio's gui buttons.
        /// </summary>
        private const string Open = "frames 1\nkey F6\n";
        // A Scout Double placed in front of the camera stands at (0, 0, 6.345), facing it.
        private const string Double = Open + "gui Spawn in front of camera instead of click-to-place\ngui Scout Double\nframes 12\n";
        /// <summary>
        /// Scene path of a Scout Double: it is a clone of the MushroomZombie_Player prefab, so its
        /// dump also carries the MushroomZombie and Character components that the tests read
        /// through this path.
        /// </summary>
        private const string D = "MushroomZombie_Player(Clone)";

        /// <summary>
        /// Per-axis difference of two position triples; comparing such offsets between two bones
        /// cancels any movement of the whole body.
        /// </summary>
        private static float[] Sub(float[] a, float[] b) => Enumerable.Range(0, 3).Select(i => a[i] - b[i]).ToArray();

        [Fact]
        public void SpawnsActorsWithTheirAIOffInAPlayersLook()
        {
            // Four actors are picked from the spawn list and placed by clicks along screen row
            // 300, then a second Scout Double is spawned after gui Player; --players puts a player
            // named Alice in the room, and the actors spawned after gui Alice take her look.
            var h = Host.Run(Open + "gui Alice\ngui Scout Double\nmouse 440 300\nclick\ngui Zombified Scout\nmouse 560 300\nclick\n" +
                "gui Scoutmaster\nmouse 680 300\nclick\ngui Mushroom Zombie\nmouse 800 300\nclick\nframes 12\ngui Scene\nscreen\nscene\n" +
                "gui Spawn\ngui Player\ngui Scout Double\nmouse 640 250\nclick\nframes 12\nscreen", "--players", "Alice");
            // New actors appear in the object list frozen and named after the chosen look (Alice's
            // double, Zombie Alice), and the last one placed is the selected entry.
            Assert.Contains("[Alice (double)  ·  Actor] | [hide] | [*frozen*] | [X]\n[Zombie Alice  ·  Actor] | [hide] | [*frozen*] | [X]\n" +
                "[Scoutmaster  ·  Actor] | [hide] | [*frozen*] | [X]\n[*Mushroom Zombie  ·  Actor*]", h.Screen(1));
            // The selected actor's inspector shows it in Posed mode, with AI not chosen.
            Assert.Contains("[*Posed*] | [Frozen] | [Physics] | [AI]", h.Screen(1));
            var s = h.Scene();
            var doubles = s.Objects.Where(m => m.Groups["path"].Value == D).ToList();
            Assert.Equal(2, doubles.Count);
            // Five customizations in dump order: entries 1 and 2 carry Alice's name, and entry 3
            // carries the local player's name, which the double spawned after gui Player takes.
            string[] cust = s.Text.Split('\n').Where(l => l.StartsWith("  CharacterCustomization")).ToArray();
            Assert.Equal(5, cust.Length);
            Assert.Contains("playerName=Alice", cust[1]);
            Assert.Contains("playerName=Alice", cust[2]);
            Assert.Contains("playerName=Player", cust[3]);
            string[] characters = s.Text.Split('\n').Where(l => l.StartsWith("  Character ")).ToArray();
            Assert.Contains("isZombie=False", characters[1]);
            Assert.Contains("isZombie=True", characters[2]);
            Assert.Contains("isZombie=True", characters[4]);
            // The three MushroomZombie components counted are disabled, as are the Scoutmaster
            // component and its BotToCharacterTranslator, so no spawned actor's AI is running.
            Assert.Equal(3, s.Text.Split('\n').Count(l => l.StartsWith("  MushroomZombie enabled=False")));
            Assert.Equal("  Scoutmaster enabled=False", s.Component("Character_Scoutmaster(Clone)", "Scoutmaster"));
            Assert.Equal("False", s.Value("Character_Scoutmaster(Clone)", "BotToCharacterTranslator", "enabled"));
            // The double shows no mushrooms; the zombified scout does.
            Assert.Contains(D + "/Rig/Head/Mushroom inactive", s.Text);
            Assert.Contains("MushroomZombie(Clone)/Rig/Head/Mushroom active", s.Text);
            // Dropped onto the ground, facing the camera, playing the default idle.
            Near.Equal(0.96f, s.Pos("MushroomZombie(Clone)/Rig/Hip")[1]);
            Near.Equal(195.25f, s.Rot("MushroomZombie(Clone)/Rig")[1], 0.1f);
            Assert.Contains("A_Scout_Idle | [*Pause*]", h.Screen(1));
            // The second screen comes after the last spawn, with the new double selected and its
            // inspector headed by its kind.
            Assert.Contains("== PLAYER (DOUBLE) ==", h.Screen(2));
        }

        [Fact]
        public void NeverSpawnsAPlayerBody()
        {
            // The saved scene holds a single actor built on the Character prefab, the player's own
            // body, which the load must refuse.
            var h = Host.WithScene("me", "{ \"objects\": [ { \"kind\": \"Actor\", \"prefab\": \"Character\", \"name\": \"Me\", " +
                "\"spawnType\": \"Character\", \"pos\": [0, 0, 5] } ] }");
            h.Again(Open + "gui Scene\ngui Load\nframes 3\nscene");
            // The refusal is logged, and the load then reports 0 objects, so a refused entry
            // doesn't count as loaded.
            Assert.Contains("[Studio] Character is a player body and can't be spawned (use Scout Double instead).", h.Output);
            Assert.Contains("[Studio] Loaded scene 'me' (0 objects)", h.Output);
            // Only the local player's body exists afterwards: the refused entry added no second
            // Character(Clone).
            Assert.Single(h.Scene().Objects, m => m.Groups["path"].Value == "Character(Clone)");
        }

        [Fact]
        public void PosedHoldsTheFrameFrozenHoldsTheBodyPhysicsAndAIHandItBack()
        {
            // Scene captures in order: 1 paused at 0.75 s of the wave, 2 twenty frames later, 3
            // after setting x to 1, 4 after a 90° yaw, 5 frozen 15 frames into a ragdoll fall, 6
            // thirty frames on with yaw back at 0, 7 after thirty frames of physics; the one
            // screen is the player's inspector.
            var h = Host.Run(Double + "gui Emote Wave   ·A_Scout_Emote_Wave\ngui Pause\nslide \"Frame (s)\" 0.75\nframes 10\nscene\nframes 20\nscene\n" +
                "type pos0 1\nframes 1\nscene\nslide Yaw 90\nframes 3\nscene\n" +
                "slide \"Ragdoll time\" 0.5\ngui Ragdoll\nframes 15\ngui Freeze as is\nframes 1\nscene\nframes 30\nslide Yaw 0\nframes 1\nscene\n" +
                "gui Physics\nframes 30\nscene\ngui Scene\ngui You (Player)  ·  Player\nscreen");
            var a = h.Scene(1);
            Near.Equal(new[] { 0f, 0.96f, 6.345f }, a.Pos(D + "/Rig/Hip"));
            // The arm is raised 150° and the elbow is at the wave's middle (-20°).
            Near.Equal(new[] { 0f, 180f, 150f }, a.Rot(D + "/Rig/Arm_R"), 0.1f);
            Near.Equal(new[] { 0f, 180f, 340f }, a.Rot(D + "/Rig/Elbow_R"), 0.1f);
            // Twenty frames later every checked bone is within 1 mm of where it was, so a paused
            // posed actor does not drift.
            foreach (string part in new[] { "Hip", "Arm_R", "Hand_R", "Head", "Feet_L" })
                Near.Equal(a.Pos(D + "/Rig/" + part), h.Scene(2).Pos(D + "/Rig/" + part), 0.001f);
            // Moving and turning carry the whole pose.
            var moved = h.Scene(3);
            // Setting the x field from 0 to 1 moves the hand by exactly (1, 0, 0), so moving
            // translates the pose without changing it.
            Near.Equal(new[] { 1f, 0f, 0f }, Sub(moved.Pos(D + "/Rig/Hand_R"), a.Pos(D + "/Rig/Hand_R")), 0.002f);
            var turned = h.Scene(4);
            // The hand's offset from the hip keeps its length through the 90° yaw, so the body
            // turns rigidly.
            float[] hand = Sub(turned.Pos(D + "/Rig/Hand_R"), turned.Pos(D + "/Rig/Hip")), was = Sub(a.Pos(D + "/Rig/Hand_R"), a.Pos(D + "/Rig/Hip"));
            Near.Equal(Near.Distance(was, new float[3]), Near.Distance(hand, new float[3]), 0.002f);
            // A quarter turn to the left brings what was to the right (x) to the front (z).
            Near.Equal(was[0], hand[2], 0.002f);
            // Frozen mid-fall: the body holds, and turns rigidly about its pivot.
            var frozen = h.Scene(5);
            // A fallSeconds value on the Character shows the game still counts the frozen body as
            // falling.
            Assert.Contains("data.fallSeconds=", frozen.Component(D, "Character"));
            float[] hip = frozen.Pos(D + "/Rig/Hip"), handR = frozen.Pos(D + "/Rig/Hand_R");
            Assert.True(hip[1] < 0.9f, "mid-fall hip " + hip[1]);
            var turnedFrozen = h.Scene(6);
            Near.Equal(hip, turnedFrozen.Pos(D + "/Rig/Hip"), 0.002f);
            Near.Equal(Near.Distance(hip, handR), Near.Distance(turnedFrozen.Pos(D + "/Rig/Hip"), turnedFrozen.Pos(D + "/Rig/Hand_R")), 0.002f);
            // The hand moves more than 0.3 while the hip stays put and the hip-to-hand distance
            // holds, which is a rotation about the hip rather than a shift.
            Assert.True(Near.Distance(handR, turnedFrozen.Pos(D + "/Rig/Hand_R")) > 0.3f);
            // Physics: the game stands the body up again, still without its AI.
            var live = h.Scene(7);
            // The hip ends within 0.02 of 0.9, below the 0.96 the posed double stood at, with the
            // MushroomZombie AI still disabled.
            Near.Equal(0.9f, live.Pos(D + "/Rig/Hip")[1], 0.02f);
            Assert.Equal("False", live.Value(D, "MushroomZombie", "enabled"));
            // This screen belongs to the player selected last: its body runs on physics, and its
            // AI button is unavailable.
            Assert.Contains("[*Physics*] | ~[AI]", h.Screen());
        }

        [Fact]
        public void AnimatesFromTheClipListOrTheAnimator()
        {
            // Screens in order: 1 the full clip list, 2 filtered to emotes, 3 filtered by the text
            // walk, 4 just after choosing the dance, 5 paused at 1 s, 6 after 90 frames played at
            // speed -1, 7 after choosing the none entry; scene 1 is the paused dance at 1 s and
            // scene 2 the actor in Animator mode.
            var h = Host.Run(Double + "screen\ngui Emotes\nscreen\ntype Find walk\nscreen\ngui All\n" +
                "gui Emote Dance   ·A_Scout_Emote_Dance\nscreen\ngui Pause\nslide \"Frame (s)\" 1\nframes 3\nscreen\nscene\n" +
                "slide Speed -1\ngui Play\nframes 90\nscreen\n" +
                "gui Animator mode (use if a pose looks wrong)\nframes 3\nscene\ngui (none - let the game animate)\nscreen");
            string list = h.Screen(1);
            // Each row shows its label and clip name, with the double's default idle marked; Climb
            // Idle has no clip name after it, and the 7 counts the rows below the none entry.
            Assert.Contains("[(none - let the game animate)]\n[Mushroom Idle   ·A_Mushroom_Idle]\n[Mushroom Shamble   ·A_Mushroom_Shamble]\n" +
                "[Emote Dance   ·A_Scout_Emote_Dance]\n[Emote Wave   ·A_Scout_Emote_Wave]\n[*Idle   ·A_Scout_Idle*]\n[Walk   ·A_Scout_Walk]\n[Climb Idle]\n7 animations.", list);
            // Filtering narrows the rows, but the count stays at 7, the number of all animations.
            Assert.Contains("Find | <emote> | [Emotes] | [All]\n[(none - let the game animate)]\n[Emote Dance   ·A_Scout_Emote_Dance]\n[Emote Wave   ·A_Scout_Emote_Wave]\n7 animations", h.Screen(2));
            Assert.Contains("[(none - let the game animate)]\n[Walk   ·A_Scout_Walk]\n7 animations", h.Screen(3));
            // A newly chosen clip starts at its beginning, so the frame slider reads under 0.02 s.
            Assert.InRange(ObjectTests.Slider(h.Screen(4), "Frame (s)"), 0f, 0.02f);
            Assert.Contains("A_Scout_Emote_Dance | [Play]", h.Screen(5));
            // At 1 s the dance turns the hip 20° to the body's left.
            Near.Equal(new[] { 0f, 200f, 0f }, h.Scene(1).Rot(D + "/Rig/Hip"), 0.1f);
            // Backwards from 1 s for a second and a half of a 2 s clip wraps round to 1.5 s.
            Near.Equal(1.5f, ObjectTests.Slider(h.Screen(6), "Frame (s)"), 0.002f);
            // Animator mode hands the clip to the actor's Animator, which is enabled and plays the
            // dance state.
            var animator = h.Scene(2);
            Assert.Contains("state=A_Scout_Emote_Dance @ ", animator.Component(D, "Animator"));
            Assert.Contains("enabled=True", animator.Component(D, "Animator"));
            Assert.Contains("(game animator) | [*Pause*]", h.Screen(7));
        }

        [Fact]
        public void AnimatorModeHoldsThePosedPlayerGroundedAndStill()
        {
            // The player poses its own body, K and Back to pose return it to Posed, and Animator
            // mode is chosen before W is held for 20 frames; after the body is given back, W is
            // held again for 5 frames before the second scene.
            var h = Host.Run(Open + "gui World\ngui Select / pose me\nkey K\ngui Back to pose\ngui Animator mode (use if a pose looks wrong)\n" +
                "key F6\nkey F7\ndown W\nframes 20\nscene\nup W\ngui Give my body back to the game\nkey F6\ngui World\ngui Give my body back to the game\nkey F6\nkey F7\ndown W\nframes 5\nscene");
            var held = h.Scene(1);
            // While held, the game's input reads W as forward, but the Animator gets zero input
            // and stays grounded, and the hip stays at (0, 0.9, 0).
            Assert.Contains("parameters=Input X=0, Input Y=0, Is Grounded=True", held.Component("Character(Clone)", "Animator"));
            Assert.Contains("movementInput=(0, 1)", held.Component("Character(Clone)", "CharacterInput"));
            Near.Equal(new[] { 0f, 0.9f, 0f }, held.Pos("Character(Clone)/Rig/Hip"));
            // Once the body is given back, the same key reaches the Animator as Input Y=1.
            Assert.Contains("Input Y=1", h.Scene(2).Component("Character(Clone)", "Animator"));
        }

        [Fact]
        public void TurnsHeadAndLimbsOnTheClipFrameAndSavesThem()
        {
            // Scene 1 comes three frames after tilting the head 30° and turning Arm R 45° on the
            // paused wave frame, and scene 2 twenty frames later; after saving, scene 3 follows
            // Reset Arm R and scene 4 Reset all limbs.
            var h = Host.Run(Double + "gui Emote Wave   ·A_Scout_Emote_Wave\ngui Pause\nslide \"Frame (s)\" 0.75\n" +
                "slide \"Tilt (nod)\" 30\ngui Arm R\nslide Forward/back 45\nframes 3\nscene\nframes 20\nscene\n" +
                "gui Scene\ngui Save\ngui Player (double)  ·  Actor\ngui Reset Arm R\nframes 3\nscene\ngui Reset all limbs\nframes 3\nscene");
            var s = h.Scene(1);
            Near.Equal(new[] { 30f, 180f, 0f }, s.Rot(D + "/Rig/Head"), 0.1f);
            // The arm's 45° lands on the x axis, on top of the wave's own 150° about z.
            Near.Equal(new[] { 45f, 180f, 150f }, s.Rot(D + "/Rig/Arm_R"), 0.1f);
            // Laid on the clip's frame each frame, they never add up.
            Near.Equal(s.Rot(D + "/Rig/Arm_R"), h.Scene(2).Rot(D + "/Rig/Arm_R"), 0.01f);
            // Resetting one limb puts the arm back on the clip's frame and keeps the head's tilt;
            // only Reset all limbs clears the tilt too.
            Near.Equal(new[] { 0f, 180f, 150f }, h.Scene(3).Rot(D + "/Rig/Arm_R"), 0.1f);
            Near.Equal(new[] { 30f, 180f, 0f }, h.Scene(3).Rot(D + "/Rig/Head"), 0.1f);
            Near.Equal(new[] { 0f, 180f, 0f }, h.Scene(4).Rot(D + "/Rig/Head"), 0.1f);
            string file = File.ReadAllText(Path.Combine(h.SceneFolder, "my scene.json"));
            // Limbs are saved as a flat list of numbers, here one group of four for the turned
            // arm: 3, then its three angles 45, 0 and 0; the head's tilt is saved apart as
            // headTilt.
            Assert.Matches(@"""limbs"": \[\s*3\.0,\s*45\.0,\s*0\.0,\s*0\.0\s*\]", file);
            Assert.Contains("\"headTilt\": 30.0", file);
            // Loading the saved file in a fresh run puts the arm and head offsets back on the wave
            // frame.
            h.Again(Open + "gui Scene\ngui Load\nframes 20\nscene");
            Near.Equal(new[] { 45f, 180f, 150f }, h.Scene().Rot(D + "/Rig/Arm_R"), 0.1f);
            Near.Equal(new[] { 30f, 180f, 0f }, h.Scene().Rot(D + "/Rig/Head"), 0.1f);
        }

        [Fact]
        public void ShowsEyesAndMouths()
        {
            // A #n suffix picks the nth button with that label: both the eyes row and the mouth
            // row have a Default button, #1 in the eyes row and #2 in the mouth row.
            var h = Host.Run(Double + "screen\ngui Dead\nframes 2\nscene\ngui Default#1\nframes 2\nscene\ngui Mouth 2\nframes 2\nscene\ngui Default#2\nframes 2\nscene");
            Assert.Contains("Expression\n[*Default*] | [Eyes 1] | [Eyes 2] | [Eyes 3] | [Passed out]\n[Dead] | [Zombie]\n[*Default*] | [Mouth 1] | [Mouth 2] | [Mouth 3]", h.Screen());
            Assert.EndsWith("_MainTex=Eyes_Dead", h.Scene(1).Component(D + "/Rig/Head/Eye_L", "MeshRenderer"));
            Assert.EndsWith("_MainTex=Eyes_Dead", h.Scene(1).Component(D + "/Rig/Head/Eye_R", "MeshRenderer"));
            Assert.EndsWith("_MainTex=Eyes_Default", h.Scene(2).Component(D + "/Rig/Head/Eye_L", "MeshRenderer"));
            // Mouth 2 switches the mouth to talk sprites showing Mouth_O, and the mouth row's
            // Default turns talk sprites off again.
            Assert.EndsWith("_UseTalkSprites=1 _TalkSprite=Mouth_O", h.Scene(3).Component(D + "/Rig/Jaw/Mouth", "MeshRenderer"));
            Assert.Contains("_UseTalkSprites=0", h.Scene(4).Component(D + "/Rig/Jaw/Mouth", "MeshRenderer"));
        }

        [Fact]
        public void ZombiesShowMushroomsHuntAndAreNeverPutAway()
        {
            const string Z = "MushroomZombie(Clone)";
            // Scene 1 comes after one press of Show mushrooms, scene 2 after a second press and 60
            // frames awake, scene 3 after moving the zombie to 200 along z, and scene 4 after
            // deleting it; a second zombie is then spawned and deleted without waking.
            var h = Host.Run(Open + "gui Spawn in front of camera instead of click-to-place\ngui Mushroom Zombie\nframes 12\ngui Show mushrooms\nframes 2\nscene\n" +
                "gui Show mushrooms\ngui Wake up and hunt (AI)\nframes 60\nscene\ntype pos2 200\nframes 10\nscene\ngui Delete\nframes 2\nscene\n" +
                "gui Spawn\ngui Mushroom Zombie\nframes 12\ngui Delete\nframes 2");
            Assert.Contains(Z + "/Rig/Head/Mushroom inactive", h.Scene(1).Text);
            var hunting = h.Scene(2);
            Assert.Contains(Z + "/Rig/Head/Mushroom active", hunting.Text);
            Assert.Equal("  MushroomZombie enabled=True asleep=False", hunting.Component(Z, "MushroomZombie"));
            // The player's Character counts one hunter while the awake zombie chases it, and the
            // zombie has walked to between 3 and 5.5 along z.
            Assert.Contains("data.hunters=1", hunting.Component("Character(Clone)", "Character"));
            Assert.InRange(hunting.Pos(Z + "/Rig/Hip")[2], 3f, 5.5f);
            // Far from the player, a zombie with an actor is not put away.
            Assert.Equal("active", h.Scene(3).Object(Z).Groups["state"].Value);
            Assert.False(h.Scene(4).Has(Z));
            // Deleting the zombie removes it and brings the hunter count back to 0.
            Assert.Contains("data.hunters=0", h.Scene(4).Component("Character(Clone)", "Character"));
            // A zombie that never woke throws on destroy; the plug-in swallows that.
            Assert.DoesNotContain("[Exception]", h.Output);
        }

        [Fact]
        public void RagdollsLaunchesFreezesCopiesAndReleases()
        {
            // Scene 1 comes after ragdolling a double with dead eyes, mouth 1 and a 40° turn;
            // scenes 2 and 3 one and ten frames after Launch up; scene 4 one frame after Launch
            // away; scene 5 after a skeleton copy; scene 6 after releasing the double to the game.
            var h = Host.Run(Double + "gui Dead\ngui Mouth 1\nslide Turn 40\ngui Ragdoll\nframes 2\nscene\ngui Launch up\nframes 1\nscene\nframes 10\nscene\n" +
                "gui Freeze as is\nframes 1\nscreen\ngui Back to pose\nframes 1\nscreen\ngui Launch away\nframes 1\nscene\n" +
                "gui Back to pose\nframes 20\ngui Skeleton copy\nframes 2\nscreen\nscene\ngui Copy\n" +
                "gui Scene\ngui Player (double)  ·  Actor\ngui Release to game (normal behaviour)\nframes 3\nscreen\nscene");
            // Ragdolling sets the game's fall timer on the Character, here to a value starting
            // with 2.9.
            Assert.Contains("data.fallSeconds=2.9", h.Scene(1).Component(D, "Character"));
            // Straight up at the launch force, less what gravity took in the step since.
            float[] up = Scene.Vec(h.Scene(2).Value(D + "/Rig/Hip", "Rigidbody", "linearVelocity"));
            Near.Equal(new[] { 0f, 12f, 0f }, up, 0.2f);
            // Ten frames after the launch the hip is above 1.5, well over the standing height near
            // 0.9.
            Assert.True(h.Scene(3).Pos(D + "/Rig/Hip")[1] > 1.5f);
            Assert.Contains("[*Freeze as is*]", h.Screen(1));
            Assert.Contains("[*Posed*]", h.Screen(2));
            // Away from the camera (down +z, 15° below level) and up.
            float[] v = Scene.Vec(h.Scene(4).Value(D + "/Rig/Hip", "Rigidbody", "linearVelocity"));
            Assert.True(v[2] > 5f && v[1] > 3f && Math.Abs(v[0]) < 0.01f, string.Join(",", v));
            // Skeleton copy adds a frozen skeleton and selects it, and Copy on the skeleton is
            // refused with a log line instead of making another.
            Assert.Contains("== PLAYER (DOUBLE) SKELETON ==", h.Screen(3));
            Assert.Contains("[*Frozen (sits still)*]", h.Screen(3));
            Assert.True(h.Scene(5).Has("Skeleton(Clone)/Hand_R"));
            Assert.Contains("[Studio] This object can't be duplicated.", h.Output);
            string released = h.Screen(4);
            // Releasing hands the double to its AI and clears what the studio set on it: the turn
            // is back to 0, the expression is Default, the talk sprites are off, and the
            // MushroomZombie component is enabled again.
            Assert.Contains("[Posed] | [Frozen] | [Physics] | [*AI*]", released);
            Assert.Contains("Turn | {0}", released);
            Assert.Contains("Expression\n[*Default*] | [Eyes 1]", released);
            Assert.Contains("_UseTalkSprites=0", h.Scene(6).Component(D + "/Rig/Jaw/Mouth", "MeshRenderer"));
            Assert.Equal("True", h.Scene(6).Value(D, "MushroomZombie", "enabled"));
        }

        [Fact]
        public void PlayerIsFirstUndeletableAndCanBePosedHiddenAndMoved()
        {
            const string P = "Character(Clone)";
            // The rpc line makes CharacterCustomization run ShowAllRenderers while the player is
            // hidden; D is then held for 60 frames to walk the body away before Teleport me to
            // camera brings it back.
            var h = Host.Run(Open + "gui Scene\nscreen\ngui World\nscreen\ngui Select / pose me\nscreen\ngui Hide me#1\nframes 1\n" +
                "rpc CharacterCustomization ShowAllRenderers\nscene\ngui Show me#1\nscene\n" +
                "down D\nframes 60\nup D\nframes 30\ngui Teleport me to camera\nframes 3\nscene\n" +
                "key K\nscreen\ngui Give my body back to the game#1\nframes 1\nscreen\ngui Scene\ngui Save");
            // The player is the scene's only object and first in the list, shown live and with its
            // delete button unavailable.
            Assert.Contains("Objects (1)\n[You (Player)  ·  Player] | [hide] | [live] | ~[X]", h.Screen(1));
            Assert.Contains("[Select / pose me] | [Hide me] | [Teleport me to camera]", h.Screen(2));
            // Give my body back appears only once the body has been posed.
            Assert.DoesNotContain("Give my body back", h.Screen(2));
            Assert.Contains("== YOU (PLAYER) ==", h.Screen(3));
            Assert.Contains("[Focus] | [Drop] | [Face cam] | [To cam] | ~[Copy] | ~[Delete]", h.Screen(3));
            // The game showed the renderers again; the actor hid them again.
            Assert.Equal("False", h.Scene(1).Value(P + "/Rig/Head", "MeshRenderer", "enabled"));
            Assert.Equal("True", h.Scene(2).Value(P + "/Rig/Head", "MeshRenderer", "enabled"));
            // 2 m ahead of the camera, down on the ground.
            var moved = h.Scene(3);
            float[] cam = moved.Pos("MainCamera"), hip = moved.Pos(P + "/Rig/Hip");
            Near.Equal(cam[0], hip[0], 0.02f);
            Near.Equal(cam[2] + 2f * 0.966f, hip[2], 0.02f);
            Near.Equal(0.9f, hip[1], 0.02f);
            // On the player, K freezes the posed body and giving the body back sets it to Physics;
            // AI stays unavailable in both.
            Assert.Contains("[Posed] | [*Frozen*] | [Physics] | ~[AI]", h.Screen(4));
            Assert.Contains("[Posed] | [Frozen] | [*Physics*] | ~[AI]", h.Screen(5));
            // The player is not saved as a scene object, so the save counts 0.
            Assert.Contains("[Studio] Saved scene 'my scene' (0 objects)", h.Output);
        }

        [Fact]
        public void ModesFollowTheFreezeRulesAndTheChainHoldsWhileMoving()
        {
            // The Scoutmaster's rig lists its parts from the extremities in, and has no idle clip.
            const string S = "Character_Scoutmaster(Clone)";
            // Scene 1 comes right after the spawn and scene 2 after setting x to 1; K is then
            // pressed three times with a screen after each, AI runs for 60 frames, Unfreeze all
            // and Freeze all are used from the object list, and finally the player is posed and K
            // is pressed twice.
            var h = Host.Run(Open + "gui Spawn in front of camera instead of click-to-place\ngui Scoutmaster\nframes 12\nscreen\nscene\ntype pos0 1\nscene\n" +
                "gui Local axes\nkey K\nscreen\nkey K\nscreen\nkey K\nscreen\ngui AI\nframes 60\nscene\n" +
                "gui Scene\ngui Unfreeze all\nscreen\ngui Freeze all\nscreen\n" +
                "gui World\ngui Select / pose me\nkey K\nscreen\nkey K\nscreen");
            Assert.Contains("(game animator) | [*Pause*]", h.Screen(1));
            float[] before = Sub(h.Scene(1).Pos(S + "/Rig/Tail"), h.Scene(1).Pos(S + "/Rig/Hip"));
            // The tail keeps its offset from the hip, and the left hand moves by exactly 1 in x,
            // so every part follows the hip even though the rig lists extremities first.
            Near.Equal(before, Sub(h.Scene(2).Pos(S + "/Rig/Tail"), h.Scene(2).Pos(S + "/Rig/Hip")), 0.002f);
            Near.Equal(1f, h.Scene(2).Pos(S + "/Rig/Hand_L")[0] - h.Scene(1).Pos(S + "/Rig/Hand_L")[0], 0.002f);
            // K on a posed actor lets it go; again freezes it as it is; again lets it go.
            Assert.Contains("[Posed] | [Frozen] | [*Physics*] | [AI]", h.Screen(2));
            Assert.Contains("[Posed] | [*Frozen*] | [Physics] | [AI]", h.Screen(3));
            Assert.Contains("[Posed] | [Frozen] | [*Physics*] | [AI]", h.Screen(4));
            // The AI walks the body toward the player.
            var ai = h.Scene(3);
            // AI mode switches on the BotToCharacterTranslator, which a spawned Scoutmaster has
            // off.
            Assert.Equal("True", ai.Value(S, "BotToCharacterTranslator", "enabled"));
            Assert.InRange(ai.Pos(S + "/Rig/Hip")[2], 3f, 5.5f);
            // Unfreeze all leaves the actor in AI, and Freeze all then freezes it.
            Assert.Contains("[*AI*]", h.Screen(5));
            Assert.Contains("[*Frozen*] | [Physics] | [AI]", h.Screen(6));
            // The player, once posed, goes to Frozen on the first K and back to Physics on the
            // second.
            Assert.Contains("[Posed] | [*Frozen*] | [Physics] | ~[AI]", h.Screen(7));
            Assert.Contains("[Posed] | [Frozen] | [*Physics*] | ~[AI]", h.Screen(8));
        }

        [Fact]
        public void LoadsLegacyAndUnknownModesAsPosedAndIgnoresAPartialLimb()
        {
            // Two old entries: Old has the Frozen mode and a limbs list of one full group of four
            // plus a trailing pair; Odd has the unknown mode Dancing on the MushroomZombie prefab.
            var h = Host.WithScene("old", "{ \"objects\": [" +
                "{ \"kind\": \"Actor\", \"prefab\": \"MushroomZombie_Player\", \"name\": \"Old\", \"spawnType\": \"ScoutDouble\", \"mode\": \"Frozen\", \"lookPlayer\": \"Alice\"," +
                "  \"pos\": [0, 0.96, 6], \"rot\": [0, 1, 0, 0], \"clip\": \"A_Scout_Emote_Wave\", \"clipTime\": 0.75, \"clipPlaying\": false, \"limbs\": [3, 45, 0, 0, 4, 10] }," +
                "{ \"kind\": \"Actor\", \"prefab\": \"MushroomZombie\", \"name\": \"Odd\", \"spawnType\": \"Character\", \"mode\": \"Dancing\", \"pos\": [3, 0.96, 6] } ] }");
            h.Again(Open + "gui Scene\ngui Load\nframes 20\nscene\ngui Old  ·  Actor\nscreen\ngui Odd  ·  Actor\nscreen\ngui Save");
            var s = h.Scene();
            // The full group turns the arm by 45° on the wave frame, as a saved group does; the
            // trailing pair changes nothing checked, and the head stays at the clip's (0, 180, 0).
            Near.Equal(new[] { 45f, 180f, 150f }, s.Rot(D + "/Rig/Arm_R"), 0.1f);
            Near.Equal(new[] { 0f, 180f, 0f }, s.Rot(D + "/Rig/Head"), 0.1f);
            // Both the old and the unknown mode load as Posed.
            Assert.Contains("[*Posed*] | [Frozen]", h.Screen(1));
            Assert.Contains("[*Posed*] | [Frozen]", h.Screen(2));
            // Alice isn't in the room: the double wears the local player's look but keeps hers.
            Assert.Contains("\"lookPlayer\": \"Alice\"", File.ReadAllText(Path.Combine(h.SceneFolder, "my scene.json")));
        }
}
}
