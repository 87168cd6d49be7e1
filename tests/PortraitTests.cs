using KSP.Localization;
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
        public void AnExplicitNameWinsOverTheInstructorsLocalizedName()
        {
            var prefab = new GameObject("Instructor_Gene");
            KerbalInstructor instructor = prefab.AddComponent<KerbalInstructor>();
            instructor.CharacterName = "#gene";
            instructor.instructorCamera = prefab.AddComponent<Camera>();
            AssetBase.Prefabs["Instructor_Gene"] = prefab;
            Localizer.Tags["#gene"] = "Gene Kerman";

            var modelOnly = new InstructorPortrait(new CharacterConfig { Model = "Instructor_Gene", SourceMode = PortraitSourceMode.Instructor });
            Assert.Equal("Gene Kerman", modelOnly.DisplayName);
            Assert.IsType<RenderTexture>(modelOnly.Texture);
            Assert.False(modelOnly.IsSignalLost);
            var named = new InstructorPortrait(new CharacterConfig { Name = "Boss", HasExplicitName = true, Model = "Instructor_Gene" });
            Assert.Equal("Boss", named.DisplayName);
            Assert.Equal("Gene Kerman", new InstructorPortrait(new CharacterConfig { Image = "GameData/Mod/Gene_Kerman.png" }).DisplayName);
        }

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
