/*
 * Drives ChatterBox popups built from cfg text through the stub frame loop and checks what GUI
 * recorded and how the clocks moved. The constructor resets the shared Engine state, and each test
 * then builds a contract, fires state changes and runs frames. FrameDriver.Drawn is cleared at the
 * start of each Run, so every assertion sees only the latest frame. FrameDriver.Press only arms a
 * label; the Button call that draws that label in the next Run consumes it.
 */
using System.Linq;
using ContractConfigurator;
using UnityEngine;
using Xunit;

namespace ChatterBox.Tests
{
    public class PopupTests
    {
        /// <summary>
        /// Appends two LINE nodes to Engine.Speakers. The second line's textColor of 0,1,0 is read
        /// by ConfigNode.ParseColor as green with alpha 1, which the first test compares later.
        /// </summary>
        private const string TwoLines = Engine.Speakers + @"
            LINE
            {
                speaker = A
                text = Welcome aboard.
            }
            LINE
            {
                speaker = B
                text = Ready when you are.
                textColor = 0,1,0
            }";

        public PopupTests()
        {
            // xUnit builds a new instance for each test, so this reset runs before every test and
            // clears state left behind by the previous one.
            Engine.Reset();
        }

        [Fact]
        public void DialoguePopupFromCfgIsReadToTheEndAndResumesTheGame()
        {
            ConfiguredContract contract = Engine.Contract(Engine.Cfg("title = Briefing\n" + TwoLines));
            contract.Accept();
            FrameDriver.Run();

            // A timeScale of 0 after the first frame shows that the default presentation pauses
            // the game.
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains("Briefing", Engine.Texts("Label"));
            Assert.Contains("Gene", Engine.Texts("Label"));
            Assert.Contains("Valentina Kerman", Engine.Texts("Label"));
            Drawn line = Engine.Drawn("Label").Single(d => d.Text == "Welcome aboard.");
            Assert.Equal(TextAnchor.UpperLeft, line.Alignment);
            Assert.Equal(new[] { "Next" }, Engine.Texts("Button"));
            // B, who doesn't speak this line, is dimmed.
            Assert.Equal(new[] { 1f, 0.4f }, Engine.Drawn("Texture").Select(d => d.Color.r));

            // The first Run delivers the press to the Next button. The second Run records the
            // frame drawn after the change, because Drawn keeps only the last frame.
            FrameDriver.Press("Next");
            FrameDriver.Run();
            FrameDriver.Run();
            line = Engine.Drawn("Label").Single(d => d.Text == "Ready when you are.");
            Assert.Equal(TextAnchor.UpperRight, line.Alignment);
            Assert.Equal(new Color(0f, 1f, 0f), line.Color);
            Assert.Equal(new[] { "Close" }, Engine.Texts("Button"));

            FrameDriver.Press("Close");
            FrameDriver.Run();
            FrameDriver.Run();
            // After Close, nothing at all is drawn and timeScale is back to 1.
            Assert.Empty(FrameDriver.Drawn);
            Assert.Equal(1f, Time.timeScale);
        }

        [Theory]
        [InlineData("characterAImage = a")]
        [InlineData("characterAImage = a\nLINE\n{\nspeaker = B\ntext = t\n}")]
        [InlineData("characterAName = Gene\nLINE\n{\nspeaker = A\ntext = t\n}")]
        [InlineData("characterAImage = a\ncharacterAModel = Instructor_Gene\nLINE\n{\nspeaker = A\ntext = t\n}")]
        [InlineData("onState = PARAMETER_COMPLETED\ncharacterAImage = a\nLINE\n{\nspeaker = A\ntext = t\n}")]
        [InlineData("scale = 2\ncharacterAImage = a\nLINE\n{\nspeaker = A\ntext = t\n}")]
        [InlineData("characterAImage = a\nLINE\n{\nspeaker = C\ntext = t\n}")]
        [InlineData("characterAImage = a\nLINE\n{\nspeaker = A\n}")]
        public void LoadRejectsAnInvalidBehaviour(string behaviour)
        {
            // The minimal valid behaviour must load first, so each rejection below comes only from
            // the one thing its case changes: no LINE, an undefined speaker, a name without an
            // image, an image with a model, a parameter state without a parameter, a scale of 2,
            // or a line without text.
            Assert.True(Engine.Load("characterAImage = a\nLINE\n{\nspeaker = A\ntext = t\n}", out _));
            Assert.False(Engine.Load(behaviour, out _));
        }

        [Theory]
        [InlineData("CONTRACT_ACCEPTED", "accept")]
        [InlineData("CONTRACT_SUCCESS", "complete")]
        [InlineData("CONTRACT_FAILED", "fail")]
        [InlineData("PARAMETER_COMPLETED", "completed")]
        [InlineData("PARAMETER_FAILED", "failed")]
        public void OnStateChoosesTheContractStateThatShowsThePopup(string onState, string trigger)
        {
            ConfiguredContract contract = Engine.Contract(Engine.Cfg("onState = " + onState + "\nparameter = Orbit\n" + TwoLines));
            // Every other trigger is fired first, on the watched parameter Orbit, and no window
            // may appear.
            foreach (string other in new[] { "accept", "complete", "fail", "completed", "failed" }.Where(t => t != trigger))
            {
                Fire(contract, other, "Orbit");
            }

            FrameDriver.Run();
            Assert.Empty(FrameDriver.Drawn);
            // Parameter triggers are the ones ending in "ed" (completed, failed). On the wrong
            // parameter they draw 0 Boxes, while contract triggers ignore the parameter and draw
            // 1.
            Fire(contract, trigger, "Other");
            FrameDriver.Run();
            Assert.Equal(trigger.EndsWith("ed") ? 0 : 1, FrameDriver.Drawn.Count(d => d.Kind == "Box"));
            Fire(contract, trigger, "Orbit");
            FrameDriver.Run();
            // Whatever came before, exactly one window is drawn.
            Assert.Single(Engine.Drawn("Box"));
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 2)]
        public void TriggerOnceShowsThePopupOnlyTheFirstTimeAndPopupsQueue(bool triggerOnce, int shown)
        {
            // A bool concatenates as "True" or "False".
            ConfiguredContract contract = Engine.Contract(Engine.Cfg("triggerOnce = " + triggerOnce + "\n" + TwoLines));
            contract.Accept();
            contract.Accept();
            int count = 0;
            // Each round counts the open popup's Box and then clicks Next and Close. The second
            // Accept can only queue behind the first, so a second popup appears in a later round,
            // and the third round finds none.
            for (int i = 0; i < 3; i++)
            {
                // A popup that triggers while another is open waits until that one closes.
                FrameDriver.Run();
                count += Engine.Drawn("Box").Count;
                FrameDriver.Press("Next");
                FrameDriver.Run();
                FrameDriver.Press("Close");
                FrameDriver.Run();
            }

            Assert.Equal(shown, count);
        }

        [Theory]
        [InlineData("", 1272f, 0f, 1f)]
        [InlineData("anchor = Center\npauseGame = true", 636f, 432f, 0f)]
        public void ActionDefaultsToTheTopRightWithoutPausing(string settings, float x, float y, float timeScale)
        {
            Engine.Contract(Engine.Cfg("presentation = Action\n" + settings + "\n" + TwoLines)).Accept();
            FrameDriver.Run();

            Rect window = Engine.Drawn("Box").Single().Rect;
            Assert.Equal(x, window.x, 2);
            Assert.Equal(y, window.y, 2);
            Assert.Equal(timeScale, Time.timeScale);
        }

        [Fact]
        public void AnImageThatCantBeFoundShowsSignalLost()
        {
            // The replaced path names no texture in GameDatabase, so the portrait lookup fails.
            // Debug writes into FrameDriver.Log, which lets the test find the path in the warning.
            Engine.Contract(Engine.Cfg(TwoLines.Replace("Portraits/gene", "Portraits/missing.png"))).Accept();
            FrameDriver.Run();

            Drawn text = Engine.Drawn("Label").Single(d => d.Text == "SIGNAL LOST");
            Assert.Equal(new Color(1f, 0.43f, 0.34f), text.Color);
            Assert.Contains(FrameDriver.Log, l => l.Contains("Portraits/missing.png"));
        }

        [Fact]
        public void SettingsOverrideTheDefaultsAndABadValueKeepsIt()
        {
            // Each value covers a case. The new noSignalText is used as given. The gameAudioLevel
            // of -25 is expected to read back as -10, and the unparsable initialLineAudioDelay
            // "soon" as 0.8. defaultTextColor should colour a line that has no textColor of its
            // own.
            Engine.Reset("CHATTERBOX_SETTINGS\n{\nnoSignalText = NO LINK\ngameAudioLevel = -25\ninitialLineAudioDelay = soon\ndefaultTextColor = 1,0,0\n}");

            Assert.Equal("NO LINK", ChatterBoxSettings.NoSignalText);
            Assert.Equal(-10f, ChatterBoxSettings.GameAudioLevel);
            Assert.Equal(0.8f, ChatterBoxSettings.InitialLineAudioDelay);
            Engine.Contract(Engine.Cfg(TwoLines)).Accept();
            FrameDriver.Run();
            Assert.Equal(new Color(1f, 0f, 0f), Engine.Drawn("Label").Single(d => d.Text == "Welcome aboard.").Color);
        }

        /// <summary>
        /// The parameter matters only for "completed" and "failed". Any word not listed falls
        /// through to ParameterFailed.
        /// </summary>
        private static void Fire(ConfiguredContract contract, string trigger, string parameter)
        {
            switch (trigger)
            {
                case "accept": contract.Accept(); break;
                case "complete": contract.Complete(); break;
                case "fail": contract.Fail(); break;
                case "completed": contract.ParameterCompleted(parameter); break;
                default: contract.ParameterFailed(parameter); break;
            }
        }
    }
}
