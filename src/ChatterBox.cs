/*
 * Holds one popup scene for a contract and hands a copy of it to ScenePopupController each time
 * its contract trigger fires. The full constructor packs the factory's parsed settings into a
 * ScenePopupDefinition. OnSave writes that definition back out as config keys and LINE nodes, and
 * OnLoad rebuilds it by running the saved node through a new ChatterBoxFactory, so the keys
 * written here and the keys the factory parses must stay in step. The only state kept beyond the
 * config is the shown flag, which is saved so a one-time popup stays shown after a load.
 */
using System.Collections.Generic;
using System.Globalization;
using ContractConfigurator;
using ContractConfigurator.Behaviour;
using UnityEngine;

namespace ChatterBox
{
    /// <summary>
    /// The behaviour that ChatterBoxFactory generates for a contract. When its trigger fires it
    /// queues its popup with ScenePopupController.
    /// </summary>
    public class ChatterBox : TriggeredBehaviour
    {
        /// <summary>
        /// Only a Clone of this is ever queued, so each showing gets its own copy and this one
        /// stays as built.
        /// </summary>
        private ScenePopupDefinition definition;
        private bool triggerOnce;
        /// <summary>
        /// Set on the first trigger and saved under "shown"; with triggerOnce it keeps a one-time
        /// popup from showing again, also after a save and load.
        /// </summary>
        private bool shown;

        /// <summary>
        /// Used when the game loads the behaviour from a saved contract; OnLoad fills it in.
        /// </summary>
        public ChatterBox()
        {
        }

        /// <summary>
        /// characterA, characterB and lines are shared with every contract the factory generates,
        /// so they are kept as they are and cloned when the popup is shown.
        /// </summary>
        public ChatterBox(
            State onState,
            List<string> parameter,
            string title,
            float scale,
            string aspect,
            ClampToMode clampTo,
            string sceneAudio,
            float sceneAudioLevel,
            float lineAudioLevel,
            bool dimGameAudio,
            float offsetHorizontal,
            float offsetVertical,
            bool dimInactiveSpeaker,
            ScenePresentationMode presentation,
            SceneAnchor anchor,
            bool pauseGame,
            bool triggerOnce,
            string nextButtonText,
            string closeButtonText,
            Color titleColor,
            Color defaultTextColor,
            CharacterConfig characterA,
            CharacterConfig characterB,
            List<LineConfig> lines)
            : base(onState, parameter)
        {
            this.triggerOnce = triggerOnce;
            definition = new ScenePopupDefinition
            {
                Title = title,
                Scale = scale,
                Aspect = aspect,
                ClampTo = clampTo,
                SceneAudio = sceneAudio,
                SceneAudioLevel = sceneAudioLevel,
                LineAudioLevel = lineAudioLevel,
                DimGameAudio = dimGameAudio,
                OffsetH = offsetHorizontal,
                OffsetV = offsetVertical,
                DimInactiveSpeaker = dimInactiveSpeaker,
                Presentation = presentation,
                Anchor = anchor,
                PauseGame = pauseGame,
                NextButtonText = nextButtonText,
                CloseButtonText = closeButtonText,
                TitleColor = titleColor,
                DefaultTextColor = defaultTextColor,
                CharacterA = characterA,
                CharacterB = characterB,
                Lines = lines,
            };
        }

        /// <summary>
        /// With triggerOnce the popup is shown the first time only; without it, every time.
        /// </summary>
        protected override void TriggerAction()
        {
            // Without triggerOnce every firing queues a popup, so two firings before the first
            // popup closes queue two copies that show one after the other.
            if (triggerOnce && shown)
            {
                return;
            }

            shown = true;
            ScenePopupController.Enqueue(definition.Clone());
        }

        /// <summary>
        /// Writes the popup under the config's own keys, so that OnLoad reads it back through
        /// ChatterBoxFactory.Load.
        /// </summary>
        protected override void OnSave(ConfigNode configNode)
        {
            base.OnSave(configNode);
            AddValue(configNode, "title", definition.Title);
            AddValue(configNode, "scale", definition.Scale);
            AddValue(configNode, "aspect", definition.Aspect);
            AddValue(configNode, "clampTo", definition.ClampTo);
            AddValue(configNode, "sceneAudio", definition.SceneAudio);
            AddValue(configNode, "sceneLevel", definition.SceneAudioLevel);
            AddValue(configNode, "lineLevel", definition.LineAudioLevel);
            AddValue(configNode, "dimGameAudio", definition.DimGameAudio);
            AddValue(configNode, "offsetHorizontal", definition.OffsetH);
            AddValue(configNode, "offsetVertical", definition.OffsetV);
            AddValue(configNode, "dimInactiveSpeaker", definition.DimInactiveSpeaker);
            AddValue(configNode, "presentation", definition.Presentation);
            AddValue(configNode, "anchor", definition.Anchor);
            AddValue(configNode, "pauseGame", definition.PauseGame);
            // triggerOnce is not part of the definition, so it is written on its own next to the
            // popup keys.
            AddValue(configNode, "triggerOnce", triggerOnce);
            AddValue(configNode, "nextButtonText", definition.NextButtonText);
            AddValue(configNode, "closeButtonText", definition.CloseButtonText);
            AddValue(configNode, "titleColor", definition.TitleColor);
            AddValue(configNode, "defaultTextColor", definition.DefaultTextColor);
            SaveCharacter(configNode, "A", definition.CharacterA);
            SaveCharacter(configNode, "B", definition.CharacterB);
            // One LINE child node per line, written in list order.
            foreach (LineConfig line in definition.Lines)
            {
                ConfigNode lineNode = configNode.AddNode("LINE");
                AddValue(lineNode, "speaker", line.Speaker);
                AddValue(lineNode, "text", line.Text);
                AddValue(lineNode, "textColor", line.TextColor);
                AddValue(lineNode, "audio", line.Audio);
                AddValue(lineNode, "justify", line.Justify);
            }

            // Read straight back in OnLoad rather than by the factory; the bool goes in as its
            // text form, which OnLoad compares with bool.TrueString.
            AddValue(configNode, "shown", shown);
        }

        protected override void OnLoad(ConfigNode configNode)
        {
            base.OnLoad(configNode);
            // A fresh factory parses the saved node and generates a throwaway behaviour with a
            // null contract, so parsing, defaults and checks live only in the factory; only that
            // behaviour's definition and triggerOnce are kept.
            ChatterBoxFactory factory = new ChatterBoxFactory();
            factory.Load(configNode);
            ChatterBox loaded = (ChatterBox)factory.Generate(null);
            definition = loaded.definition;
            triggerOnce = loaded.triggerOnce;
            // A missing key gives null and so false; only the exact text "True" counts as shown.
            shown = configNode.GetValue("shown") == bool.TrueString;
        }

        /// <summary>
        /// The kerbal keys are written only for a kerbal portrait, since any of them selects one.
        /// </summary>
        private static void SaveCharacter(ConfigNode configNode, string suffix, CharacterConfig character)
        {
            if (character == null)
            {
                return;
            }

            string prefix = "character" + suffix;
            // A name that was not set explicitly becomes null, which AddValue leaves out, so a
            // derived name is not saved as if the config had given it.
            AddValue(configNode, prefix + "Name", character.HasExplicitName ? character.Name : null);
            AddValue(configNode, prefix + "Model", character.Model);
            AddValue(configNode, prefix + "Image", character.Image);
            AddValue(configNode, prefix + "Animation", character.Animation);
            AddValue(configNode, prefix + "Kerbal", character.KerbalSelector);
            if (character.SourceMode == PortraitSourceMode.Kerbal)
            {
                AddValue(configNode, prefix + "Gender", character.KerbalGender);
                AddValue(configNode, prefix + "CrewIndex", character.CrewIndex);
                // One value per excluded name under the same key, so three names write the key
                // three times.
                foreach (string name in character.ExcludeNames)
                {
                    AddValue(configNode, prefix + "ExcludeName", name);
                }
            }

            AddValue(configNode, prefix + "Color", character.Color);
        }

        /// <summary>
        /// A null value is left out, so that loading gives the default again.
        /// </summary>
        private static void AddValue(ConfigNode configNode, string key, object value)
        {
            // This test comes before the null test because a Color? with a value boxes to a plain
            // Color, while a Color? without one boxes to null and is dropped below.
            if (value is Color)
            {
                Color color = (Color)value;
                // The invariant culture keeps a dot as the decimal mark, so the commas only
                // separate channels: Color(1, 0.5, 0, 1) gives "1,0.5,0,1".
                value = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", color.r, color.g, color.b, color.a);
            }

            if (value != null)
            {
                configNode.AddValue(key, value);
            }
        }
    }
}
