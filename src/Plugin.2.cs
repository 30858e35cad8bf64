/*
 * BepInEx entry point that loads the mod once its hard dependencies are present, with Epic Loot as
 * an optional one. Awake publishes the instance and logger first, because the steps after it log
 * through Plugin.Log. It then writes the language files, binds the config, and registers pieces,
 * catalogs, console commands and the other features. Only after that does it apply every Harmony
 * patch in the assembly. OnDestroy saves the config and removes those patches.
 */
using BepInEx;
using BepInEx.Logging;

namespace ValdeTra
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ConditionalConfigSyncGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(SmartContainersGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(YamlDotNetDetectorGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(EpicLootGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance, so UnpatchSelf removes only this plugin's
        /// patches.
        /// </summary>
        public const string Guid = "belnoto.utilsandextras";
        public const string Name = "Skald's Board";
        public const string Version = "1.6.1";

        internal const string ConditionalConfigSyncGuid = "_shudnal.ConditionalConfigSync";
        internal const string EpicLootGuid = "randyknapp.mods.epicloot";
        internal const string SmartContainersGuid = "flueno.SmartContainers";
        internal const string YamlDotNetDetectorGuid = "com.ValheimModding.YamlDotNetDetector";

        private HarmonyLib.Harmony _harmony;

        internal static Plugin Instance { get; private set; }

        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Loc.Init();
            // Loc.Current uses the language setting only after this call, and before it the null
            // check makes it follow the game's language.
            PackConfig.Bind(Config);
            Storage.StoragePieces.Register();
            Contracts.ContractCatalog.Init();
            Legends.LegendCatalog.Init();
            Legends.LegendCommand.Register();
            Models.PiecesCommand.Register();
            Invasions.InvasionCatalog.Init();
            Invasions.InvasionCommand.Register();
            Caravan.CaravanCatalog.Init();
            Caravan.CaravanCommand.Register();
            Caravan.CaravanMerchant.Register();
            Altar.AltarCatalog.Init();
            Altar.AltarCommand.Register();
            Altar.GodsAltar.Register();
            Ward.Ward.Register();
            Tavern.Tavern.Register();
            Ward.WardWatch.Ensure();
            BloodMoon.BloodMoonCommand.Register();
            BloodMoon.BloodMoonMusic.Init();
            // Patches are applied after all registration, so the Game.Start postfix and other
            // hooks take effect only once the features exist.
            _harmony = new HarmonyLib.Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(Name + " " + Version + " loaded");
        }

        private void OnDestroy()
        {
            Config.Save();
            // The null-conditional covers a destroy that follows an Awake which failed before the
            // Harmony instance was created.
            _harmony?.UnpatchSelf();
        }
    }
}
