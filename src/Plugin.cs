/*
 * Serves as the BepInEx entry point. It declares three hard dependencies and three optional
 * storage and loot mods as soft ones. Awake publishes the instance and logger, writes the language
 * files, and binds the config. It then registers every feature through Step, applies this
 * assembly's Harmony patches, and finally adds patches that need the Harmony instance. OnDestroy
 * saves the config and removes this plugin's patches.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValdeTra
{
    /// <summary>
    /// BepInEx will not load the plugin without its hard dependencies. Soft dependencies only make
    /// it load after those mods when they are present.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ConditionalConfigSyncGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(YamlDotNetDetectorGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(EpicLootGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(SmartContainersGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(MultiUserChestGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also serves as the Harmony ID, so UnpatchSelf removes only patches made under
        /// it.
        /// </summary>
        public const string Guid = "belnoto.utilsandextras";
        public const string Name = "Skald's Board";
        public const string Version = "1.7.2";

        internal const string ConditionalConfigSyncGuid = "_shudnal.ConditionalConfigSync";
        internal const string EpicLootGuid = "randyknapp.mods.epicloot";
        internal const string SmartContainersGuid = "flueno.SmartContainers";
        internal const string MultiUserChestGuid = "com.maxsch.valheim.MultiUserChest";
        internal const string YamlDotNetDetectorGuid = "com.ValheimModding.YamlDotNetDetector";

        private Harmony _harmony;

        internal static Plugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

        private void Awake()
        {
            // Log must be set before Loc.Init, because DataFiles.Ensure reports through
            // Plugin.Log.
            Instance = this;
            Log = Logger;
            // Runs before the config is bound; Loc.Current copes with a null language setting.
            Loc.Init();
            PackConfig.Bind(Config);

            // Catalogs and commands are set up BEFORE the Harmony patches, so a patch that fails
            // cannot leave them unregistered. Each step reports on its own, so one failing step
            // does not take the rest of the startup down with it.
            Step("StoragePieces", Storage.StoragePieces.Register);
            Step("StorageCategories", Storage.StorageCategories.Init);
            Step("StorageCommand", Storage.StorageCommand.Register);
            Step("ContractCatalog", Contracts.ContractCatalog.Init);
            Step("LegendCatalog", Legends.LegendCatalog.Init);
            Step("LegendCommand", Legends.LegendCommand.Register);
            Step("PiecesCommand", Models.PiecesCommand.Register);
            Step("InvasionCatalog", Invasions.InvasionCatalog.Init);
            Step("InvasionCommand", Invasions.InvasionCommand.Register);
            Step("CaravanCatalog", Caravan.CaravanCatalog.Init);
            Step("CaravanCommand", Caravan.CaravanCommand.Register);
            Step("CaravanMerchant", Caravan.CaravanMerchant.Register);
            Step("AltarCatalog", Altar.AltarCatalog.Init);
            Step("AltarCommand", Altar.AltarCommand.Register);
            Step("GodsAltar", Altar.GodsAltar.Register);
            Step("Ward", Ward.Ward.Register);
            Step("Tavern", Tavern.Tavern.Register);
            Step("WardWatch", Ward.WardWatch.Ensure);
            Step("BloodMoonCommand", BloodMoon.BloodMoonCommand.Register);
            Step("BloodMoonMusic", BloodMoon.BloodMoonMusic.Init);

            // PatchAll is not wrapped in Step. If it throws, Awake stops, and the later steps and
            // the "loaded" message are skipped.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            // These steps receive the same Harmony instance, so their patches share its ID and are
            // removed by UnpatchSelf.
            Step("StackLimits", () => Storage.StackLimits.Apply(_harmony));
            // Compatibility with the optional storage mods, each applied on its own.
            Step("SmartContainersCompat", () => Storage.SmartContainersCompat.Apply(_harmony));
            Step("MultiUserChestCompat", () => Storage.MultiUserChestCompat.Apply(_harmony));

            Log.LogInfo($"{Name} {Version} loaded");
        }

        /// <summary>Runs one startup step on its own, so a step that throws does not cost the rest.</summary>
        private static void Step(string name, System.Action init)
        {
            // The full exception, stack trace included, is logged, and startup continues with the
            // next step.
            try { init(); }
            catch (Exception e) { Log.LogError($"{name} failed to start: {e}"); }
        }

        private void OnDestroy()
        {
            Config.Save();
            // _harmony is null if Awake threw before creating it.
            _harmony?.UnpatchSelf();
        }
    }
}
