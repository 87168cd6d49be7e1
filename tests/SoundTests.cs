/*
 * Drives contract popups frame by frame to check their audio: a looping scene clip, one clip per
 * line, ducking of other game sound, and the Action presentation's transition sound. Lines holds
 * three lines for speakers A and B; the first two have clips and the last is silent. Each test
 * starts from Engine.Reset, so clips, log and drawn items don't carry over.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ChatterBox.Tests
{
    public class SoundTests
    {
        private const string Lines = Engine.Speakers + @"
            LINE
            {
                speaker = A
                text = Listen.
                audio = Sounds/one
            }
            LINE
            {
                speaker = B
                text = Copy.
                audio = Sounds/two
            }
            LINE
            {
                speaker = A
                text = Over.
            }";

        public SoundTests()
        {
            Engine.Reset();
        }

        [Fact]
        public void ScenePlaysLoopingLinesPlayInTurnAndTheGameIsDimmed()
        {
            AudioClip scene = Engine.Clip("Sounds/scene", 3f);
            AudioClip one = Engine.Clip("Sounds/one", 5f);
            AudioClip two = Engine.Clip("Sounds/two", 5f);
            AudioSource engineSound = new GameObject("Engine").AddComponent<AudioSource>();
            engineSound.clip = Engine.Clip("Sounds/engine", 1f);
            engineSound.volume = 0.8f;
            engineSound.loop = true;
            engineSound.Play();

            // The levels are decibels. A lineLevel of -3 gives 10^(-3/20) ≈ 0.708 for line clips,
            // and a sceneLevel of -6 gives 10^(-6/20) ≈ 0.501 for the scene. After 0.1 s the scene
            // is still fading in and the first line's clip has not started.
            Engine.Contract(Engine.Cfg("sceneAudio = Sounds/scene\nsceneLevel = -6\nlineLevel = -3\n" + Lines)).Accept();
            FrameDriver.Run(0.1f);
            AudioSource sceneSource = FrameDriver.Playing.Single(s => s.clip == scene);
            Assert.InRange(sceneSource.volume, 0.001f, 0.1f);
            Assert.False(Engine.Playing(one));

            FrameDriver.Wait(0.8f);
            Assert.True(Engine.Playing(one));
            Assert.Equal(0.708f, FrameDriver.Playing.Single(s => s.clip == one).volume, 3);
            // Other playing sources are cut to 0.562 of their volume while a line speaks. They get
            // their 0.8 back once the popup closes and the scene has stopped.
            Assert.Equal(0.8f * 0.562f, engineSound.volume, 3);
            FrameDriver.Wait(1f);
            Assert.Equal(0.501f, sceneSource.volume, 3);
            Assert.True(sceneSource.isPlaying);

            // Next takes two frames before the old clip stops and the new one starts. The third,
            // silent line leaves no line clip playing.
            FrameDriver.Press("Next");
            FrameDriver.Run();
            FrameDriver.Run();
            Assert.False(Engine.Playing(one));
            Assert.True(Engine.Playing(two));

            FrameDriver.Press("Next");
            FrameDriver.Run();
            FrameDriver.Run();
            Assert.False(Engine.Playing(two));
            FrameDriver.Press("Close");
            FrameDriver.Run();
            FrameDriver.Wait(2f);
            Assert.False(Engine.Playing(scene));
            Assert.Equal(0.8f, engineSound.volume, 3);
        }

        [Fact]
        public void AClipThatCantBeFoundLogsOneWarningAndPlaysNothing()
        {
            Engine.Contract(Engine.Cfg("sceneAudio = Sounds/none\n" + Lines.Replace("Sounds/one", "Sounds/lost"))).Accept();
            FrameDriver.Wait(1f);

            Assert.Empty(FrameDriver.Playing);
            // A full second of frames still leaves exactly one warning per missing path, so the
            // warning is not repeated frame after frame.
            Assert.Single(FrameDriver.Log, l => l.Contains("Sounds/none"));
            Assert.Single(FrameDriver.Log, l => l.Contains("Sounds/lost"));
        }

        /// <summary>
        /// With default settings the transition sound plays on open and again on the swap, giving
        /// 2; turning both settings off gives 0. The count samples the sound once after the first
        /// frame and once 0.2 s into the swap.
        /// </summary>
        [Theory]
        [InlineData("", 2)]
        [InlineData("CHATTERBOX_SETTINGS\n{\nplayActionTransitionOnOpen = false\nplayActionTransitionOnSwap = false\n}", 0)]
        public void ActionSwapsTheSpeakerWithItsTransitionSound(string settings, int sounds)
        {
            Engine.Reset(settings);
            AudioClip transition = Engine.Clip("ChatterBox/Audio/static", 0.5f);
            Engine.Contract(Engine.Cfg("presentation = Action\n" + Lines)).Accept();
            FrameDriver.Run();
            int played = Engine.Playing(transition) ? 1 : 0;
            Assert.Equal(1f, Time.timeScale);
            // Action leaves the game running and shows only the first speaker's portrait and line.
            Assert.Equal(1272f, Engine.Drawn("Box").Single().Rect.x, 2);
            Assert.Equal(new[] { "gene" }, Engine.Drawn("Texture").Select(d => d.Texture.name));
            Assert.Contains("Gene", Engine.Texts("Label"));
            Assert.DoesNotContain("Copy.", Engine.Texts("Label"));

            FrameDriver.Wait(1f);
            FrameDriver.Press("Next");
            FrameDriver.Run();
            FrameDriver.Run(0.2f);
            played += Engine.Playing(transition) ? 1 : 0;
            // Halfway through the swap both speakers and both lines show, fading.
            Assert.Equal(2, Engine.Drawn("Texture").Count);
            Drawn outgoing = Engine.Drawn("Label").Single(d => d.Text == "Listen.");
            Drawn incoming = Engine.Drawn("Label").Single(d => d.Text == "Copy.");
            Assert.InRange(outgoing.Color.a, 0.2f, 0.8f);
            Assert.InRange(incoming.Color.a, 0.2f, 0.8f);

            // Once the swap has run out, only one portrait remains and Valentina Kerman is named.
            // Copy. is fully opaque and Listen. is gone.
            FrameDriver.Wait(0.5f);
            Assert.Single(Engine.Drawn("Texture"));
            Assert.Contains("Valentina Kerman", Engine.Texts("Label"));
            Assert.Equal(1f, Engine.Drawn("Label").Single(d => d.Text == "Copy.").Color.a);
            Assert.DoesNotContain("Listen.", Engine.Texts("Label"));
            Assert.Equal(sounds, played);
        }
    }
}
