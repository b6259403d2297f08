/*
 * A gate piece's point lights, flare objects and emissive bulb materials are switched on at night
 * and off by day. Once a second the owner of the network object writes the night flag into its
 * ZDO, and every client reads the flag back, so all players see the same state. A change is
 * applied only when the flag differs from the last one applied. PreparePrefab readies the prefab
 * once so that lights and emission can be switched at runtime.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EvdaRen
{
    public sealed class GateNightLights : MonoBehaviour
    {
        /// <summary>
        /// Each bulb records its renderer, its material slot and the emission colour read at Start,
        /// and Apply restores that colour when the lights turn on.
        /// </summary>
        private sealed class Bulb { public Renderer Renderer; public int MaterialIndex; public Color Emission; }
        private const string StateKey = "PeldevikGateNight";
        private ZNetView view;
        private readonly List<GameObject> lightObjects = new List<GameObject>();
        private readonly List<Bulb> bulbs = new List<Bulb>();
        private float nextCheck;
        private bool initialized, lastState;

        internal static void PreparePrefab(GameObject prefab)
        {
            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            {
                if (light.type != LightType.Point) continue;
                // A point light with an intensity of zero or less is set to 3 so that turning it
                // on gives visible light.
                if (light.intensity <= 0f) light.intensity = 3f;
                light.enabled = true;
            }
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.name.Equals("bolb", System.StringComparison.OrdinalIgnoreCase) &&
                    !renderer.name.Equals("bulb", System.StringComparison.OrdinalIgnoreCase)) continue;
                // The _EMISSION keyword is enabled on the shared material, so every renderer using
                // that material has emission on, and property blocks can then drive the colour per
                // instance.
                foreach (var material in renderer.sharedMaterials)
                    if (material != null && material.HasProperty("_EmissionColor"))
                        material.EnableKeyword("_EMISSION");
            }
        }

        void Start()
        {
            view = GetComponent<ZNetView>();
            foreach (var light in GetComponentsInChildren<Light>(true))
            {
                if (light.type == LightType.Point && !lightObjects.Contains(light.gameObject))
                    lightObjects.Add(light.gameObject);
            }
            // Objects named "flare" are toggled together with the lights, and the Contains check
            // keeps an object that is both a light and a flare from being listed twice.
            foreach (var transform in GetComponentsInChildren<Transform>(true))
            {
                if (transform.name.Equals("flare", System.StringComparison.OrdinalIgnoreCase) &&
                    !lightObjects.Contains(transform.gameObject))
                    lightObjects.Add(transform.gameObject);
            }
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.name.Equals("bolb", System.StringComparison.OrdinalIgnoreCase) &&
                    !renderer.name.Equals("bulb", System.StringComparison.OrdinalIgnoreCase)) continue;
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] != null && materials[i].HasProperty("_EmissionColor"))
                        bulbs.Add(new Bulb { Renderer = renderer, MaterialIndex = i,
                            Emission = materials[i].GetColor("_EmissionColor") });
            }
            // A placement ghost has its lights forced off and Update disabled, so the preview
            // never follows day and night.
            if (Player.IsPlacementGhost(gameObject))
            {
                Apply(false);
                enabled = false;
                return;
            }
            // Update runs at once, while nextCheck is still 0, so the first state is applied at
            // spawn instead of a frame later.
            Update();
        }

        void Update()
        {
            if (!view || !view.IsValid() || !EnvMan.instance) return;
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 1f;
            var zdo = view.GetZDO();
            bool night = EnvMan.IsNight();
            if (view.IsOwner() && zdo.GetBool(StateKey, false) != night) zdo.Set(StateKey, night);
            bool state = zdo.GetBool(StateKey, false);
            // The initialized flag forces the first Apply even when the flag is false, which
            // matches the default lastState.
            if (!initialized || state != lastState) Apply(state);
        }

        private void Apply(bool state)
        {
            initialized = true;
            lastState = state;
            foreach (var light in lightObjects) if (light) light.SetActive(state);
            // A property block is set per renderer and material slot, leaving the shared material
            // untouched, and black emission turns the glow off.
            var block = new MaterialPropertyBlock();
            foreach (var bulb in bulbs)
            {
                if (!bulb.Renderer) continue;
                block.Clear();
                bulb.Renderer.GetPropertyBlock(block, bulb.MaterialIndex);
                block.SetColor("_EmissionColor", state ? bulb.Emission : Color.black);
                bulb.Renderer.SetPropertyBlock(block, bulb.MaterialIndex);
            }
        }
    }
}
