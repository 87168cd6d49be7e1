/*
 * Reads a Contract Configurator behaviour block into typed settings for a dialogue popup, checks
 * them, and builds a ChatterBox behaviour from them for each contract. ChatterBoxFactory.Load
 * parses the popup options first, then the two speakers through CharacterConfig.Load and each LINE
 * child through LineConfig.Load, and finally runs checks that span several values. Generate passes
 * the parsed values to the ChatterBox constructor. ScenePopupDefinition holds the same values in
 * one object, and its Clone gives the per-popup copy its own characters and lines.
 * ScenePopupRuntime wraps a definition with playback state: the current line, audio timing,
 * speaker transition and the two portraits it creates and disposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ContractConfigurator;
using ContractConfigurator.Behaviour;
using UnityEngine;

namespace ChatterBox
{
    /// <summary>
    /// Contract Configurator behaviour factory for an optional dialogue popup.
    /// </summary>
    public class ChatterBoxFactory : BehaviourFactory
    {
        /// <summary>
        /// Names of contract parameters for the PARAMETER_COMPLETED and PARAMETER_FAILED triggers.
        /// Load fills it only when onState is one of those two states.
        /// </summary>
        private readonly List<string> parameter = new List<string>();
        private TriggeredBehaviour.State onState;
        private string title;
        /// <summary>
        /// Matches the 0.5 default that Load passes for "scale", so the value is the same whether
        /// or not Load sets it.
        /// </summary>
        private float scale = 0.5f;
        private string aspect;
        private ClampToMode clampTo;
        private string sceneAudio;
        private float sceneAudioLevel;
        private float lineAudioLevel;
        private bool dimGameAudio = true;
        private float offsetHorizontal;
        private float offsetVertical;
        private bool dimInactiveSpeaker = true;
        /// <summary>
        /// When this is Action, Load changes the defaults of anchor and pauseGame, but only for
        /// keys the config leaves out.
        /// </summary>
        private ScenePresentationMode presentation;
        private SceneAnchor anchor;
        private bool pauseGame = true;
        private bool triggerOnce = true;
        private string nextButtonText = "Next";
        private string closeButtonText = "Close";
        private Color titleColor = Color.white;
        /// <summary>
        /// This initializer reads ChatterBoxSettings.DefaultTextColor, which loads the global
        /// settings on first access if the game database is available.
        /// </summary>
        private Color defaultTextColor = ChatterBoxSettings.DefaultTextColor;
        private CharacterConfig characterA;
        private CharacterConfig characterB;
        private readonly List<LineConfig> lines = new List<LineConfig>();

        /// <summary>
        /// Loads the factory from config.
        /// </summary>
        /// <param name="configNode">Node to load from.</param>
        /// <returns>True if successfully loaded.</returns>
        public override bool Load(ConfigNode configNode)
        {
            // Each parse below is combined with &= and none of them returns early, so every key is
            // still read and reported even after an earlier one fails.
            bool valid = base.Load(configNode);

            if (configNode.HasValue("onState"))
            {
                // Try to parse with legacy state
                try
                {
                    // Enum.Parse is used only as a probe. If the text is not a LegacyState name it
                    // throws, and the catch block parses the value as a current State instead.
                    Enum.Parse(typeof(TriggeredBehaviour.LegacyState), configNode.GetValue("onState"));
                    valid &= ConfigNodeUtil.ParseValue<TriggeredBehaviour.LegacyState>(configNode, "onState", x =>
                    {
                        // Maps the legacy names onto the current State values. Any other legacy
                        // value leaves onState unchanged.
                        switch (x)
                        {
                            case TriggeredBehaviour.LegacyState.CONTRACT_ACCEPTED:
                                onState = TriggeredBehaviour.State.CONTRACT_ACCEPTED;
                                break;
                            case TriggeredBehaviour.LegacyState.CONTRACT_FAILED:
                                onState = TriggeredBehaviour.State.CONTRACT_FAILED;
                                break;
                            case TriggeredBehaviour.LegacyState.CONTRACT_SUCCESS:
                                onState = TriggeredBehaviour.State.CONTRACT_SUCCESS;
                                break;
                            case TriggeredBehaviour.LegacyState.PARAMETER_COMPLETED:
                                onState = TriggeredBehaviour.State.PARAMETER_COMPLETED;
                                break;
                            default:
                                break;
                        }
                    }, this);
                }
                catch
                {
                    // Reached when the value is not a legacy name. It is parsed as a current
                    // State, with CONTRACT_ACCEPTED as the default.
                    valid &= ConfigNodeUtil.ParseValue<TriggeredBehaviour.State>(configNode, "onState", x => onState = x, this, TriggeredBehaviour.State.CONTRACT_ACCEPTED);
                }
            }
            else
            {
                valid &= ConfigNodeUtil.ParseValue<TriggeredBehaviour.State>(configNode, "onState", x => onState = x, this, TriggeredBehaviour.State.CONTRACT_ACCEPTED);
            }

            // "parameter" is read only for parameter-based triggers. For any other trigger the
            // list stays as it is.
            if (onState == TriggeredBehaviour.State.PARAMETER_COMPLETED || onState == TriggeredBehaviour.State.PARAMETER_FAILED)
            {
                valid &= ConfigNodeUtil.ParseValue<List<string>>(configNode, "parameter", x =>
                {
                    // The list is readonly, so it is refilled in place instead of being replaced.
                    parameter.Clear();
                    parameter.AddRange(x);
                }, this, new List<string>());
            }

            valid &= ConfigNodeUtil.ParseValue<string>(configNode, "title", x => title = x, this, null);
            // Scale must lie between 0.1 and 1. A value such as 1.5 fails validation and makes
            // Load return false.
            valid &= ConfigNodeUtil.ParseValue<float>(
                configNode,
                "scale",
                x => scale = x,
                this,
                0.5f,
                x => Validation.Between(x, 0.1f, 1f));
            valid &= ConfigNodeUtil.ParseValue<string>(configNode, "aspect", x => aspect = x, this, null);
            valid &= ConfigNodeUtil.ParseValue<ClampToMode>(configNode, "clampTo", x => clampTo = x, this, ClampToMode.Aspect);
            // Both offsets are limited to the range -1 to 1.
            valid &= ConfigNodeUtil.ParseValue<float>(
                configNode,
                "offsetHorizontal",
                x => offsetHorizontal = x,
                this,
                0.0f,
                x => Validation.Between(x, -1.0f, 1.0f));
            valid &= ConfigNodeUtil.ParseValue<float>(
                configNode,
                "offsetVertical",
                x => offsetVertical = x,
                this,
                0.0f,
                x => Validation.Between(x, -1.0f, 1.0f));
            valid &= ConfigNodeUtil.ParseValue<bool>(
                configNode,
                "dimInactiveSpeaker",
                x => dimInactiveSpeaker = x,
                this,
                true);
            valid &= ConfigNodeUtil.ParseValue<ScenePresentationMode>(
                configNode,
                "presentation",
                x => presentation = x,
                this,
                ScenePresentationMode.Dialogue);
            valid &= ConfigNodeUtil.ParseValue<SceneAnchor>(
                configNode,
                "anchor",
                x => anchor = x,
                this,
                SceneAnchor.Center);
            valid &= ConfigNodeUtil.ParseValue<bool>(configNode, "pauseGame", x => pauseGame = x, this, true);
            valid &= ConfigNodeUtil.ParseValue<bool>(configNode, "triggerOnce", x => triggerOnce = x, this, true);
            valid &= ConfigNodeUtil.ParseValue<string>(configNode, "nextButtonText", x => nextButtonText = x, this, "Next");
            valid &= ConfigNodeUtil.ParseValue<string>(configNode, "closeButtonText", x => closeButtonText = x, this, "Close");
            valid &= ConfigNodeUtil.ParseValue<Color>(configNode, "titleColor", x => titleColor = x, this, Color.white);
            valid &= ConfigNodeUtil.ParseValue<Color>(
                configNode,
                "defaultTextColor",
                x => defaultTextColor = x,
                this,
                ChatterBoxSettings.DefaultTextColor);
            valid &= ConfigNodeUtil.ParseValue<string>(
                configNode,
                "sceneAudio",
                x => sceneAudio = x,
                this,
                null);
            // The config keys "sceneLevel" and "lineLevel" fill sceneAudioLevel and
            // lineAudioLevel. Both use the -10 to 10 range that ChatterBoxSettings also uses for
            // its global levels.
            valid &= ConfigNodeUtil.ParseValue<float>(
                configNode,
                "sceneLevel",
                x => sceneAudioLevel = x,
                this,
                0.0f,
                x => Validation.Between(x, -10.0f, 10.0f));
            valid &= ConfigNodeUtil.ParseValue<float>(
                configNode,
                "lineLevel",
                x => lineAudioLevel = x,
                this,
                0.0f,
                x => Validation.Between(x, -10.0f, 10.0f));
            valid &= ConfigNodeUtil.ParseValue<bool>(
                configNode,
                "dimGameAudio",
                x => dimGameAudio = x,
                this,
                true);
            // This must run after both presentation and anchor are parsed. It applies the Action
            // default only when no anchor key is present: presentation = Action with no anchor
            // gives TopRight, while an explicit "anchor = Center" is kept.
            if (!configNode.HasValue("anchor") && presentation == ScenePresentationMode.Action)
            {
                anchor = SceneAnchor.TopRight;
            }

            // In the same way, an Action popup does not pause the game unless pauseGame is set
            // explicitly.
            if (!configNode.HasValue("pauseGame") && presentation == ScenePresentationMode.Action)
            {
                pauseGame = false;
            }

            // Speaker A is required. Speaker B is optional, and characterB becomes null when none
            // of its characterB… keys are present.
            valid &= CharacterConfig.Load(configNode, "A", x => characterA = x, this, required: true);
            valid &= CharacterConfig.Load(configNode, "B", x => characterB = x, this, required: false);

            // Lines are rebuilt on each Load. A LINE that fails to parse is still added, and its
            // failure is carried in valid.
            lines.Clear();
            foreach (ConfigNode lineNode in ConfigNodeUtil.GetChildNodes(configNode, "LINE"))
            {
                LineConfig line = new LineConfig();
                valid &= line.Load(lineNode, this);
                lines.Add(line);
            }

            // An empty LINE list is an error, so a valid load always has at least one line.
            if (lines.Count == 0)
            {
                LoggingUtil.LogError(this, "{0}: requires at least one LINE node.", ErrorPrefix());
                valid = false;
            }

            // If any line uses speaker B while character B is missing, the loop logs one error and
            // stops at the first such line.
            if (characterB == null)
            {
                foreach (LineConfig line in lines)
                {
                    if (line.Speaker == SceneSpeaker.B)
                    {
                        LoggingUtil.LogError(this, "{0}: speaker B requires character B to be defined.", ErrorPrefix());
                        valid = false;
                        break;
                    }
                }
            }

            // A parameter trigger with an empty parameter list is rejected, including the case
            // where "parameter" was omitted and the empty default was used.
            if (onState == TriggeredBehaviour.State.PARAMETER_COMPLETED || onState == TriggeredBehaviour.State.PARAMETER_FAILED)
            {
                if (parameter.Count == 0)
                {
                    LoggingUtil.LogError(this, "{0}: parameter-based triggers require at least one 'parameter' entry.", ErrorPrefix());
                    valid = false;
                }
            }

            return valid;
        }

        /// <summary>
        /// Generate an instance of this Behaviour for the given contract.
        /// </summary>
        /// <returns>An instance of TriggeredBehaviour.</returns>
        public override ContractBehaviour Generate(ConfiguredContract contract)
        {
            // Every generated behaviour receives these same field values. The parameter list, the
            // two CharacterConfig objects and the lines list are passed as references to the
            // factory's own instances.
            return new ChatterBox(
                onState,
                parameter,
                title,
                scale,
                aspect,
                clampTo,
                sceneAudio,
                sceneAudioLevel,
                lineAudioLevel,
                dimGameAudio,
                offsetHorizontal,
                offsetVertical,
                dimInactiveSpeaker,
                presentation,
                anchor,
                pauseGame,
                triggerOnce,
                nextButtonText,
                closeButtonText,
                titleColor,
                defaultTextColor,
                characterA,
                characterB,
                lines);
        }
    }

    /// <summary>
    /// Parsed speaker configuration.
    /// </summary>
    public sealed class CharacterConfig
    {
        /// <summary>
        /// Builds the key names from the suffix, so "B" reads characterBName, characterBModel and
        /// so on. It returns true with a null character when no key for this speaker exists and the
        /// speaker is optional. Otherwise it parses every key and requires exactly one portrait
        /// source.
        /// </summary>
        public static bool Load(
            ConfigNode configNode,
            string suffix,
            Action<CharacterConfig> setter,
            IContractConfiguratorFactory source,
            bool required)
        {
            string nameKey = "character" + suffix + "Name";
            string modelKey = "character" + suffix + "Model";
            string imageKey = "character" + suffix + "Image";
            string animationKey = "character" + suffix + "Animation";
            string kerbalKey = "character" + suffix + "Kerbal";
            string genderKey = "character" + suffix + "Gender";
            string crewIndexKey = "character" + suffix + "CrewIndex";
            string excludeNameKey = "character" + suffix + "ExcludeName";
            string colorKey = "character" + suffix + "Color";

            // Any one of the nine keys counts as a defined speaker. For example, only
            // characterBColor is enough, and that speaker then fails the portrait-source check
            // below.
            bool hasAny =
                configNode.HasValue(nameKey) ||
                configNode.HasValue(modelKey) ||
                configNode.HasValue(imageKey) ||
                configNode.HasValue(animationKey) ||
                configNode.HasValue(kerbalKey) ||
                configNode.HasValue(genderKey) ||
                configNode.HasValue(crewIndexKey) ||
                configNode.HasValue(excludeNameKey) ||
                configNode.HasValue(colorKey);

            if (!hasAny && !required)
            {
                setter(null);
                return true;
            }

            bool valid = true;
            CharacterConfig character = new CharacterConfig();

            valid &= ConfigNodeUtil.ParseValue<string>(
                configNode,
                nameKey,
                x => character.Name = x,
                source,
                null);
            // Records whether the name key was present, separately from the parsed Name value.
            character.HasExplicitName = configNode.HasValue(nameKey);
            valid &= ConfigNodeUtil.ParseValue<string>(
                configNode,
                modelKey,
                x => character.Model = x,
                source,
                null);
            valid &= ConfigNodeUtil.ParseValue<string>(
                configNode,
                imageKey,
                x => character.Image = x,
                source,
                null);
            valid &= ConfigNodeUtil.ParseValue<string>(
                configNode,
                animationKey,
                x => character.Animation = x,
                source,
                null);

            // Setting any Kerbal-related key (selector, gender, crew index or exclusions) asks for
            // a Kerbal portrait, even when the selector key itself is absent.
            bool kerbalSourceRequested =
                configNode.HasValue(kerbalKey) ||
                configNode.HasValue(genderKey) ||
                configNode.HasValue(crewIndexKey) ||
                configNode.HasValue(excludeNameKey);

            valid &= ConfigNodeUtil.ParseValue<string>(
                configNode,
                kerbalKey,
                x => character.KerbalSelector = x,
                source,
                null);
            // Gender defaults to Male and the crew index defaults to 0 when they are not given.
            valid &= ConfigNodeUtil.ParseValue<ProtoCrewMember.Gender>(
                configNode,
                genderKey,
                x => character.KerbalGender = x,
                source,
                ProtoCrewMember.Gender.Male);
            valid &= ConfigNodeUtil.ParseValue<int>(
                configNode,
                crewIndexKey,
                x => character.CrewIndex = x,
                source,
                0);
            valid &= ConfigNodeUtil.ParseValue<List<string>>(
                configNode,
                excludeNameKey,
                x =>
                {
                    // The exclusion list is replaced rather than appended to, and null or empty
                    // names are dropped.
                    character.ExcludeNames.Clear();
                    if (x != null)
                    {
                        character.ExcludeNames.AddRange(x.Where(name => !string.IsNullOrEmpty(name)));
                    }
                },
                source,
                new List<string>());
            valid &= ConfigNodeUtil.ParseValue<Color>(
                configNode,
                colorKey,
                x => character.Color = x,
                source,
                Color.white);

            // A non-empty selector overrides the request detected above. Its trimmed value
            // compared to "false" without regard to case disables Kerbal mode, and any other value
            // enables it. For example, characterAKerbal = " False " with characterAGender set
            // gives kerbalEnabled = false, while characterAGender alone gives true.
            bool kerbalEnabled = kerbalSourceRequested;
            if (!string.IsNullOrEmpty(character.KerbalSelector))
            {
                string selector = character.KerbalSelector.Trim();
                if (selector.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    kerbalEnabled = false;
                }
                else
                {
                    kerbalEnabled = true;
                }
            }

            // Counts the configured portrait sources. SourceMode ends up as the last matching
            // source in the order Instructor, Image, Kerbal, but it is only meaningful when the
            // count is 1. Model plus Image gives a count of 2 and an error.
            int portraitSources = 0;
            if (!string.IsNullOrEmpty(character.Model))
            {
                character.SourceMode = PortraitSourceMode.Instructor;
                portraitSources++;
            }

            if (!string.IsNullOrEmpty(character.Image))
            {
                character.SourceMode = PortraitSourceMode.Image;
                portraitSources++;
            }

            if (kerbalEnabled)
            {
                character.SourceMode = PortraitSourceMode.Kerbal;
                portraitSources++;
            }

            if (portraitSources == 0)
            {
                LoggingUtil.LogError(source, "ChatterBox speaker {0} requires one portrait source: {1}, {2}, or {3}.", suffix, modelKey, imageKey, kerbalKey);
                valid = false;
            }
            else if (portraitSources > 1)
            {
                LoggingUtil.LogError(source, "ChatterBox speaker {0} can only use one portrait source at a time ({1}, {2}, or {3}).", suffix, modelKey, imageKey, kerbalKey);
                valid = false;
            }

            // The setter runs even when validation failed, so the caller's field holds the
            // character as parsed.
            setter(character);
            return valid;
        }

        /// <summary>
        /// ExcludeNames is a readonly list that each instance creates, so the clone gets its own
        /// list, filled with the same names.
        /// </summary>
        public CharacterConfig Clone()
        {
            CharacterConfig clone = new CharacterConfig
            {
                Name = Name,
                HasExplicitName = HasExplicitName,
                Model = Model,
                Image = Image,
                Animation = Animation,
                SourceMode = SourceMode,
                KerbalSelector = KerbalSelector,
                KerbalGender = KerbalGender,
                CrewIndex = CrewIndex,
                Color = Color,
            };
            clone.ExcludeNames.AddRange(ExcludeNames);
            return clone;
        }

        public string Name;
        public bool HasExplicitName;
        public string Model;
        public string Image;
        public string Animation;
        public PortraitSourceMode SourceMode;
        public string KerbalSelector;
        public ProtoCrewMember.Gender KerbalGender;
        public int CrewIndex;
        public readonly List<string> ExcludeNames = new List<string>();
        public Color Color = Color.white;
    }

    /// <summary>
    /// Parsed line configuration.
    /// </summary>
    public sealed class LineConfig
    {
        /// <summary>
        /// Speaker and Text are parsed without a default value, unlike the optional TextColor,
        /// Audio and Justify.
        /// </summary>
        public SceneSpeaker Speaker;
        public string Text;
        /// <summary>
        /// Null means this line sets no colour of its own.
        /// </summary>
        public Color? TextColor;
        public string Audio;
        public LineJustify Justify;

        public bool Load(ConfigNode configNode, IContractConfiguratorFactory source)
        {
            bool valid = true;
            valid &= ConfigNodeUtil.ParseValue<SceneSpeaker>(configNode, "speaker", x => Speaker = x, source);
            valid &= ConfigNodeUtil.ParseValue<string>(configNode, "text", x => Text = x, source);
            valid &= ConfigNodeUtil.ParseValue<Color?>(configNode, "textColor", x => TextColor = x, source, null);
            valid &= ConfigNodeUtil.ParseValue<string>(configNode, "audio", x => Audio = x, source, null);
            valid &= ConfigNodeUtil.ParseValue<LineJustify>(
                configNode,
                "justify",
                x => Justify = x,
                source,
                LineJustify.Auto);
            return valid;
        }

        public LineConfig Clone()
        {
            // Every field is a value type or a string, so copying the fields gives an independent
            // line.
            return new LineConfig
            {
                Speaker = Speaker,
                Text = Text,
                TextColor = TextColor,
                Audio = Audio,
                Justify = Justify,
            };
        }
    }

    /// <summary>
    /// Parsed popup definition.
    /// </summary>
    public sealed class ScenePopupDefinition
    {
        public string Title;
        public float Scale;
        public string Aspect;
        public ClampToMode ClampTo;
        public string SceneAudio;
        public float SceneAudioLevel;
        public float LineAudioLevel;
        public bool DimGameAudio;
        public float OffsetH;
        public float OffsetV;
        public bool DimInactiveSpeaker;
        public ScenePresentationMode Presentation;
        public SceneAnchor Anchor;
        public bool PauseGame;
        public string NextButtonText;
        public string CloseButtonText;
        public Color TitleColor;
        public Color DefaultTextColor;
        public CharacterConfig CharacterA;
        public CharacterConfig CharacterB;
        public List<LineConfig> Lines;

        /// <summary>
        /// The values and strings are copied as they are. The characters and lines get clones of
        /// their own, because the factory shares its instances with every contract.
        /// </summary>
        public ScenePopupDefinition Clone()
        {
            // MemberwiseClone copies all fields shallowly. The reference fields are then replaced
            // just below.
            ScenePopupDefinition clone = (ScenePopupDefinition)MemberwiseClone();
            clone.CharacterA = CharacterA == null ? null : CharacterA.Clone();
            clone.CharacterB = CharacterB == null ? null : CharacterB.Clone();
            // Lines must be non-null here, because Select is called on it directly. The two
            // characters are checked for null first.
            clone.Lines = Lines.Select(line => line.Clone()).ToList();
            return clone;
        }
    }

    /// <summary>
    /// Mutable runtime state for one popup.
    /// </summary>
    internal sealed class ScenePopupRuntime : IDisposable
    {
        public ScenePopupRuntime(ScenePopupDefinition definition)
        {
            Definition = definition;
            CurrentIndex = 0;
            LastActivatedLineIndex = -1;
            FirstLineAudioPending = true;
            FirstLineAudioReadyAt = Time.unscaledTime + ScenePopupController.InitialLineAudioDelay;
            // Both transition ends start at the first line's speaker, or at A when there are no
            // lines, so playback starts with no speaker change.
            TransitionFromSpeaker = definition.Lines != null && definition.Lines.Count > 0
                ? definition.Lines[0].Speaker
                : SceneSpeaker.A;
            TransitionToSpeaker = TransitionFromSpeaker;
            // A portrait is created only for a character that is present. A popup without speaker
            // B has a null PortraitB.
            PortraitA = definition.CharacterA == null ? null : new InstructorPortrait(definition.CharacterA);
            PortraitB = definition.CharacterB == null ? null : new InstructorPortrait(definition.CharacterB);
        }

        public ScenePopupDefinition Definition { get; private set; }
        public int CurrentIndex { get; set; }
        public int LastActivatedLineIndex { get; set; }
        public bool FirstLineAudioPending { get; set; }
        public float FirstLineAudioReadyAt { get; set; }
        public bool Paused { get; set; }
        public bool TransitionActive { get; set; }
        public float TransitionStartedAt { get; set; }
        public SceneSpeaker TransitionFromSpeaker { get; set; }
        public SceneSpeaker TransitionToSpeaker { get; set; }
        public InstructorPortrait PortraitA { get; private set; }
        public InstructorPortrait PortraitB { get; private set; }

        /// <summary>
        /// Each portrait is set to null after it is disposed, so calling Dispose again does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (PortraitA != null)
            {
                PortraitA.Dispose();
                PortraitA = null;
            }

            if (PortraitB != null)
            {
                PortraitB.Dispose();
                PortraitB = null;
            }
        }
    }
}
