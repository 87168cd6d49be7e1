/*
 * Provides global ChatterBox defaults that are read lazily from CHATTERBOX_SETTINGS nodes in the
 * game database. Every public property calls EnsureLoaded before it returns its field. The first
 * access made while the database exists scans every such node and overrides the built-in defaults.
 * Missing or unparseable values keep the current value, invalid numbers, booleans and colours log
 * a warning, and floats are clamped to a fixed range.
 */
using System.Globalization;
using UnityEngine;

namespace ChatterBox
{
    /// <summary>
    /// Runtime-settable audio defaults for ChatterBox.
    /// </summary>
    internal static class ChatterBoxSettings
    {
        private const float DefaultGameAudioLevel = -5f; // -5 dB
        private const float DefaultActionTransitionLevel = 0f; // 0 dB
        /// <summary>
        /// Added to Time.unscaledTime by ScenePopupRuntime, so this delay is in seconds.
        /// </summary>
        private const float DefaultInitialLineAudioDelay = 0.8f;
        private const float DefaultSceneAudioFadeDuration = 1.4f;
        private const float DefaultGameAudioFadeDuration = 0.3f;
        private const string DefaultNoSignalText = "SIGNAL LOST";
        private static readonly Color DefaultDialogueTextColor = new Color(0.9f, 0.9f, 0.9f, 1f);
        private static readonly Color DefaultNoSignalTextColor = new Color(1f, 0.43f, 0.34f, 1f);

        /// <summary>
        /// Set only after a database scan has finished. An access made before the database exists
        /// leaves it false, so a later access retries the load.
        /// </summary>
        private static bool loaded;
        private static float gameAudioLevel = DefaultGameAudioLevel;
        private static float actionTransitionLevel = DefaultActionTransitionLevel;
        private static float initialLineAudioDelay = DefaultInitialLineAudioDelay;
        private static float sceneAudioFadeDuration = DefaultSceneAudioFadeDuration;
        private static float gameAudioFadeDuration = DefaultGameAudioFadeDuration;
        private static Color defaultTextColor = DefaultDialogueTextColor;
        private static Color noSignalTextColor = DefaultNoSignalTextColor;
        private static string noSignalText = DefaultNoSignalText;
        /// <summary>
        /// These defaults control whether the action transition sound plays when the popup opens
        /// and when it changes speaker, and which audio asset it uses.
        /// </summary>
        private const bool DefaultPlayActionTransitionOnOpen = true;
        private const bool DefaultPlayActionTransitionOnSwap = true;
        private const string DefaultActionTransitionAudio = "ChatterBox/Audio/static";
        private static bool playActionTransitionOnOpen = DefaultPlayActionTransitionOnOpen;
        private static bool playActionTransitionOnSwap = DefaultPlayActionTransitionOnSwap;
        private static string actionTransitionAudio = DefaultActionTransitionAudio;

        public static float GameAudioLevel
        {
            get
            {
                EnsureLoaded();
                return gameAudioLevel;
            }
        }

        public static float InitialLineAudioDelay
        {
            get
            {
                EnsureLoaded();
                return initialLineAudioDelay;
            }
        }

        public static float SceneAudioFadeDuration
        {
            get
            {
                EnsureLoaded();
                return sceneAudioFadeDuration;
            }
        }

        public static float GameAudioFadeDuration
        {
            get
            {
                EnsureLoaded();
                return gameAudioFadeDuration;
            }
        }

        public static float ActionTransitionLevel
        {
            get
            {
                EnsureLoaded();
                return actionTransitionLevel;
            }
        }

        public static bool PlayActionTransitionOnOpen
        {
            get
            {
                EnsureLoaded();
                return playActionTransitionOnOpen;
            }
        }

        public static bool PlayActionTransitionOnSwap
        {
            get
            {
                EnsureLoaded();
                return playActionTransitionOnSwap;
            }
        }

        public static string ActionTransitionAudio
        {
            get
            {
                EnsureLoaded();
                return actionTransitionAudio;
            }
        }

        public static Color DefaultTextColor
        {
            get
            {
                EnsureLoaded();
                return defaultTextColor;
            }
        }

        public static string NoSignalText
        {
            get
            {
                EnsureLoaded();
                return noSignalText;
            }
        }

        public static Color NoSignalTextColor
        {
            get
            {
                EnsureLoaded();
                return noSignalTextColor;
            }
        }

        private static void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }

            // With no database there is nothing to read yet. The built-in defaults are returned,
            // and the load is retried on the next property access.
            GameDatabase database = GameDatabase.Instance;
            if (database == null)
            {
                return;
            }

            // Nodes are applied in order, and each key passes the current value as its fallback,
            // so a later node overrides only the keys it sets. For example, a first node with
            // gameAudioLevel = -3 and a second node with only noSignalText leaves the level at -3.
            foreach (ConfigNode node in database.GetConfigNodes("CHATTERBOX_SETTINGS"))
            {
                gameAudioLevel = ParseFloat(node, "gameAudioLevel", gameAudioLevel, -10f, 10f);
                actionTransitionLevel = ParseFloat(node, "actionTransitionLevel", actionTransitionLevel, -10f, 10f);
                initialLineAudioDelay = ParseFloat(node, "initialLineAudioDelay", initialLineAudioDelay, 0f, 10f);
                sceneAudioFadeDuration = ParseFloat(node, "sceneAudioFadeDuration", sceneAudioFadeDuration, 0f, 10f);
                gameAudioFadeDuration = ParseFloat(node, "gameAudioFadeDuration", gameAudioFadeDuration, 0f, 10f);
                playActionTransitionOnOpen = ParseBool(node, "playActionTransitionOnOpen", playActionTransitionOnOpen);
                playActionTransitionOnSwap = ParseBool(node, "playActionTransitionOnSwap", playActionTransitionOnSwap);
                actionTransitionAudio = ParseString(node, "actionTransitionAudio", actionTransitionAudio);
                defaultTextColor = ParseColor(node, "defaultTextColor", defaultTextColor);
                noSignalText = ParseString(node, "noSignalText", noSignalText);
                noSignalTextColor = ParseColor(node, "noSignalTextColor", noSignalTextColor);
            }

            loaded = true;
        }

        /// <summary>
        /// Parses with the invariant culture, so a decimal point is required and "0,5" is rejected
        /// with a warning. Out-of-range numbers are clamped rather than rejected: gameAudioLevel =
        /// -20 gives -10.
        /// </summary>
        private static float ParseFloat(ConfigNode node, string key, float fallback, float min, float max)
        {
            string value = node.GetValue(key);
            if (string.IsNullOrEmpty(value))
            {
                return fallback;
            }

            if (!float.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float parsed))
            {
                Debug.LogWarning(
                    $"[ChatterBox] Invalid {key} value '{value}' in CHATTERBOX_SETTINGS. Using {fallback.ToString(CultureInfo.InvariantCulture)}.");
                return fallback;
            }

            return Mathf.Clamp(parsed, min, max);
        }

        /// <summary>
        /// ConfigNode.ParseColor does the conversion. Any exception it throws is caught, and the
        /// fallback colour is returned with a warning.
        /// </summary>
        private static Color ParseColor(ConfigNode node, string key, Color fallback)
        {
            string value = node.GetValue(key);
            if (string.IsNullOrEmpty(value))
            {
                return fallback;
            }

            try
            {
                return ConfigNode.ParseColor(value);
            }
            catch
            {
                Debug.LogWarning(
                    $"[ChatterBox] Invalid {key} value '{value}' in CHATTERBOX_SETTINGS. Using fallback color.");
                return fallback;
            }
        }

        private static bool ParseBool(ConfigNode node, string key, bool fallback)
        {
            string value = node.GetValue(key);
            if (string.IsNullOrEmpty(value))
            {
                return fallback;
            }

            // bool.TryParse accepts only "true" or "false", in any letter case. Values such as
            // "yes" or "1" log a warning and keep the fallback.
            if (!bool.TryParse(value, out bool parsed))
            {
                Debug.LogWarning(
                    $"[ChatterBox] Invalid {key} value '{value}' in CHATTERBOX_SETTINGS. Using {fallback}.");
                return fallback;
            }

            return parsed;
        }

        /// <summary>
        /// A present value is trimmed, so a value made only of whitespace yields an empty string
        /// rather than the fallback.
        /// </summary>
        private static string ParseString(ConfigNode node, string key, string fallback)
        {
            string value = node.GetValue(key);
            if (!string.IsNullOrEmpty(value))
            {
                return value.Trim();
            }

            return fallback;
        }
    }
}
