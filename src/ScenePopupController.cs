/*
 * Shows contract popups one after another from a single host object. Enqueue creates that host
 * with three audio sources on first use and adds the popup to a first-in, first-out queue; Update
 * opens the next popup only while none is open, then drives the audio fades, portrait ticks,
 * speaker swaps and line audio; OnGUI draws the open popup and moves it on through Next and Close.
 * All state of the open popup lives in one ScenePopupRuntime that Update and OnGUI share, and its
 * being null between popups is what lets the queue advance.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ChatterBox
{
    /// <summary>
    /// Shows queued popups one at a time as a Dialogue window or an Action transmission, and plays
    /// their scene, line and transition audio.
    /// </summary>
    internal sealed class ScenePopupController : MonoBehaviour
    {
        /// <summary>
        /// Width per unit of height for a Dialogue popup with no usable aspect.
        /// </summary>
        private const float DialogueAspect = 16f / 9f;
        /// <summary>
        /// An Action popup's default shape is three times as wide as it is high.
        /// </summary>
        private const float ActionAspect = 3f;
        /// <summary>
        /// An Action window is 0.4 of the height a Dialogue window of the same scale gets, before
        /// the aspect sets its width.
        /// </summary>
        private const float ActionHeight = 0.4f;
        /// <summary>
        /// Seconds of unscaled time an Action speaker swap takes to cross-fade.
        /// </summary>
        private const float TransitionDuration = 0.5f;
        /// <summary>
        /// Multiplies an inactive speaker's colour channels; alpha is left alone.
        /// </summary>
        private const float DimmedShade = 0.4f;

        private static ScenePopupController instance;

        private readonly Queue<ScenePopupDefinition> queue = new Queue<ScenePopupDefinition>();
        /// <summary>
        /// Each game audio source's volume from when dimming first saw it, so every frame scales
        /// from that value instead of from an already lowered one.
        /// </summary>
        private readonly Dictionary<AudioSource, float> gameVolumes = new Dictionary<AudioSource, float>();
        /// <summary>
        /// The open popup, or null when none is showing.
        /// </summary>
        private ScenePopupRuntime runtime;
        private AudioSource sceneSource;
        private AudioSource lineSource;
        private AudioSource transitionSource;
        /// <summary>
        /// Linear volume of the current scene clip before the fade multiplies it.
        /// </summary>
        private float sceneVolume;
        /// <summary>
        /// Share from 0 to 1 of the scene volume reached; it rises while a popup is open and falls
        /// once none is.
        /// </summary>
        private float sceneFade;
        /// <summary>
        /// Share from 0 to 1 of the game-audio dimming applied.
        /// </summary>
        private float gameAudioFade;
        /// <summary>
        /// The time scale Close restores when Open paused the game.
        /// </summary>
        private float previousTimeScale = 1f;

        public static float InitialLineAudioDelay
        {
            get { return ChatterBoxSettings.InitialLineAudioDelay; }
        }

        /// <summary>
        /// The popup opens on the next frame, or when the one before it closes.
        /// </summary>
        public static void Enqueue(ScenePopupDefinition definition)
        {
            // Created by the first call and reused by every later one.
            if (instance == null)
            {
                GameObject host = new GameObject("ChatterBox");
                instance = host.AddComponent<ScenePopupController>();
                instance.sceneSource = host.AddComponent<AudioSource>();
                // Only the scene clip loops; line and transition clips play once.
                instance.sceneSource.loop = true;
                instance.lineSource = host.AddComponent<AudioSource>();
                instance.transitionSource = host.AddComponent<AudioSource>();
            }

            instance.queue.Enqueue(definition);
        }

        private void Update()
        {
            // When OnGUI closes a popup and another is queued, this opens it on the next frame and
            // Open stops the old scene clip at once, so the scene audio fades out only after the
            // last popup.
            if (runtime == null && queue.Count > 0)
            {
                Open(queue.Dequeue());
            }

            // Fades run in unscaled time, so a paused game does not hold them.
            float step = Time.unscaledDeltaTime;
            // The fade moves by frame time over the fade duration: with a 2 s duration a 0.1 s
            // frame moves it by 0.05.
            sceneFade = Mathf.Clamp01(sceneFade + (runtime != null ? step : -step) / ChatterBoxSettings.SceneAudioFadeDuration);
            // This overrides, from the first frame on, the volume Play set in Open.
            sceneSource.volume = sceneFade * sceneVolume;
            // Stop runs on every frame the fade sits at zero, so the looping clip ends as soon as
            // it is silent.
            if (sceneFade <= 0f)
            {
                sceneSource.Stop();
            }

            // Runs also with no popup open, so the dimming can wind back down.
            FadeGameAudio(step);
            if (runtime == null)
            {
                return;
            }

            if (runtime.PortraitA != null)
            {
                runtime.PortraitA.Tick();
            }

            if (runtime.PortraitB != null)
            {
                runtime.PortraitB.Tick();
            }

            // When the swap has run its time, the outgoing speaker is set to the incoming one and
            // OnGUI stops drawing the cross-fade.
            if (runtime.TransitionActive && Time.unscaledTime - runtime.TransitionStartedAt >= TransitionDuration)
            {
                runtime.TransitionActive = false;
                runtime.TransitionFromSpeaker = runtime.TransitionToSpeaker;
            }

            PlayLineAudio();
        }

        private void Open(ScenePopupDefinition definition)
        {
            runtime = new ScenePopupRuntime(definition);
            // Only a running game is paused; if the time scale is already 0, Paused stays false
            // and Close leaves the time scale alone.
            if (definition.PauseGame && Time.timeScale > 0f)
            {
                previousTimeScale = Time.timeScale;
                Time.timeScale = 0f;
                runtime.Paused = true;
            }

            // Stopping the clip and zeroing the fade make a popup opened straight after another
            // start its scene clip from silence.
            sceneSource.Stop();
            sceneFade = 0f;
            // Update sets the scene volume each frame as it fades.
            sceneVolume = Volume(definition.SceneAudioLevel);
            Play(sceneSource, definition.SceneAudio, definition.SceneAudioLevel);

            // The opening transition sound belongs to Action popups, and only when the setting
            // allows it.
            if (definition.Presentation == ScenePresentationMode.Action && ChatterBoxSettings.PlayActionTransitionOnOpen)
            {
                PlayTransitionAudio();
            }
        }

        private void Next()
        {
            List<LineConfig> lines = runtime.Definition.Lines;
            SceneSpeaker from = lines[runtime.CurrentIndex].Speaker;
            // OnGUI calls Next only while CurrentIndex is below the last index, so the advanced
            // index is always a valid line.
            runtime.CurrentIndex++;
            SceneSpeaker to = lines[runtime.CurrentIndex].Speaker;
            // A swap starts only in Action mode and only when the speaker changes; two lines in a
            // row by the same speaker just replace the text.
            if (runtime.Definition.Presentation == ScenePresentationMode.Action && from != to)
            {
                runtime.TransitionActive = true;
                runtime.TransitionStartedAt = Time.unscaledTime;
                runtime.TransitionFromSpeaker = from;
                runtime.TransitionToSpeaker = to;
                if (ChatterBoxSettings.PlayActionTransitionOnSwap)
                {
                    PlayTransitionAudio();
                }
            }
        }

        /// <summary>
        /// The scene audio and the game's sounds fade back in Update after the popup is gone.
        /// </summary>
        private void Close()
        {
            // Paused is true only when Open set the time scale to 0.
            if (runtime.Paused)
            {
                Time.timeScale = previousTimeScale;
            }

            // Only the line clip is cut here; the transition clip plays on.
            lineSource.Stop();
            runtime.Dispose();
            runtime = null;
        }

        /// <summary>
        /// A line's clip starts when the line becomes current; the first line's waits until
        /// FirstLineAudioReadyAt.
        /// </summary>
        private void PlayLineAudio()
        {
            // Each line's clip starts once; LastActivatedLineIndex records which index already had
            // its turn.
            if (runtime.LastActivatedLineIndex == runtime.CurrentIndex)
            {
                return;
            }

            // If the reader moves on before the first-line delay ends, the clip that then plays is
            // the current line's, and the skipped line's clip never plays.
            if (runtime.FirstLineAudioPending)
            {
                if (Time.unscaledTime < runtime.FirstLineAudioReadyAt)
                {
                    return;
                }

                runtime.FirstLineAudioPending = false;
            }

            runtime.LastActivatedLineIndex = runtime.CurrentIndex;
            // The previous line's clip is cut so two lines never play over each other.
            lineSource.Stop();
            Play(lineSource, runtime.Definition.Lines[runtime.CurrentIndex].Audio, runtime.Definition.LineAudioLevel);
        }

        private void PlayTransitionAudio()
        {
            Play(transitionSource, ChatterBoxSettings.ActionTransitionAudio, ChatterBoxSettings.ActionTransitionLevel);
        }

        /// <summary>
        /// Lowers every other audio source by GameAudioLevel while a popup that dims the game is
        /// open, and brings each back to the volume it had when the dimming began.
        /// </summary>
        private void FadeGameAudio(float step)
        {
            bool dim = runtime != null && runtime.Definition.DimGameAudio;
            gameAudioFade = Mathf.Clamp01(gameAudioFade + (dim ? step : -step) / ChatterBoxSettings.GameAudioFadeDuration);
            // With nothing dimmed and nothing recorded, this skips the scene-wide search for audio
            // sources.
            if (gameAudioFade <= 0f && gameVolumes.Count == 0)
            {
                return;
            }

            // A straight blend between full volume and the dimmed level: at GameAudioLevel -20 dB
            // Volume gives 0.1, and at gameAudioFade 0.5 the factor is 1 + (0.1 - 1) * 0.5 = 0.55.
            float factor = 1f + (Volume(ChatterBoxSettings.GameAudioLevel) - 1f) * gameAudioFade;
            foreach (AudioSource source in FindObjectsOfType<AudioSource>())
            {
                // The popup's own three sources are never dimmed.
                if (source == sceneSource || source == lineSource || source == transitionSource)
                {
                    continue;
                }

                // A source first seen mid-fade, such as one created after dimming began, is
                // recorded at its volume then and scaled from that.
                if (!gameVolumes.ContainsKey(source))
                {
                    gameVolumes[source] = source.volume;
                }

                source.volume = gameVolumes[source] * factor;
            }

            // At 0 the factor was 1, so this frame has just put every recorded source back at its
            // recorded volume and the record can be dropped.
            if (gameAudioFade <= 0f)
            {
                gameVolumes.Clear();
            }
        }

        private void OnGUI()
        {
            if (runtime == null)
            {
                return;
            }

            ScenePopupDefinition definition = runtime.Definition;
            bool action = definition.Presentation == ScenePresentationMode.Action;
            Rect window = WindowRect(definition, action);
            GUI.Box(window, string.Empty);

            // Every size is a share of the window's height, so the layout scales with it: a 400
            // pixel Dialogue window has a 16 pixel pad, a 28 pixel name row and a 36 pixel button
            // row.
            float pad = window.height * 0.04f;
            float nameHeight = window.height * (action ? 0.14f : 0.07f);
            float buttonHeight = window.height * (action ? 0.2f : 0.09f);
            float top = window.y + pad;
            LineConfig line = definition.Lines[runtime.CurrentIndex];

            if (action)
            {
                // The portrait square fills the height left after both pads and the name row under
                // it: a 400 pixel Action window gives 400 - 32 - 56 = 312.
                float size = window.height - (2f * pad) - nameHeight;
                Rect portrait = new Rect(window.x + pad, top, size, size);
                Rect text = new Rect(portrait.x + size + pad, top, window.width - size - (3f * pad), window.height - buttonHeight - (3f * pad));
                float progress = 1f;
                // Only Next starts a swap, right after moving the index on by one, so during a
                // swap the outgoing line is the one at CurrentIndex - 1.
                if (runtime.TransitionActive)
                {
                    // The outgoing speaker and line fade out while the incoming ones fade in.
                    progress = Mathf.Clamp01((Time.unscaledTime - runtime.TransitionStartedAt) / TransitionDuration);
                    DrawPortrait(portrait, runtime.TransitionFromSpeaker, 1f - progress, false, nameHeight);
                    DrawLine(text, Layout(definition, definition.Lines[runtime.CurrentIndex - 1], text.width, 1f - progress));
                }

                DrawPortrait(portrait, line.Speaker, progress, false, nameHeight);
                DrawLine(text, Layout(definition, line, text.width, progress));
            }
            else
            {
                // Without a title the portraits and text move up into the title row.
                if (!string.IsNullOrEmpty(definition.Title))
                {
                    Label(new Rect(window.x + pad, top, window.width - (2f * pad), nameHeight), definition.Title, definition.TitleColor, 1f, TextAnchor.UpperCenter);
                    top += nameHeight;
                }

                // Both portraits share one size, half the height or a quarter of the width,
                // whichever is smaller, leaving room for the text between them.
                float size = Mathf.Min(window.height * 0.5f, window.width * 0.25f);
                // Both speakers stay visible in Dialogue mode; the one not speaking is shaded only
                // when DimInactiveSpeaker is set.
                DrawPortrait(new Rect(window.x + pad, top, size, size), SceneSpeaker.A, 1f, definition.DimInactiveSpeaker && line.Speaker != SceneSpeaker.A, nameHeight);
                DrawPortrait(new Rect(window.x + window.width - pad - size, top, size, size), SceneSpeaker.B, 1f, definition.DimInactiveSpeaker && line.Speaker != SceneSpeaker.B, nameHeight);
                Rect text = new Rect(window.x + size + (2f * pad), top, window.width - (2f * size) - (4f * pad), window.y + window.height - top - buttonHeight - (2f * pad));
                DrawLine(text, Layout(definition, line, text.width, 1f));
            }

            float buttonWidth = window.width * 0.2f;
            Rect button = new Rect(window.x + window.width - pad - buttonWidth, window.y + window.height - pad - buttonHeight, buttonWidth, buttonHeight);
            // The last line shows the close button in place of next; a one-line popup shows close
            // at once.
            if (runtime.CurrentIndex < definition.Lines.Count - 1)
            {
                if (GUI.Button(button, definition.NextButtonText))
                {
                    Next();
                }
            }
            else if (GUI.Button(button, definition.CloseButtonText))
            {
                Close();
            }
        }

        /// <summary>
        /// A rendered instructor is drawn with the instructors' portrait material. The name is
        /// written below the portrait in the character's colour.
        /// </summary>
        private void DrawPortrait(Rect rect, SceneSpeaker speaker, float alpha, bool dimmed, float nameHeight)
        {
            // With no portrait for this speaker nothing is drawn for it, name included.
            InstructorPortrait portrait = speaker == SceneSpeaker.A ? runtime.PortraitA : runtime.PortraitB;
            CharacterConfig character = speaker == SceneSpeaker.A ? runtime.Definition.CharacterA : runtime.Definition.CharacterB;
            if (portrait == null)
            {
                return;
            }

            float shade = dimmed ? DimmedShade : 1f;
            // GUI.color tints the texture draw: shade scales the colour channels and alpha gives
            // the cross-fade.
            GUI.color = new Color(shade, shade, shade, alpha);
            Texture texture = portrait.Texture;
            Material material = InstructorPortrait.PortraitMaterial;
            if (texture is RenderTexture && material != null)
            {
                Graphics.DrawTexture(rect, texture, material);
            }
            else
            {
                GUI.DrawTexture(rect, texture);
            }

            // Reset before the labels, which carry their own colour and alpha in their style, so
            // they are not tinted twice.
            GUI.color = Color.white;
            if (portrait.IsSignalLost)
            {
                Label(rect, ChatterBoxSettings.NoSignalText, ChatterBoxSettings.NoSignalTextColor, alpha, TextAnchor.MiddleCenter);
            }

            Label(new Rect(rect.x, rect.y + rect.height, rect.width, nameHeight), portrait.DisplayName, character.Color, alpha, TextAnchor.UpperCenter);
        }

        /// <summary>
        /// Auto justification puts speaker A's lines on the left and speaker B's on the right.
        /// </summary>
        private static RenderedLine Layout(ScenePopupDefinition definition, LineConfig line, float width, float alpha)
        {
            LineJustify justify = line.Justify;
            if (justify == LineJustify.Auto)
            {
                justify = line.Speaker == SceneSpeaker.A ? LineJustify.Left : LineJustify.Right;
            }

            // Height is measured with a word-wrapping style at the text width, the same wrapping
            // Label draws with, so DrawLine can centre the wrapped block.
            return new RenderedLine
            {
                Speaker = line.Speaker,
                Text = line.Text,
                Width = width,
                Height = new GUIStyle { wordWrap = true }.CalcHeight(new GUIContent(line.Text), width),
                Color = line.TextColor ?? definition.DefaultTextColor,
                Alpha = alpha,
                Justify = justify,
            };
        }

        /// <summary>
        /// A line shorter than the text area is centred in it vertically.
        /// </summary>
        private static void DrawLine(Rect area, RenderedLine line)
        {
            // Left and Center map directly and every other value draws to the right; Layout has
            // already turned Auto into Left or Right.
            TextAnchor anchor = line.Justify == LineJustify.Left ? TextAnchor.UpperLeft
                : line.Justify == LineJustify.Center ? TextAnchor.UpperCenter
                : TextAnchor.UpperRight;
            // A 200 pixel area and an 80 pixel line start the text 60 pixels down; a line taller
            // than the area is not moved up but starts at the top and runs past the bottom.
            float y = area.y + Mathf.Max(0f, (area.height - line.Height) / 2f);
            Label(new Rect(area.x, y, line.Width, line.Height), line.Text, line.Color, line.Alpha, anchor);
        }

        private static void Label(Rect rect, string text, Color color, float alpha, TextAnchor alignment)
        {
            GUIStyle style = new GUIStyle { alignment = alignment, wordWrap = true };
            // alpha scales the colour's own alpha, so a colour with alpha 0.5 at a fade of 0.5
            // draws at 0.25.
            style.normal.textColor = new Color(color.r, color.g, color.b, color.a * alpha);
            GUI.Label(rect, text, style);
        }

        /// <summary>
        /// Scale is a fraction of the screen's height and the aspect gives the width. The anchor's
        /// place in SceneAnchor gives its column (index % 3) and row (index / 3).
        /// </summary>
        private static Rect WindowRect(ScenePopupDefinition definition, bool action)
        {
            float screenWidth = Screen.width;
            float screenHeight = Screen.height;
            // On a 1920 by 1080 screen at scale 0.5, a Dialogue window is 540 high and 540 * 16/9
            // = 960 wide; an Action window is 216 high and 648 wide.
            float height = definition.Scale * screenHeight * (action ? ActionHeight : 1f);
            float width = height * ParseAspect(definition.Aspect, action ? ActionAspect : DialogueAspect);
            if (definition.ClampTo == ClampToMode.Aspect)
            {
                // Both sides shrink by one factor, never above 1, so the shape is kept: a 2400 by
                // 900 window on a 1920 by 1080 screen becomes 1920 by 720.
                float shrink = Mathf.Min(1f, Mathf.Min(screenWidth / width, screenHeight / height));
                width *= shrink;
                height *= shrink;
            }
            else
            {
                // Each side is cut to the screen on its own, which can change the shape.
                width = Mathf.Min(width, screenWidth);
                height = Mathf.Min(height, screenHeight);
            }

            // Column 0, 1 or 2 puts the window at the left edge, centre or right edge, and row 0,
            // 1 or 2 at the top, middle or bottom: anchor index 4 is column 1, row 1, which places
            // the 960 by 540 window at 480, 270.
            int column = (int)definition.Anchor % 3;
            int row = (int)definition.Anchor / 3;
            // Offsets are fractions of the screen added after anchoring: OffsetH 0.1 on a 1920
            // pixel wide screen moves the window 192 pixels right.
            float x = ((screenWidth - width) * column / 2f) + (definition.OffsetH * screenWidth);
            float y = ((screenHeight - height) * row / 2f) + (definition.OffsetV * screenHeight);
            // After the size clamps the window is never larger than the screen, so this range is
            // never empty and the window always ends up fully on screen.
            return new Rect(Mathf.Clamp(x, 0f, screenWidth - width), Mathf.Clamp(y, 0f, screenHeight - height), width, height);
        }

        /// <summary>
        /// "W:H" or a plain number; anything else gives the fallback.
        /// </summary>
        private static float ParseAspect(string aspect, float fallback)
        {
            if (string.IsNullOrEmpty(aspect))
            {
                return fallback;
            }

            string[] parts = aspect.Split(':');
            float width;
            float height = 1f;
            // "16:9" gives about 1.78 and "2.5" gives 2.5 with the height left at 1; "16:0",
            // "4:3:1" and text that is not a number give the fallback, and the decimal mark is
            // always a dot.
            bool parsed = float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out width)
                && (parts.Length == 1 || (parts.Length == 2 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out height)));
            return parsed && width > 0f && height > 0f ? width / height : fallback;
        }

        /// <summary>
        /// A missing path plays nothing; a path that GameDatabase doesn't hold also logs a warning.
        /// </summary>
        private static void Play(AudioSource source, string path, float decibels)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // With no GameDatabase instance the clip counts as missing and the warning is logged.
            AudioClip clip = GameDatabase.Instance != null ? GameDatabase.Instance.GetAudioClip(path) : null;
            if (clip == null)
            {
                Debug.LogWarning(string.Format("[ChatterBox] Could not find audio clip '{0}'.", path));
                return;
            }

            source.clip = clip;
            // The volume is set anew on each play, so one source can serve clips of different
            // levels.
            source.volume = Volume(decibels);
            source.Play();
        }

        /// <summary>
        /// Levels are decibels: 0 dB is full volume and -6 dB about half.
        /// </summary>
        private static float Volume(float decibels)
        {
            // -20 dB gives 10^-1 = 0.1 and 0 dB gives 1; positive levels give more than 1.
            return Mathf.Pow(10f, decibels / 20f);
        }
    }
}
