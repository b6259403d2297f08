/*
 * Toggles emission on selected sign materials, showing their authored value at night and turning
 * it off by day. Start records the emission colour and intensity for each child renderer slot
 * whose material name is in the set and has _EmissionColor. Update polls the night state once per
 * second. Only when that state changes does it write per-slot property blocks that restore or zero
 * those values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvdaRen;

// These boards already carry an emissive material. Show the emission only
// while it is night, and turn it off during the day.
public sealed class BannerNightEmission : MonoBehaviour
{
    /// <summary>
    /// One renderer material slot, with the emission values read from its shared material in Start;
    /// intensity defaults to 1 when the shader has none.
    /// </summary>
    private sealed class Target
    {
        internal Renderer Renderer;
        internal int Index;
        internal Color Color;
        internal bool HasIntensity;
        internal float Intensity;
    }

    /// <summary>
    /// Names are matched exactly and case-sensitively, after any instance suffix has been stripped.
    /// </summary>
    private static readonly HashSet<string> MaterialNames = new HashSet<string>
    {
        "Finish", "Start", "M_EM_Danger_Troll", "M_EM_Down", "M_EM_Left",
        "M_EM_Right", "M_EM_Safe_Haven", "M_EM_Turn_Around", "M_EM_Up",
        "M_EV_Other_Danger", "M_EM_Other_Danger"
    };
    private readonly List<Target> targets = new List<Target>();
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
            {
                Material material = materials[i];
                if (!material) continue;
                string name = material.name;
                // Instanced materials carry this suffix, so it is removed before the lookup;
                // "Start (Instance)" becomes "Start".
                if (name.EndsWith(" (Instance)", System.StringComparison.Ordinal)) name = name.Substring(0, name.Length - " (Instance)".Length);
                if (!MaterialNames.Contains(name) || !material.HasProperty("_EmissionColor")) continue;
                bool hasIntensity = material.HasProperty("_EmissionIntensity");
                targets.Add(new Target { Renderer = renderer, Index = i, Color = material.GetColor("_EmissionColor"), HasIntensity = hasIntensity, Intensity = hasIntensity ? material.GetFloat("_EmissionIntensity") : 1f });
            }
        }
        // Applying at once avoids a first stretch with the wrong emission; if EnvMan is not ready
        // yet, the first later Update after it exists applies the state.
        Update();
    }

    private void Update()
    {
        if (!EnvMan.instance || Time.time < nextCheck) return;
        nextCheck = Time.time + 1f;
        bool night = EnvMan.IsNight();
        // The initialized flag forces the first check to write, even when night equals the default
        // false.
        if (initialized && night == lastNight) return;
        initialized = true;
        lastNight = night;

        foreach (Target target in targets)
        {
            if (!target.Renderer) continue;
            block.Clear();
            target.Renderer.GetPropertyBlock(block, target.Index);
            // Daytime values go into the renderer's property block rather than the shared
            // material, so other renderers using that material are unaffected.
            block.SetColor("_EmissionColor", night ? target.Color : Color.black);
            if (target.HasIntensity) block.SetFloat("_EmissionIntensity", night ? target.Intensity : 0f);
            target.Renderer.SetPropertyBlock(block, target.Index);
        }
    }
}
