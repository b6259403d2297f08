/*
 * Race horns are played by display name at a configurable volume percentage. Initialize binds the
 * config entries. Load fills the clip table from an asset bundle and takes a template AudioSource,
 * and its mixer, from the horn prefab. Play creates a one-shot object for each sound and records
 * the source with its base volume, and ApplyVolume scales every recorded source either through a
 * mixer parameter or by scaling the source's volume. Preview buttons in the config UI play sounds
 * locally, and StopRaceSounds removes every tracked sound except the current preview.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace EvdaRen
{
    internal static class HornSoundSettings
    {
        internal static ConfigEntry<string> SelectedSound, SelectedEndSound;
        private static ConfigEntry<float> HornVolumePercent;
        /// <summary>
        /// Clips are keyed by the same names as the accepted config values; a name with no loaded
        /// clip makes Play silent and Duration return 0.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Each source is stored with its unscaled base volume, so calling ApplyVolume again
        /// recomputes from the base instead of compounding.
        /// </summary>
        private static readonly Dictionary<AudioSource, float> activeSources = new Dictionary<AudioSource, float>();
        private static AudioSource preview, template;
        private static UnityEngine.Audio.AudioMixer hornMixer;

        internal static void Initialize(ConfigFile config)
        {
            SelectedSound = config.Bind("Race Horn", "HornSound", "Viking War Horn 1",
                new ConfigDescription("Sound played before the race countdown. Synced from the server.",
                    new AcceptableValueList<string>("Fart Echo", "Viking War Horn 1", "Viking War Horn 2", "Viking War Horn 3"),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SelectedEndSound = config.Bind("Race Horn", "EndSound", "Viking War Horn 3",
                new ConfigDescription("Sound played automatically when the final registered racer finishes. Synced from the server.",
                    new AcceptableValueList<string>("Fart Echo", "Viking War Horn 1", "Viking War Horn 2", "Viking War Horn 3"),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HornVolumePercent = config.Bind("Race Horn", "HornVolumePercent", 100f,
                new ConfigDescription("Horn volume percentage for race playback and local previews. 0 = muted, 100 = original, 200 = double gain. High values may distort. Synced from the server.",
                    new AcceptableValueRange<float>(0f, 300f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HornVolumePercent.SettingChanged += (sender, args) => ApplyVolume();
            // The return value is not kept; the entry exists to place the preview button row
            // through its drawer.
            config.Bind("Race Horn", "PreviewSound", false, new ConfigDescription(
                "Preview the selected sound locally without starting a race.", null,
                new ConfigurationManagerAttributes { CustomDrawer = DrawPreview }));
        }

        internal static void Load(AssetBundle bundle)
        {
            clips["Fart Echo"] = bundle.LoadAsset<AudioClip>("valheim_echo_loud_fart");
            clips["Viking War Horn 1"] = bundle.LoadAsset<AudioClip>("assets/imperium events/horn/materials/viking-war-horn_1.ogg");
            clips["Viking War Horn 2"] = bundle.LoadAsset<AudioClip>("assets/imperium events/horn/materials/viking-war-horn_2.ogg");
            clips["Viking War Horn 3"] = bundle.LoadAsset<AudioClip>("assets/imperium events/horn/materials/viking-war-horn_3.ogg");
            var prefab = bundle.LoadAsset<GameObject>("M_EM_Horn");
            if (prefab != null)
            {
                template = prefab.GetComponent<AudioSource>();
                if (template != null && template.outputAudioMixerGroup != null)
                    hornMixer = template.outputAudioMixerGroup.audioMixer;
                // When the horn prefab has a ZSFX with clips, its first clip replaces the one
                // loaded by name for Fart Echo.
                var sfx = prefab.GetComponent<ZSFX>();
                if (sfx != null && sfx.m_audioClips != null && sfx.m_audioClips.Length != 0)
                    clips["Fart Echo"] = sfx.m_audioClips[0];
            }
        }

        internal static float Duration(string selection)
        {
            AudioClip clip;
            return clips.TryGetValue(selection, out clip) && clip != null ? clip.length : 0f;
        }

        internal static void Play(string selection, Vector3 position, bool localPreview = false, bool global = false)
        {
            AudioClip clip;
            if (!clips.TryGetValue(selection, out clip) || clip == null) return;
            var go = new GameObject(localPreview ? "Peldevik horn preview" : "Peldevik race horn sound");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = false; source.pitch = 1f;
            // Previews and global horns play as 2D sounds, and any other horn plays in 3D at the
            // given position.
            source.spatialBlend = localPreview || global ? 0f : 1f;
            if (template != null)
            {
                source.outputAudioMixerGroup = template.outputAudioMixerGroup;
                source.volume = template.volume; source.minDistance = template.minDistance;
                source.maxDistance = template.maxDistance; source.rolloffMode = template.rolloffMode;
            }
            // The base volume comes from the template, or the AudioSource default when there is no
            // template, and is recorded before ApplyVolume scales it.
            activeSources[source] = source.volume;
            ApplyVolume();
            source.PlayOneShot(clip, 1f);
            if (localPreview) preview = source;
            // The object is destroyed 0.25 s after the clip ends, and its entry then compares as
            // null and is pruned on the next ApplyVolume or StopRaceSounds.
            UnityEngine.Object.Destroy(go, clip.length + 0.25f);
        }

        private static void ApplyVolume()
        {
            float percent = Mathf.Clamp(HornVolumePercent.Value, 0f, 300f) / 100f;
            // Example: 100% gives percent 1 and 0 dB; 200% gives 20·log10(2) ≈ 6.02 dB; 50% gives
            // about -6.02 dB; 300% gives about 9.54 dB; 0% gives -80 dB. The result is always kept
            // within -80 to 20 dB.
            float decibels = percent > 0f ? Mathf.Clamp(20f * Mathf.Log10(percent), -80f, 20f) : -80f;
            // SetFloat returns false when there is no mixer parameter exposed under that name, and
            // the fallback below is then used.
            bool mixed = hornMixer != null && hornMixer.SetFloat("HornVolume", decibels);
            var stale = new List<AudioSource>();
            foreach (var item in activeSources)
            {
                if (item.Key == null) stale.Add(item.Key);
                else item.Key.volume = item.Value * (percent <= 0f ? 0f : mixed ? 1f : Mathf.Clamp01(percent));
            }
            foreach (var key in stale) activeSources.Remove(key);
        }

        private static void DrawPreview(ConfigEntryBase entry)
        {
            GUILayout.BeginHorizontal();
            // The previous preview is stopped first, so only one preview plays at a time.
            if (GUILayout.Button("Play Preview")) { StopPreview(); Play(SelectedSound.Value, Vector3.zero, true, false); }
            if (GUILayout.Button("Preview End Sound")) { StopPreview(); Play(SelectedEndSound.Value, Vector3.zero, true, false); }
            if (GUILayout.Button("Stop Preview")) StopPreview();
            GUILayout.EndHorizontal();
        }

        internal static void StopRaceSounds()
        {
            var stale = new List<AudioSource>();
            foreach (var item in activeSources)
            {
                // Every source except the current preview is destroyed and untracked, and null
                // entries are pruned at the same time.
                if (item.Key == null || item.Key != preview)
                {
                    if (item.Key != null) UnityEngine.Object.Destroy(item.Key.gameObject);
                    stale.Add(item.Key);
                }
            }
            foreach (var key in stale) activeSources.Remove(key);
        }

        private static void StopPreview()
        {
            // The preview is untracked before it is destroyed, and the preview field is cleared
            // even when it had already been destroyed.
            if (preview != null) { activeSources.Remove(preview); UnityEngine.Object.Destroy(preview.gameObject); }
            preview = null;
        }
    }
}
