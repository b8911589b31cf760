using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ThumbnailStudio.Tests
{
    /// <summary>Actors: spawning, posing, animating, expressions, actions and the player.</summary>
    public class ActorTests
    {
        private const string Open = "frames 1\nkey F6\n";
        // A Scout Double placed in front of the camera stands at (0, 0, 6.345), facing it.
        private const string Double = Open + "gui Spawn in front of camera instead of click-to-place\ngui Scout Double\nframes 12\n";
        private const string D = "MushroomZombie_Player(Clone)";

        private static float Dist(float[] a, float[] b) => (float)Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (a[i] - b[i]) * (a[i] - b[i])));
        private static float[] Sub(float[] a, float[] b) => Enumerable.Range(0, 3).Select(i => a[i] - b[i]).ToArray();

        [Fact]
        public void SpawnsActorsWithTheirAIOffInAPlayersLook()
        {
            var h = Host.Run(Open + "gui Alice\ngui Scout Double\nmouse 440 300\nclick\ngui Zombified Scout\nmouse 560 300\nclick\n" +
                "gui Scoutmaster\nmouse 680 300\nclick\ngui Mushroom Zombie\nmouse 800 300\nclick\nframes 12\ngui Scene\nscreen\nscene\n" +
                "gui Spawn\ngui Player\ngui Scout Double\nmouse 640 250\nclick\nframes 12\nscreen", "--players", "Alice");
            Assert.Contains("[Alice (double)  ·  Actor] | [hide] | [*frozen*] | [X]\n[Zombie Alice  ·  Actor] | [hide] | [*frozen*] | [X]\n" +
                "[Scoutmaster  ·  Actor] | [hide] | [*frozen*] | [X]\n[*Mushroom Zombie  ·  Actor*]", h.Screen(1));
            Assert.Contains("[*Posed*] | [Frozen] | [Physics] | [AI]", h.Screen(1));
            var s = h.Scene();
            var doubles = s.Objects.Where(m => m.Groups["path"].Value == D).ToList();
            Assert.Equal(2, doubles.Count);
            string[] cust = s.Text.Split('\n').Where(l => l.StartsWith("  CharacterCustomization")).ToArray();
            Assert.Equal(5, cust.Length);
            Assert.Contains("playerName=Alice", cust[1]);
            Assert.Contains("playerName=Alice", cust[2]);
            Assert.Contains("playerName=Player", cust[3]);
            string[] characters = s.Text.Split('\n').Where(l => l.StartsWith("  Character ")).ToArray();
            Assert.Contains("isZombie=False", characters[1]);
            Assert.Contains("isZombie=True", characters[2]);
            Assert.Contains("isZombie=True", characters[4]);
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
            Assert.Contains("== PLAYER (DOUBLE) ==", h.Screen(2));
        }

        [Fact]
        public void NeverSpawnsAPlayerBody()
        {
            var h = new Host();
            string folder = Path.Combine(h.Dir, "BepInEx", "config", "ThumbnailStudio", "Scenes");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "me.json"), "{ \"objects\": [ { \"kind\": \"Actor\", \"prefab\": \"Character\", \"name\": \"Me\", " +
                "\"spawnType\": \"Character\", \"pos\": [0, 0, 5] } ] }");
            h.Again(Open + "gui Scene\ngui Load\nframes 3\nscene");
            Assert.Contains("[Studio] Character is a player body and can't be spawned (use Scout Double instead).", h.Output);
            Assert.Contains("[Studio] Loaded scene 'me' (0 objects)", h.Output);
            Assert.Single(h.Scene().Objects, m => m.Groups["path"].Value == "Character(Clone)");
        }

        [Fact]
        public void PosedHoldsTheFrameFrozenHoldsTheBodyPhysicsAndAIHandItBack()
        {
            var h = Host.Run(Double + "gui Emote Wave   ·A_Scout_Emote_Wave\ngui Pause\nslide \"Frame (s)\" 0.75\nframes 10\nscene\nframes 20\nscene\n" +
                "type pos0 1\nframes 1\nscene\nslide Yaw 90\nframes 3\nscene\n" +
                "slide \"Ragdoll time\" 0.5\ngui Ragdoll\nframes 15\ngui Freeze as is\nframes 1\nscene\nframes 30\nslide Yaw 0\nframes 1\nscene\n" +
                "gui Physics\nframes 30\nscene\ngui Scene\ngui You (Player)  ·  Player\nscreen");
            var a = h.Scene(1);
            Near.Equal(new[] { 0f, 0.96f, 6.345f }, a.Pos(D + "/Rig/Hip"));
            // The arm is raised 150° and the elbow is at the wave's middle (-20°).
            Near.Equal(new[] { 0f, 180f, 150f }, a.Rot(D + "/Rig/Arm_R"), 0.1f);
            Near.Equal(new[] { 0f, 180f, 340f }, a.Rot(D + "/Rig/Elbow_R"), 0.1f);
            foreach (string part in new[] { "Hip", "Arm_R", "Hand_R", "Head", "Feet_L" })
                Near.Equal(a.Pos(D + "/Rig/" + part), h.Scene(2).Pos(D + "/Rig/" + part), 0.001f);
            // Moving and turning carry the whole pose.
            var moved = h.Scene(3);
            Near.Equal(new[] { 1f, 0f, 0f }, Sub(moved.Pos(D + "/Rig/Hand_R"), a.Pos(D + "/Rig/Hand_R")), 0.002f);
            var turned = h.Scene(4);
            float[] hand = Sub(turned.Pos(D + "/Rig/Hand_R"), turned.Pos(D + "/Rig/Hip")), was = Sub(a.Pos(D + "/Rig/Hand_R"), a.Pos(D + "/Rig/Hip"));
            Near.Equal(Dist(was, new float[3]), Dist(hand, new float[3]), 0.002f);
            // A quarter turn to the left brings what was to the right (x) to the front (z).
            Near.Equal(was[0], hand[2], 0.002f);
            // Frozen mid-fall: the body holds, and turns rigidly about its pivot.
            var frozen = h.Scene(5);
            Assert.Contains("data.fallSeconds=", frozen.Component(D, "Character"));
            float[] hip = frozen.Pos(D + "/Rig/Hip"), head = frozen.Pos(D + "/Rig/Hand_R");
            Assert.True(hip[1] < 0.9f, "mid-fall hip " + hip[1]);
            var turnedFrozen = h.Scene(6);
            Near.Equal(hip, turnedFrozen.Pos(D + "/Rig/Hip"), 0.002f);
            Near.Equal(Dist(hip, head), Dist(turnedFrozen.Pos(D + "/Rig/Hip"), turnedFrozen.Pos(D + "/Rig/Hand_R")), 0.002f);
            Assert.True(Dist(head, turnedFrozen.Pos(D + "/Rig/Hand_R")) > 0.3f);
            // Physics: the game stands the body up again, still without its AI.
            var live = h.Scene(7);
            Near.Equal(0.9f, live.Pos(D + "/Rig/Hip")[1], 0.02f);
            Assert.Equal("False", live.Value(D, "MushroomZombie", "enabled"));
            Assert.Contains("[*Physics*] | ~[AI]", h.Screen());
        }
    }
}
