/*
 * Exercises the World tab through scripted runs that all start with the World prefix. Values are
 * read back from scene dumps, either as component fields through Float and Value or as object
 * states through Object. The screen dump also serves as a source, with each slider shown as label
 * | {value}. Several options start switched on, so the first click on them turns them off. The rpc
 * commands reach into the game to check that the studio's time lock and god mode win over the
 * game's own time sync and afflictions.
 */
using System.IO;
using Xunit;

namespace ThumbnailStudio.Tests
{
    /// <summary>The World tab: time, sky, sun and moon, fog, weather zones, world time, god mode and reset.</summary>
    public class WorldTests
    {
        private const string World = "frames 1\nkey F6\ngui World\n";
        /// <summary>
        /// The shore biome's weather zone, which the #1 buttons below act on.
        /// </summary>
        private const string Zone = "Biome_Shore/WindZone";
        private const string Sun = "DayNight/Earth/Sun";

        /// <summary>
        /// Reads DayNightManager.timeOfDay as hours with fractions, so 5.6 is 05:36.
        /// </summary>
        private static float Hour(Scene s) => s.Float("DayNight", "DayNightManager", "timeOfDay");

        [Fact]
        public void SetsLocksAndSpeedsUpTheTimeOfDay()
        {
            // Dawn sets 05:36 and turns the lock on, so the first RPC is dropped; clicking Lock
            // time then unlocks it, so the second RPC does set hour 3.
            var h = Host.Run(World + "gui Dawn\nframes 30\nscreen\nscene\nrpc DayNightManager RPCA_SyncTime 3\nscene\n" +
                "slide \"Time  05:36\" 18.6\nframes 2\nscene\ngui Lock time (stop the day cycle)\nrpc DayNightManager RPCA_SyncTime 3\nscene\n" +
                "slide \"Day speed\" 10\nframes 59\nscene\nslide \"Day speed\" 0\nscene\nframes 60\nscene\ngui Noon\ngui Scene\ngui Save");
            // 5.6 h is 5 h 36 min, which the slider label shows as 05:36.
            Assert.Contains("Time  05:36 | {5.6}\n[x] Lock time (stop the day cycle)", h.Screen());
            Near.Equal(5.6f, Hour(h.Scene(1)), 0.001f);
            // While locked, the room's time sync is dropped.
            Near.Equal(5.6f, Hour(h.Scene(2)), 0.001f);
            Near.Equal(18.6f, Hour(h.Scene(3)), 0.001f);
            // Scene 5 then adds 0.197 h: 2 + 59 × 10 = 592 game-speed frames, and at 0.02 h per
            // second (24 h over 1200 s) that is 9.85 s, about 1/60 s per frame.
            Near.Equal(3f, Hour(h.Scene(4)), 0.001f);
            // Two frames at the game's 24 h in 20 min, then 59 at ten times that: 0.197 h.
            Near.Equal(3.197f, Hour(h.Scene(5)), 0.001f);
            // Day speed 0 holds the hour still over the next 60 frames.
            Near.Equal(Hour(h.Scene(6)), Hour(h.Scene(7)), 0.0001f);

            // Load restores the lock and the hour, wrapped into the day.
            string file = Path.Combine(h.SceneFolder, "my scene.json");
            // Noon then Save at the end of the first run stored hour 12 with the lock on, and this
            // run loads it back.
            h.Again(World + "gui Scene\ngui Load\nframes 2\ngui World\nscreen");
            Assert.Contains("Time  12:00 | {12}\n[x] Lock time (stop the day cycle)", h.Screen());
            // 25 h wraps to 01:00 and, below, -1 h wraps to 23:00, so loaded hours land inside 0
            // to 24.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"time\": 12.0", "\"time\": 25.0"));
            h.Again(World + "gui Scene\ngui Load\nframes 2\ngui World\nscreen");
            Assert.Contains("Time  01:00 | {1}", h.Screen());
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"time\": 25.0", "\"time\": -1.0"));
            h.Again(World + "gui Scene\ngui Load\nframes 2\ngui World\nscreen");
            Assert.Contains("Time  23:00 | {23}", h.Screen());
        }

        [Fact]
        public void BlendsToAProfileAndDrivesSunAndMoon()
        {
            // Desert and Morning pick a profile and 08:00; the overrides set next are switched off
            // again at the end to show the profile's light coming back.
            var h = Host.Run(World + "screen\ngui Desert\ngui Morning\nframes 2\nscreen\nscene\n" +
                "slide \"Sun direction\" 90\nslide \"Sun strength\" 2\ngui Override shadow strength\nslide \"  Shadows\" 0.3\n" +
                "gui Override sun colour\nslide \"  Red\" 0.2\nframes 2\nscene\ngui Night\nslide \"Moon strength\" 3\nframes 2\nscene\n" +
                "gui Override shadow strength\ngui Override sun colour\nframes 2\nscene");
            Assert.Contains("Sky look (biome profiles)\n[Refresh list]\n[Desert]\n[Jungle]\n[*Shore*]\n[Snow]\n", h.Screen(1));
            Assert.Contains("[*Desert*]\n[Jungle]\n[Shore]", h.Screen(2));
            // At 08:00 the game lights the sun at half its height with the profile's light.
            var game = h.Scene(1);
            // Profile light at 08:00 is colour (1, 0.8, 0.6) at intensity 0.8.
            Assert.Contains("color=RGBA(1, 0.8, 0.6, 1) intensity=0.8 ", game.Component(Sun, "Light"));
            Near.Equal(new[] { 30f, 0f, 0f }, game.Rot("DayNight/Earth"), 0.05f);
            var over = h.Scene(2);
            // Sun direction 90 turns the sun's yaw while keeping its 30 degree height.
            Near.Equal(new[] { 30f, 90f, 0f }, over.Rot("DayNight/Earth"), 0.05f);
            // Strength 2 doubles the profile's 0.8 to 1.6; the override colour has red at 0.2,
            // with green and blue at 0.85 and 0.65 rather than the profile's 0.8 and 0.6.
            Assert.Contains("color=RGBA(0.2, 0.85, 0.65, 1) intensity=1.6 ", over.Component(Sun, "Light"));
            Assert.EndsWith("shadowStrength=0.3", over.Component(Sun, "Light"));
            // At 00:30 the moon is near its height: 0.4 × 0.991, three times over.
            Near.Equal(1.189f, h.Scene(3).Float("DayNight/Earth/Moon", "Light", "intensity"), 0.005f);
            var back = h.Scene(4);
            // With both overrides off, the shadow strength goes back to 1 and the colour to the
            // profile's.
            Assert.EndsWith("shadowStrength=1", back.Component(Sun, "Light"));
            Assert.Contains("color=RGBA(1, 0.8, 0.6, 1)", back.Component(Sun, "Light"));
        }

        [Fact]
        public void HidesOnlyTheFogThatWasShowingAndOverridesDistanceFog()
        {
            // The toggle is clicked twice, once to hide the fog and once to show it again.
            var h = Host.Run(World + "gui Hide the rising fog / gloom wall\nscene\ngui Hide the rising fog / gloom wall\nscene\n" +
                "gui Override distance fog\nslide \"  Extra fog\" 0.7\nframes 2\nscene");
            var hidden = h.Scene(1);
            Assert.Equal("inactive", hidden.Object("Fog").Groups["state"].Value);
            Assert.Equal("inactive", hidden.Object("FogSphere").Groups["state"].Value);
            var shown = h.Scene(2);
            Assert.Equal("active", shown.Object("Fog").Groups["state"].Value);
            Assert.Equal("active", shown.Object("FogSphere").Groups["state"].Value);
            // FogSphere (old) was inactive before hiding, so showing the fog leaves it off; only
            // objects the toggle hid are restored.
            Assert.Equal("inactive", shown.Object("FogSphere (old)").Groups["state"].Value);
            // The distance fog override writes the Extra fog slider straight into the EXTRAFOG
            // shader global.
            Assert.Equal("Shader globals EXTRAFOG=0.7", h.Scene(3).Line("Shader globals"));
        }

        [Fact]
        public void ForcesWeatherZonesOnOffAndEverywhere()
        {
            var h = Host.Run(World + "gui Find weather zones\nscreen\ngui Storm ON#1\nframes 2\nscene\nslide \"  Intensity\" 0.98\nframes 2\nscene\n" +
                "gui Show everywhere (not just in its biome)\nframes 2\nscene\ngui Find weather zones\nscreen\n" +
                "gui Storm OFF#1\nframes 2\nscene\ngui Auto#1\nframes 60\nscene\ngui Bring here\nframes 2\nscene\nscreen");
            // Each zone row has its own Auto, Storm ON and Storm OFF, and only the zone whose
            // biome is not loaded gets Bring here.
            Assert.Contains("Rain - WindZone (Biome_Shore)\n[*Auto*] | [Storm ON] | [Storm OFF]\nSnow - SnowZone (Biome_Peak)  [not loaded]\n" +
                "[*Auto*] | [Storm ON] | [Storm OFF] | [Bring here]", h.Screen(1));
            var on = h.Scene(1);
            // Storm ON stretches the bounds to a 200000 cube around the origin so the storm
            // reaches past its biome, and it turns the wind on with a non-zero direction.
            Assert.Contains("windZoneBounds=[center (0, 0, 0) size (200000, 200000, 200000)] windActive=True hasBeenActiveFor=5", on.Component(Zone, "WindChillZone"));
            Assert.NotEqual("(0, 0, 0)", on.Value(Zone, "WindChillZone", "currentWindDirection"));
            Assert.Contains("timeUntilNextWind=60 untilSwitch=24 ", on.Component(Zone, "WindChillZone"));
            // Raising intensity to 0.98 cuts untilSwitch from 24 to 1.2, while timeUntilNextWind
            // stays 60.
            Assert.Contains("timeUntilNextWind=60 untilSwitch=1.2 ", h.Scene(2).Component(Zone, "WindChillZone"));
            // Show everywhere starts on; turning it off puts back the zone's own 200 × 100 × 200
            // bounds while the wind stays on.
            Assert.Contains("windZoneBounds=[center (0, 0, 0) size (200, 100, 200)] windActive=True", h.Scene(3).Component(Zone, "WindChillZone"));
            // Finding the zones again keeps their settings.
            Assert.Contains("[Auto] | [*Storm ON*] | [Storm OFF]\n  Intensity | {0.98}", h.Screen(2));
            // Storm OFF stops the wind and parks the switch timer at 999.
            Assert.Contains("windActive=False ", h.Scene(4).Component(Zone, "WindChillZone"));
            // After Auto, 60 frames let the game's clock count that 999 down by about one second,
            // to 998.
            Assert.Contains("untilSwitch=999 ", h.Scene(4).Component(Zone, "WindChillZone"));
            // Back to the game's own clock.
            Near.Equal(998f, h.Scene(5).Float(Zone, "WindChillZone", "untilSwitch"), 0.01f);
            // Bring here activates SnowZone and its Storm while Biome_Peak stays inactive, and the
            // zone starts forced ON with the enlarged bounds.
            var brought = h.Scene(6);
            Assert.Equal("active", brought.Object("SnowZone").Groups["state"].Value);
            Assert.Equal("active", brought.Object("SnowZone/Storm").Groups["state"].Value);
            Assert.Equal("inactive", brought.Object("Biome_Peak").Groups["state"].Value);
            Assert.Contains("size (200000, 200000, 200000)] windActive=True", brought.Component("SnowZone", "WindChillZone"));
            Assert.Contains("Snow - SnowZone (Biome_Peak)\n[Auto] | [*Storm ON*] | [Storm OFF]\n", h.Screen(3));
        }

        [Fact]
        public void StormEffectsSpareTheSessionAndFrozenActorsAndItsParticlesFollowTheCamera()
        {
            const string Hip = "Character(Clone)/Rig/Hip", D = "MushroomZombie_Player(Clone)";
            // Both protections start on, so scene 1 shows them in force; the clicks before scene 2
            // turn them off, and the last click stops the storm following the camera.
            var h = Host.Run(World + "gui Find weather zones\ngui Storm ON#1\ngui Spawn\ngui Spawn in front of camera instead of click-to-place\n" +
                "gui Scout Double\nframes 12\ngui Freeze as is\ngui Spawn\ngui Scoutmaster\nframes 12\ngui Physics\ngui World\nframes 30\nscene\n" +
                "gui No storm effects on players (cold, wind push)\ngui God mode while the studio/free camera is on\nframes 60\nscene\n" +
                "gui Storm particles follow the free camera\nframes 2\nscene");
            var spared = h.Scene(1);
            Near.Equal(new[] { 0f, 0.9f, 0f }, spared.Pos(Hip), 0.001f);
            Assert.Equal("[0, 0, 0, 0]", spared.Value("Character(Clone)", "CharacterAfflictions", "statuses"));
            // While following is on, the storm object sits at the camera's position.
            Near.Equal(spared.Pos("MainCamera"), spared.Pos(Zone + "/Storm"), 0.001f);
            var blown = h.Scene(2);
            Assert.True(Near.Distance(spared.Pos(Hip), blown.Pos(Hip)) > 2f, "the wind pushed the player");
            Assert.True(Near.Distance(spared.Pos("Character_Scoutmaster(Clone)/Rig/Hip"), blown.Pos("Character_Scoutmaster(Clone)/Rig/Hip")) > 2f);
            // The frozen actor stays put while the wind pushes the live ones.
            Near.Equal(spared.Pos(D + "/Rig/Hip"), blown.Pos(D + "/Rig/Hip"), 0.001f);
            // The cold reaches the player without god mode and a live actor, never a frozen one.
            Assert.NotEqual("[0, 0, 0, 0]", blown.Value("Character(Clone)", "CharacterAfflictions", "statuses"));
            Assert.NotEqual("[0, 0, 0, 0]", blown.Value("Character_Scoutmaster(Clone)", "CharacterAfflictions", "statuses"));
            Assert.Equal("[0, 0, 0, 0]", blown.Value(D, "CharacterAfflictions", "statuses"));
            // With following off, the storm object goes back to the origin.
            Near.Equal(new[] { 0f, 0f, 0f }, h.Scene(3).Pos(Zone + "/Storm"));
        }

        [Fact]
        public void SlowsPausesAndResumesWorldTime()
        {
            var h = Host.Run(World + "slide \"Slow motion\" 0.5\nscene\ngui Pause world\nscene\ndown W\nframes 30\nup W\nscene\n" +
                "gui Resume world\nscene\ngui 0.1x\nscene\ngui 0.25x\nslide \"Slow motion\" 2\nscene\ngui 1x\nscene");
            // Speeds below 1 scale the physics step as well, 0.02 × scale: 0.5 gives 0.01, and 0.1
            // gives 0.002 below.
            Assert.Equal("Time timeScale=0.5 fixedDeltaTime=0.01", h.Scene(1).Line("Time "));
            // Pause sets timeScale to 0 but leaves the step at the game's 0.02.
            Assert.Equal("Time timeScale=0 fixedDeltaTime=0.02", h.Scene(2).Line("Time "));
            // The free camera flies on unscaled time.
            Assert.True(h.Scene(3).Pos("MainCamera")[2] > 2f);
            // Resume returns to the slider's 0.5, not to 1.
            Assert.Equal("Time timeScale=0.5 fixedDeltaTime=0.01", h.Scene(4).Line("Time "));
            Assert.Equal("Time timeScale=0.1 fixedDeltaTime=0.002", h.Scene(5).Line("Time "));
            // Faster than the game never makes the physics step longer than its own.
            Assert.Equal("Time timeScale=2 fixedDeltaTime=0.02", h.Scene(6).Line("Time "));
            // 1x restores the game's own scale and step.
            Assert.Equal("Time timeScale=1 fixedDeltaTime=0.02", h.Scene(7).Line("Time "));
        }

        [Fact]
        public void GodModeRefusesStatusesOnlyDuringASession()
        {
            // Each call adds 0.1 Cold, the third entry of the statuses list.
            const string Add = "rpc CharacterAfflictions AddStatus Cold 0.1\n";
            // God mode starts on with the studio open; the first click turns it off and the second
            // back on, then F6 and F7 end the studio and free camera.
            var h = Host.Run(World + Add + "scene\ngui God mode while the studio/free camera is on\n" + Add + "scene\n" +
                "gui God mode while the studio/free camera is on\nkey F6\nkey F7\n" + Add + "scene");
            // Refused while the session runs, so nothing is added.
            Assert.Equal("[0, 0, 0, 0]", h.Scene(1).Value("Character(Clone)", "CharacterAfflictions", "statuses"));
            Assert.Equal("[0, 0, 0.1, 0]", h.Scene(2).Value("Character(Clone)", "CharacterAfflictions", "statuses"));
            // 0.1 from the second call plus 0.1 now that no session is running.
            Assert.Equal("[0, 0, 0.2, 0]", h.Scene(3).Value("Character(Clone)", "CharacterAfflictions", "statuses"));
        }

        [Fact]
        public void ResetPutsEveryWorldSettingBack()
        {
            // Changes one setting of each kind, then Reset; the screen and scene afterwards must
            // match the defaults.
            var h = Host.Run(World + "gui Find weather zones\ngui Storm ON#1\ngui Hide the rising fog / gloom wall\ngui Override distance fog\n" +
                "gui Morning\nslide \"Sun direction\" 90\nslide \"Sun strength\" 2\ngui Override shadow strength\ngui Override sun colour\n" +
                "gui Pause world\nframes 2\ngui Reset all world settings\nframes 2\nscreen\nscene");
            string screen = h.Screen();
            Assert.Contains("[ ] Lock time (stop the day cycle)\nDay speed | {1} | 1.0x", screen);
            Assert.Contains("Sun direction | {0} | 0\nSun strength | {1} | 1.00\nMoon strength | {1} | 1.00\n[ ] Override shadow strength\n[ ] Override sun colour", screen);
            Assert.Contains("[ ] Hide the rising fog / gloom wall\n[ ] Override distance fog", screen);
            // The forced storm goes back to Auto, and below the zone bounds return to 200 × 100 ×
            // 200.
            Assert.Contains("Rain - WindZone (Biome_Shore)\n[*Auto*]", screen);
            // The button reads Pause world again once the world is running.
            Assert.Contains("[Pause world]", screen);
            var s = h.Scene();
            Assert.Equal("active", s.Object("Fog").Groups["state"].Value);
            Assert.Contains("size (200, 100, 200)", s.Component(Zone, "WindChillZone"));
            Assert.Equal("Time timeScale=1 fixedDeltaTime=0.02", s.Line("Time "));
        }

        [Fact]
        public void NotesTheAirportsFixedLighting()
        {
            const string Note = "You're in the airport: it has fixed indoor lighting";
            // The second argument starts the run in the airport, and the note shows there but not
            // in the normal start.
            Assert.Contains(Note, Host.Run(World + "screen", "--airport").Screen());
            Assert.DoesNotContain(Note, Host.Run(World + "screen").Screen());
        }
    }
}
