/*
 * A mod plugin whose Awake binds config entries, installs Harmony patches and loads an embedded
 * asset bundle in a fixed order. Banner text settings are bound as admin-only, and each one, like
 * a completed server config sync, triggers BannerServerText.RefreshAll. The death tracker, horn
 * sounds and triathlon manager bind their config first and get the bundle only once it has loaded.
 * Relic registration and triathlon component attachment wait until Jotunn's PrefabManager raises
 * OnPrefabsRegistered, and then run through RegisterNow.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;

namespace EvdaRen {
    /// <summary>
    /// The hard BepInDependency on Jotunn makes BepInEx load this plugin after Jotunn, and skip it
    /// if Jotunn is absent.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]

    public class EvdaRen : BaseUnityPlugin
    {
        // ---- Banner-specific config fields ----
        internal static ConfigEntry<bool> ShowServerName;
        /// <summary>
        /// These are internal static so other classes in the assembly, such as the banner text
        /// code, can read the current values without a plugin instance.
        /// </summary>
        internal static ConfigEntry<string> ServerNameText;
        internal static ConfigEntry<float> ServerNameFontSize;
        internal static ConfigEntry<string> ServerNameColor;
        internal static ConfigEntry<float> ServerNamePosX;
        internal static ConfigEntry<float> ServerNamePosY;
        internal static ConfigEntry<float> ServerNamePosZ;
        // ---- Logger ----
        public static BepInEx.Logging.ManualLogSource ModLogger;

        // ---- HammerTab ----
        public static ConfigEntry<string> PlayerPreferredCategory;

        /// <summary>
        /// BepInEx names this plugin's config file after the GUID, so changing it starts a fresh
        /// config file.
        /// </summary>
        public const string PluginGUID = "Talnotia.EvdaRen";
        public const string PluginName = "EvdaRen";
        public const string PluginVersion = "1.0.0";

        // Asset bundle handle used by the death tracker (and anything else that needs the raw bundle).
        private AssetBundle relicsBundle;

        private void Awake()
        {
            // Stored statically so other classes can log through the plugin's logger.
            ModLogger = Logger;

            // PatchAll applies every Harmony patch class declared in this assembly under this
            // Harmony id.
            var harmony = new HarmonyLib.Harmony("talnotia.evdaren.harmony");
            harmony.PatchAll();

            // HammerTab
            PlayerPreferredCategory = Config.Bind("General",
                "CustomHammerTab",
                PluginName,
                "Custom hammer tab category name");

            // One attributes instance is shared by all banner entries, so all of them get the
            // admin-only flag used by Jotunn's config sync.
            var configManagerAttributes = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // FeatureSwitches binds its entries on the same config file before the sync handler
            // that refreshes it is attached below.
            FeatureSwitches.Initialize(Config);

            // --- Banner configuration ---
            ShowServerName = Config.Bind("Banner Text",
                "ShowServerName",
                true,
                new ConfigDescription("Display the server name on the hanging banner.",
                null,
                configManagerAttributes));

            ServerNameText = Config.Bind("Banner Text",
                "ServerNameText",
                "MY SERVER NAME",
                new ConfigDescription("Server name displayed on the hanging banner. Synced to all players.",
                null,
                configManagerAttributes));

            // Values outside 1 to 100 are clamped by the AcceptableValueRange.
            ServerNameFontSize = Config.Bind("Banner Text",
                "ServerNameFontSize",
                23f,
                new ConfigDescription("TextMeshPro font size.",
                new AcceptableValueRange<float>(1f, 100f),
                configManagerAttributes));

            // Kept as a string; nothing here checks that it is valid hex.
            ServerNameColor = Config.Bind("Banner Text",
                "ServerNameColor",
                "#E5C16A",
                new ConfigDescription("Text color in hexadecimal format (example: #E5C16A).",
                null,
                configManagerAttributes));

            ServerNamePosX = Config.Bind("Banner Text",
                "ServerNamePosX",
                0f,
                new ConfigDescription("Text local horizontal position on Banner_Cloth.",
                null,
                configManagerAttributes));

            ServerNamePosY = Config.Bind("Banner Text",
                "ServerNamePosY",
                -0.873f,
                new ConfigDescription("Text local vertical position on Banner_Cloth.",
                null,
                configManagerAttributes));

            ServerNamePosZ = Config.Bind("Banner Text",
                "ServerNamePosZ",
                0.025f,
                new ConfigDescription("Text local depth position on Banner_Cloth.",
                null,
                configManagerAttributes));

            // All seven banner entries share one handler, so a change to any of them re-renders
            // every banner.
            ShowServerName.SettingChanged += OnBannerConfigChanged;
            ServerNameText.SettingChanged += OnBannerConfigChanged;
            ServerNameFontSize.SettingChanged += OnBannerConfigChanged;
            ServerNameColor.SettingChanged += OnBannerConfigChanged;
            ServerNamePosX.SettingChanged += OnBannerConfigChanged;
            ServerNamePosY.SettingChanged += OnBannerConfigChanged;
            ServerNamePosZ.SettingChanged += OnBannerConfigChanged;

            // --- Sync: refresh from server when connecting ---
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) =>
            {
                // Runs after server values overwrite the local admin-only entries, so banners show
                // the synced settings.
                BannerServerText.RefreshAll();
            };

            SynchronizationManager.OnConfigurationSynchronized += (sender, args) =>
            {
                FeatureSwitches.Refresh();
            };

            // Config is bound here, while the bundle is passed in later through DeathTracker.Load
            // once it has loaded.
            DeathTracker.Initialize(Config);
            gameObject.AddComponent<DeathTracker>();

            HornSoundSettings.Initialize(Config);

            // --- Peldevik Triathlon Manager ---
            PeldevikTriathlonManager.Initialize(Config);
            gameObject.AddComponent<PeldevikTriathlonManager>();

            // --- Load bundle ---
            var thisAssembly = Assembly.GetExecutingAssembly();
            // Takes the first manifest resource whose lowercased name contains "evdaren"; if
            // several match, the order returned by GetManifestResourceNames decides.
            string resourceName = thisAssembly.GetManifestResourceNames().FirstOrDefault(r => r.ToLower().Contains("evdaren"));

            if (string.IsNullOrEmpty(resourceName))
            {
                Logger.LogError("Could not find embedded asset bundle resource containing 'evdaren'.");
                // Returning here leaves config and the added components in place, but skips the
                // Load calls and the RegisterNow subscription.
                return;
            }

            using (var stream = thisAssembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Logger.LogError($"Embedded asset bundle stream was null for '{resourceName}'.");
                    return;
                }

                using (var ms = new MemoryStream())
                {
                    // The resource stream is copied to memory because AssetBundle.LoadFromMemory
                    // needs a byte array.
                    stream.CopyTo(ms);
                    relicsBundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
            }

            // LoadFromMemory returns null when the bytes are not a usable bundle.
            if (relicsBundle == null)
            {
                Logger.LogError("Failed to load AssetBundle from embedded resource!");
                return;
            }

            // These run only after the bundle is confirmed non-null.
            HornSoundSettings.Load(relicsBundle);
            DeathTracker.Load(relicsBundle);

            // Removing before adding keeps a single subscription even if Awake runs more than
            // once.
            Jotunn.Managers.PrefabManager.OnPrefabsRegistered -= RegisterNow;
            Jotunn.Managers.PrefabManager.OnPrefabsRegistered += RegisterNow;
        }

        private void OnBannerConfigChanged(object sender, EventArgs args)
        {
            BannerServerText.RefreshAll();
        }

        /// <summary>
        /// Called every time PrefabManager raises OnPrefabsRegistered, so each step it triggers has
        /// to tolerate repeated runs.
        /// </summary>
        private void RegisterNow()
        {
            if (relicsBundle == null)
            {
                return;
            }

            RelicRegistrar.RegisterAllRelics(relicsBundle);
            // Runs after relic registration, so prefabs added during that step can already be
            // found by name.
            PeldevikTriathlonBootstrap.AttachTriathlonComponents(Logger);
            Logger.LogInfo($"[EvdaRen] Registration complete. Hammer tab: '{PlayerPreferredCategory.Value}'.");
        }
    }

    /// <summary>
    /// Looks up named prefabs through PrefabManager and adds triathlon behaviour components to
    /// them, logging a warning for any prefab that is missing.
    /// </summary>
    public static class PeldevikTriathlonBootstrap
    {
        public static void AttachTriathlonComponents(BepInEx.Logging.ManualLogSource logger)
        {
            AttachIfFound("M_EM_Horn", typeof(HornInteract), logger);
            AttachIfFound("M_EM_Start_Rune", typeof(StartRuneInteract), logger);
            AttachIfFound("M_EM_Finish_Rune", typeof(FinishRuneInteract), logger);
            AttachIfFound("M_EM_Scoreboard", typeof(RaceScoreboard), logger);
            AttachIfFound("M_EM_Death_Scoreboard", typeof(DeathScoreboard), logger);
            // The death scoreboard gets a second hookup: a component added on its NightLight child
            // rather than on the root.
            AttachNightLight("M_EM_Death_Scoreboard", logger);
        }

        private static void AttachIfFound(string prefabName, Type componentType, BepInEx.Logging.ManualLogSource logger)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                logger?.LogWarning($"[EvdaRen] Prefab not found for triathlon hookup: {prefabName}");
                return;
            }

            // The existence check stops repeated registration passes from stacking duplicate
            // components on the same prefab.
            if (prefab.GetComponent(componentType) == null)
            {
                prefab.AddComponent(componentType);
            }
        }

        private static void AttachNightLight(string prefabName, BepInEx.Logging.ManualLogSource logger)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null) { logger?.LogWarning($"[EvdaRen] {prefabName} prefab not found."); return; }

            // If the NightLight child is missing, the method returns without logging anything.
            Transform night = prefab.transform.Find("NightLight");
            if (night == null) return;

            if (night.GetComponent<ScoreboardEmissionNight>() == null)
                night.gameObject.AddComponent<ScoreboardEmissionNight>();
        }
    }
}
