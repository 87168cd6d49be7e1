/*
 * Checks how InstructorPortrait picks a display name and picture source from a CharacterConfig,
 * and how it drives the instructor model it spawns. The first test puts a KerbalInstructor prefab
 * and a localization tag into shared static tables, then reads names, textures and animation time
 * off portraits built from them. The theory seeds an active vessel's crew and the roster before
 * resolving a kerbal selector. Engine.Reset in the constructor clears that state, since xUnit
 * builds a fresh instance for every test.
 */
using KSP.Localization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ChatterBox.Tests
{
    public class PortraitTests
    {
        public PortraitTests()
        {
            Engine.Reset();
        }

        [Fact]
        public void AnExplicitNameWinsOverTheInstructorsNameAndItsEmoteRunsWhilePaused()
        {
            var prefab = new GameObject("Instructor_Gene");
            KerbalInstructor instructor = prefab.AddComponent<KerbalInstructor>();
            instructor.CharacterName = "#gene";
            instructor.instructorCamera = prefab.AddComponent<Camera>();
            instructor.anim = prefab.AddComponent<Animation>();
            instructor.anim_true_nodA = new CharacterAnimationState { name = "true_nodA", clip = new AnimationClip { length = 2f } };
            AssetBase.Prefabs["Instructor_Gene"] = prefab;
            Localizer.Tags["#gene"] = "Gene Kerman";

            var modelOnly = new InstructorPortrait(new CharacterConfig { Model = "Instructor_Gene", Animation = "true_nodA" });
            Assert.Equal("Gene Kerman", modelOnly.DisplayName);
            Assert.IsType<RenderTexture>(modelOnly.Texture);
            Assert.False(modelOnly.IsSignalLost);

            // While the game is paused the emote is stepped in unscaled time.
            Time.timeScale = 0f;
            Time.unscaledTime += 0.5f;
            modelOnly.Tick();
            // The portrait animates its own clone of the prefab, so the test expects exactly one
            // instructor that is not the prefab's. The clone's clip time equals the 0.5 s of
            // unscaled time added while timeScale was 0.
            KerbalInstructor clone = Object.FindObjectsOfType<KerbalInstructor>().Single(i => i != instructor);
            Assert.Equal(0.5f, clone.anim["true_nodA"].time, 3);
            var named = new InstructorPortrait(new CharacterConfig { Name = "Boss", HasExplicitName = true, Model = "Instructor_Gene" });
            Assert.Equal("Boss", named.DisplayName);
            // With only an image, the name comes from the file name: Gene_Kerman.png becomes Gene
            // Kerman.
            Assert.Equal("Gene Kerman", new InstructorPortrait(new CharacterConfig { Image = "GameData/Mod/Gene_Kerman.png" }).DisplayName);

            // A null config falls back to the static signal and keeps ticking.
            var unconfigured = new InstructorPortrait(null);
            unconfigured.Tick();
            Assert.True(unconfigured.IsSignalLost);
            Assert.False(unconfigured.IsKerbalPortrait);
        }

        /// <summary>
        /// Jebediah, Bill and Bob crew the vessel in that order. Crew1 picks index 1, which is
        /// Bill. Lower-case crew1 with Jebediah excluded picks Bob. Crew5 is past the crew and
        /// falls back to Valentina Kerman. true picks the first member, and a full name is used as
        /// given even when nobody has it.
        /// </summary>
        [Theory]
        [InlineData("Crew1", "", "Bill Kerman")]
        [InlineData("crew1", "Jebediah Kerman", "Bob Kerman")]
        [InlineData("Crew5", "", "Valentina Kerman")]
        [InlineData("true", "", "Jebediah Kerman")]
        [InlineData("Valentina Kerman", "", "Valentina Kerman")]
        [InlineData("Nobody Kerman", "", "Nobody Kerman")]
        public void TheKerbalSelectorPicksFromTheActiveVesselOrTheRoster(string selector, string exclude, string expected)
        {
            var vessel = new Vessel();
            foreach (string name in new[] { "Jebediah Kerman", "Bill Kerman", "Bob Kerman" })
            {
                var kerbal = new ProtoCrewMember { name = name, rosterStatus = ProtoCrewMember.RosterStatus.Assigned };
                vessel.Crew.Add(kerbal);
                HighLogic.CurrentGame.CrewRoster.Kerbals.Add(kerbal);
            }

            FlightGlobals.ActiveVessel = vessel;
            FlightGlobals.Vessels.Add(vessel);
            var config = new CharacterConfig { KerbalSelector = selector, KerbalGender = ProtoCrewMember.Gender.Female, SourceMode = PortraitSourceMode.Kerbal };
            config.ExcludeNames.Add(exclude);

            Assert.Equal(expected, new InstructorPortrait(config).DisplayName);
        }
    }
}
