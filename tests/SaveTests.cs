/*
 * Runs a contract whose popups must survive a save and load: one shows on accept, and a ChatterBox
 * BEHAVIOUR shows on success. The contract is accepted and its popup closed. It is then saved to a
 * CONTRACT node, rebuilt from that node, accepted again and completed.
 */
using System.Linq;
using ContractConfigurator;
using UnityEngine;
using Xunit;

namespace ChatterBox.Tests
{
    public class SaveTests
    {
        public SaveTests()
        {
            Engine.Reset();
        }

        [Fact]
        public void ABehaviourKeepsItsPopupAndWhetherItShowedThroughSaveAndLoad()
        {
            string lines = Engine.Speakers + "\ncharacterBCrewIndex = 0\ncharacterBExcludeName = Bob Kerman\nLINE\n{\nspeaker = B\ntext = Well done.\ntextColor = #00FF00\n}";
            // Replace splices a BEHAVIOUR node in before each closing "}\n}" of the generated
            // config. The node carries its own title, turns pausing off and holds its own copy of
            // the speakers and lines.
            string cfg = Engine.Cfg("title = Hello\n" + lines)
                .Replace("}\n}", "}\n BEHAVIOUR\n {\n  type = ChatterBox\n  onState = CONTRACT_SUCCESS\n  title = Success\n  pauseGame = false\n" + lines + "\n }\n}");
            ConfiguredContract contract = Engine.Contract(cfg);
            contract.Accept();
            FrameDriver.Run();
            FrameDriver.Press("Close");
            FrameDriver.Run();

            var saved = new ConfigNode("CONTRACT");
            contract.Save(saved);
            contract = ConfiguredContract.Load(ConfigNode.Parse(Engine.Cfg("")).GetNodes()[0].AddNode(saved));

            contract.Accept();
            FrameDriver.Run();
            // Nothing draws after the reload, so the accept popup's shown flag came through the
            // save.
            Assert.Empty(FrameDriver.Drawn);
            contract.Complete();
            FrameDriver.Run();
            Assert.Contains("Success", Engine.Texts("Label"));
            Assert.Contains("Gene", Engine.Texts("Label"));
            // Speaker B is named Valentina Kerman in its speaker colour, and the line's textColor
            // #00FF00 is parsed to pure green. The time scale stays 1 because pauseGame is false.
            Assert.Equal(new Color(1f, 128f / 255f, 0f), Engine.Drawn("Label").Single(d => d.Text == "Valentina Kerman").Color);
            Assert.Equal(new Color(0f, 1f, 0f), Engine.Drawn("Label").Single(d => d.Text == "Well done.").Color);
            Assert.Equal(1f, Time.timeScale);
        }
    }
}
