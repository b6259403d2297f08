/*
 * Records each renderer material slot that has an emission colour, along with that colour, when
 * the object starts. Once a second it then checks whether it is night. Only when that state
 * changes, or on the first check, it writes either the recorded colour or black into that slot's
 * property block.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvdaRen;

// The Death Note's night light: its emissive materials glow only while it is night.
public sealed class ScoreboardEmissionNight : MonoBehaviour
{
    private readonly List<(Renderer Renderer, int Index, Color Color)> targets = new List<(Renderer, int, Color)>();
    private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    private bool initialized;
    private bool lastNight;
    private float nextCheck;

    private void Start()
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
                if (materials[i] && materials[i].HasProperty("_EmissionColor"))
                    targets.Add((renderer, i, materials[i].GetColor("_EmissionColor")));
        }
        Update();
    }

    private void Update()
    {
        if (!EnvMan.instance || Time.time < nextCheck) return;
        nextCheck = Time.time + 1f;
        bool night = EnvMan.IsNight();
        if (initialized && night == lastNight) return;
        initialized = true;
        lastNight = night;
        foreach (var target in targets)
        {
            if (!target.Renderer) continue;
            block.Clear();
            // The slot's existing block is read first so that other per-renderer overrides survive
            // and only the emission colour is replaced, while the shared material stays untouched.
            target.Renderer.GetPropertyBlock(block, target.Index);
            block.SetColor("_EmissionColor", night ? target.Color : Color.black);
            target.Renderer.SetPropertyBlock(block, target.Index);
        }
    }
}
