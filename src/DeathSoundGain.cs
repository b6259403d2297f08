using UnityEngine;

namespace EvdaRen;

// Scales the emitting source's audio stream by the configured death sound
// gain and keeps the source volume in step with the sound effects volume.
public class DeathSoundGain : MonoBehaviour
{
    private volatile float gain = 1f;
    private AudioSource source;
    private void Awake() { source = GetComponent<AudioSource>(); Apply(); }
    private void Update() => Apply();
    private void Apply()
    {
        gain = DeathTracker.DeathGain;
        if (source != null) source.volume = Mathf.Clamp01(AudioMan.GetSFXVolume());
    }
    private void OnAudioFilterRead(float[] data, int channels)
    {
        float multiplier = gain; for (int i = 0; i < data.Length; i++) data[i] *= multiplier;
    }
}
