/*
 * Loads each listed piece prefab from an asset bundle, adds the behaviour components that suit it,
 * and registers it as a hammer piece through Jotunn's PieceManager and with FeatureSwitches. The
 * registration list holds seven named relics followed by one entry per sign, with each sign's
 * display name and cost built from its prefab name. A static flag makes only the first call to
 * RegisterAllRelics do any work.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace EvdaRen;

// Registers every event-ground piece of the bundle with the hammer, attaching the components that
// each needs, once per process.
internal static class RelicRegistrar
{
    /// <summary>
    /// Every name here starts with the five-character prefix "M_EM_", which the display-name
    /// builder below cuts off.
    /// </summary>
    private static readonly string[] Signs = { "M_EM_Up", "M_EM_Down", "M_EM_Left", "M_EM_Right", "M_EM_Turn_Around", "M_EM_Safe_Haven", "M_EM_Danger_Troll", "M_EM_Other_Danger" };
    /// <summary>
    /// Sign names become display names by dropping the first five characters and turning
    /// underscores into spaces, so "M_EM_Turn_Around" becomes "Turn Around".
    /// </summary>
    private static readonly List<RelicRegistration> Relics = new List<RelicRegistration>
    {
        new RelicRegistration("M_EM_Horn", "Race Horn", Cost(("Bronze", 2), ("Wood", 5)), "Race admins blow it to start and to end a race."),
        new RelicRegistration("M_EM_Start_Rune", "Start Rune", Cost(("Stone", 10), ("Resin", 2)), "Racers register here."),
        new RelicRegistration("M_EM_Finish_Rune", "Finish Rune", Cost(("Stone", 10), ("Resin", 2)), "Racers finish here."),
        new RelicRegistration("M_EM_Scoreboard", "Event Scoreboard", Cost(("FineWood", 10), ("Resin", 4)), "The current race, race deaths and the event history."),
        new RelicRegistration("M_EM_Death_Scoreboard", "Death Note", Cost(("Stone", 20), ("Resin", 4)), "Every player's deaths in this world."),
        new RelicRegistration("M_EM_Hanging_Banner", "Hanging Banner", Cost(("FineWood", 4), ("Wood", 4)), "Shows the server name."),
        new RelicRegistration("M_EM_Gate", "Event Gate", Cost(("Wood", 20), ("Bronze", 2)), "Its lights burn at night.")
    }.Concat(Signs.Select(sign => new RelicRegistration(sign, sign.Substring(5).Replace('_', ' '), Cost(("Wood", 4)), "A sign that glows at night."))).ToList();
    /// <summary>
    /// Set on the first call and never cleared.
    /// </summary>
    private static bool registered;

    /// <summary>
    /// Each tuple becomes a RequirementConfig with the given amount, zero extra per upgrade level,
    /// and recovery enabled, so the materials are returned when the piece is taken down.
    /// </summary>
    private static RequirementConfig[] Cost(params (string Item, int Amount)[] items) =>
        items.Select(x => new RequirementConfig(x.Item, x.Amount, 0, true)).ToArray();

    internal static void RegisterAllRelics(AssetBundle bundle)
    {
        // The flag is set before the loop, so a second call returns at once even if the first call
        // met missing prefabs or stopped partway.
        if (registered) return;
        registered = true;
        foreach (RelicRegistration relic in Relics)
        {
            GameObject prefab = bundle.LoadAsset<GameObject>(relic.PrefabName);
            // A prefab missing from the bundle is only logged and skipped, and because the flag is
            // already set it is never retried.
            if (prefab == null)
            {
                EvdaRen.ModLogger?.LogWarning($"[EvdaRen] Prefab not found in bundle: {relic.PrefabName}");
                continue;
            }
            // The horn and both scoreboards match no branch and get no extra component here; the
            // two runes match the "_Rune" suffix and the signs match the Signs list.
            if (relic.PrefabName == "M_EM_Hanging_Banner")
            {
                prefab.AddComponent<BannerServerText>();
                prefab.AddComponent<BannerClothMotion>();
            }
            else if (relic.PrefabName == "M_EM_Gate")
            {
                GateNightLights.PreparePrefab(prefab);
                prefab.AddComponent<GateNightLights>();
            }
            else if (relic.PrefabName.EndsWith("_Rune") || Signs.Contains(relic.PrefabName))
                prefab.AddComponent<BannerNightEmission>();
            var piece = new CustomPiece(prefab, true, new PieceConfig
            {
                Name = relic.DisplayName,
                Description = relic.Description,
                PieceTable = "Hammer",
                Category = EvdaRen.PlayerPreferredCategory.Value,
                Requirements = relic.Requirements
            });
            piece.Piece.m_comfort = relic.Comfort;
            PieceManager.Instance.AddPiece(piece);
            FeatureSwitches.RegisterPiece(piece.Piece, relic.PrefabName);
        }
    }
}
