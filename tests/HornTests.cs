/*
 * Checks the horn sound settings: the preview buttons play the chosen clips one at a time, and
 * HornVolumePercent sets either the preview source's volume or an exposed mixer parameter.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace EvdaRen.Tests
{
    public class HornTests : World
    {
        [Fact]
        public void PreviewButtonsPlayTheChosenSoundsOneAtATime()
        {
            Run("join Astrid", "set HornSound Fart Echo", "set EndSound Viking War Horn 2");
            // The setting name Fart Echo resolves to the clip valheim_echo_loud_fart.
            Assert.Contains("[sound] Peldevik horn preview: valheim_echo_loud_fart, volume 1, 2D", Run("press PreviewSound Play Preview"));
            string end = Run("press PreviewSound Preview End Sound", "show");
            Assert.Contains("sound Peldevik horn preview: viking-war-horn_2", end);
            // Only the output after the show command is checked, so the earlier play line does not
            // count and the first preview must have stopped.
            Assert.DoesNotContain("loud_fart", end.Substring(end.IndexOf("> show")));
            Assert.DoesNotContain("sound Peldevik", Run("press PreviewSound Stop Preview", "show"));
        }

        [Fact]
        public void VolumeGoesToTheExposedMixerElseToTheSourceAndZeroMutes()
        {
            Run("join Astrid", "press PreviewSound Play Preview");
            AudioSource horn = Engine.SceneObjects.Single(o => o.name == "Peldevik horn preview").GetComponent<AudioSource>();
            Run("set HornVolumePercent 50");
            // 50 % maps straight to a source volume of 0.5.
            Assert.Equal(0.5f, horn.volume);
            Run("set HornVolumePercent 0");
            Assert.Equal(0f, horn.volume);
            // the placeholder horn has no mixer: one with the parameter exposed, as the game's horn may carry
            FieldInfo field = typeof(HornSoundSettings).GetField("hornMixer", BindingFlags.NonPublic | BindingFlags.Static);
            var mixer = new AudioMixer("HornVolume");
            field.SetValue(null, mixer);
            try
            {
                Run("set HornVolumePercent 200");
                Assert.True(mixer.GetFloat("HornVolume", out float decibels));
                // 200 % gives 20 × log10(2) ≈ 6.02 dB on the mixer, while the source stays at 1.
                Assert.Equal(6.02f, decibels, 2);
                Assert.Equal(1f, horn.volume);
                Run("set HornVolumePercent 0");
                Assert.True(mixer.GetFloat("HornVolume", out decibels));
                // 0 % drives the mixer down to -80 dB and the source to 0.
                Assert.Equal((-80f, 0f), (decibels, horn.volume));
            }
            finally { field.SetValue(null, null); }
        }
    }
}
