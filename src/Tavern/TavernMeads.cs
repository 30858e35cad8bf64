/*
 * Registers the innkeeper's tavern meads and patches how the player drinks them. Once the vanilla
 * prefabs exist, each definition clones a vanilla mead and mead base, tints them, renders new
 * icons and gives the mead its own TavernMeadEffect. The base becomes a recipe at the innkeeper's
 * counter, and a fermenter conversion turns it into the mead. The Harmony patches recognise a
 * tavern mead by that effect type: they allow it to be drunk, remove any earlier tavern mead
 * first, then add drunkenness, bonus stamina and protection from "Cold". The Effects list is
 * filled as meads are added, so ApplyDuration can later retime every effect.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Tavern
{
    // The innkeeper's meads: a base brewed at the counter from ingredients, fermented into
    // a tavern mead whose status effect carries the mead's bonus and its drunkenness.
    internal sealed class TavernMeadEffect : SE_Stats
    {
        // skills a "+damage" applies to: the melee weapons and unarmed
        internal static readonly HashSet<Skills.SkillType> MeleeSkills = new HashSet<Skills.SkillType>
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs,
            Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Axes,
            Skills.SkillType.Unarmed
        };
        /// <summary>
        /// A fraction, so 0.06 becomes a damage factor of 1.06; zero leaves attacks unchanged.
        /// </summary>
        public float Melee; // +x multiplicative to the attack's damage
        /// <summary>
        /// Summed over every active tavern mead effect in MoreStamina.
        /// </summary>
        public float MaxStamina; // +x added to the food stamina
        /// <summary>
        /// Read by the NoCold prefix, which blocks new "Cold", and by AfterDrink, which clears
        /// "Cold" already present.
        /// </summary>
        public bool NoCold; // the mead keeps the "Cold" status effect away
        /// <summary>
        /// Passed to Drunk.Drink only after a successful drink by the local player.
        /// </summary>
        public int Drunkenness; // added to the player's drunkenness on consume

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            // The base call keeps the stock SE_Stats attack handling, and the melee bonus is
            // applied after it.
            base.ModifyAttack(skill, ref hitData);
            // Skills outside the set, such as bows, get no bonus even when Melee is set.
            if (Melee > 0f && MeleeSkills.Contains(skill))
            {
                // Modify scales every damage type of the hit, so with Melee 0.06 a hit of 50 slash
                // becomes 53 slash.
                hitData.m_damage.Modify(1f + Melee);
            }
        }
    }

    /// <summary>
    /// The class-level attribute lets Harmony find the nested prefix and postfix methods, each of
    /// which names its own target.
    /// </summary>
    [HarmonyPatch]
    internal static class Meads
    {
        /// <summary>
        /// Set on every tavern mead effect created in Add.
        /// </summary>
        internal const string Category = "LC_TavernMead";
        // what the counter can buy as a base: the first that the game has
        private static readonly string[] BaseSources = { "MeadBaseTasty", "MeadBaseStaminaMinor", "MeadBaseHealthMinor" };
        // the matching finished mead, to clone the stats and the look from
        private static readonly string[] MeadSources = { "MeadTasty", "MeadStaminaMinor", "MeadHealthMinor" };
        /// <summary>
        /// Each ingredient is "Name:count", and '|' separates alternative names. Level is the
        /// counter level the base needs, and Apply writes the mead's bonus onto its new effect.
        /// </summary>
        private static readonly Def[] Defs =
        {
            // name strings as functions, so they are read in the current language
            new Def { Id = "Meadows", Name = () => Loc.T("Медовый эль", "Honey ale"),
                BaseName = () => Loc.T("Основа: медовый эль", "Mead base: honey ale"),
                Level = 1, Drunkenness = 1, Effect = () => Loc.T("+15% к восстановлению выносливости", "+15% stamina regeneration"),
                Color = new Color(1f, 0.78f, 0.3f), Ingredients = new[] { "Honey:4", "Raspberry:6", "Dandelion:2" },
                Apply = se => se.m_staminaRegenMultiplier = 1.15f },
            new Def { Id = "BlackForest", Name = () => Loc.T("Лесная брага", "Forest braggot"),
                BaseName = () => Loc.T("Основа: лесная брага", "Mead base: forest braggot"),
                Level = 2, Drunkenness = 1, Effect = () => Loc.T("+40 к переносимому весу", "+40 carry weight"),
                Color = new Color(0.35f, 0.42f, 0.9f), Ingredients = new[] { "Honey:4", "Blueberries:6", "Thistle:3" },
                Apply = se => se.m_addMaxCarryWeight = 40f },
            new Def { Id = "Swamp", Name = () => Loc.T("Болотный грог", "Bog grog"),
                BaseName = () => Loc.T("Основа: болотный грог", "Mead base: bog grog"),
                Level = 2, Drunkenness = 2, Effect = () => Loc.T("+25% к восстановлению здоровья", "+25% health regeneration"),
                Color = new Color(0.35f, 0.5f, 0.2f), Ingredients = new[] { "Honey:4", "Bloodbag:3", "Turnip:4" },
                Apply = se => { se.m_healthRegenMultiplier = 1.25f; } },
            new Def { Id = "Mountain", Name = () => Loc.T("Горный глёг", "Mountain glögg"),
                BaseName = () => Loc.T("Основа: горный глёг", "Mead base: mountain glögg"),
                Level = 2, Drunkenness = 2, Effect = () => Loc.T("Не мёрзнешь в «Холоде» (от «Мороза» не спасает)", "No \"Cold\" (does not help against \"Freezing\")"),
                Color = new Color(0.85f, 0.25f, 0.2f), Ingredients = new[] { "Honey:6", "Onion:4", "FreezeGland:2" },
                Apply = se => { se.NoCold = true; } },
            new Def { Id = "Plains", Name = () => Loc.T("Ячменное пиво", "Barley beer"),
                BaseName = () => Loc.T("Основа: ячменное пиво", "Mead base: barley beer"),
                Level = 2, Drunkenness = 1, Effect = () => Loc.T("+6% урона в ближнем бою", "+6% melee damage"),
                Color = new Color(0.95f, 0.6f, 0.15f), Ingredients = new[] { "Barley:10", "Cloudberry:4" },
                Apply = se => se.Melee = 0.06f },
            new Def { Id = "Mistlands", Name = () => Loc.T("Туманный мёд", "Mist mead"),
                BaseName = () => Loc.T("Основа: туманный мёд", "Mead base: mist mead"),
                Level = 2, Drunkenness = 1, Effect = () => Loc.T("+20% к восстановлению эйтра", "+20% eitr regeneration"),
                Color = new Color(0.6f, 0.35f, 0.9f), Ingredients = new[] { "Sap:6", "RoyalJelly:4", "Honey:4" },
                Apply = se => se.m_eitrRegenMultiplier = 1.2f },
            new Def { Id = "Ashlands", Name = () => Loc.T("Пепельная настойка", "Ash tincture"),
                BaseName = () => Loc.T("Основа: пепельная настойка", "Mead base: ash tincture"),
                Level = 2, Drunkenness = 2, Effect = () => Loc.T("Атаки тратят на 15% меньше выносливости", "Attacks cost 15% less stamina"),
                Color = new Color(0.75f, 0.3f, 0.45f), Ingredients = new[] { "Vineberry:6", "MushroomSmokePuff:3", "Honey:4" },
                Apply = se => se.m_attackStaminaUseModifier = -0.15f },
            new Def { Id = "DeepNorth", Name = () => Loc.T("Северный бреннивин", "Northern brennivin"),
                BaseName = () => Loc.T("Основа: северный бреннивин", "Mead base: northern brennivin"),
                Level = 2, Drunkenness = 3, Effect = () => Loc.T("+15 к максимальной выносливости", "+15 maximum stamina"),
                Color = new Color(0.8f, 0.95f, 1f), Ingredients = new[] { "WrithanRoots|WrithanRoot:3", "IceShard|IceShards:2", "Honey:6" },
                Apply = se => se.MaxStamina = 15f }
        };

        /// <summary>
        /// Every effect created by Add, kept so ApplyDuration can change their durations after a
        /// config change.
        /// </summary>
        private static readonly List<TavernMeadEffect> Effects = new List<TavernMeadEffect>();

        // once the vanilla prefabs are there: each def adds a base, its mead and the fermenter conversion
        internal static void AddItems()
        {
            // Unsubscribing first means the body runs at most once, even when the event fires
            // again or the tavern is disabled.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            if (!Tavern.Enabled) return;
            // The first name whose prefab has an ItemDrop wins, so if "MeadBaseTasty" is missing,
            // "MeadBaseStaminaMinor" is tried next. The base source and the mead source are picked
            // independently.
            var source = BaseSources.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n)?.GetComponent<ItemDrop>() != null);
            var meadSource = MeadSources.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n)?.GetComponent<ItemDrop>() != null);
            if (source == null || meadSource == null) { Plugin.Log.LogError("Tavern meads: the game's mead base or mead was not found, no tavern meads"); return; }
            // This may be null; Add then skips copying the vanilla start and stop effects.
            var vanillaEffect = PrefabManager.Instance.GetPrefab(meadSource).GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect;
            int added = 0;
            foreach (var def in Defs)
            {
                try
                {
                    // Each definition runs in its own try, so a malformed count or a failed clone
                    // drops only that mead, and added counts only successes.
                    if (Add(def, source, meadSource, vanillaEffect)) added++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Tavern mead {def.Id} not added: {e}");
                }
            }
            Plugin.Log.LogInfo($"Tavern meads: {added} of {Defs.Length} added (from {source}, {meadSource})");
        }

        /// <summary>
        /// Returns false when an ingredient is missing or a clone is not valid. Exceptions, such as
        /// a bad count, go up to the catch in AddItems.
        /// </summary>
        private static bool Add(Def def, string baseSource, string meadSource, StatusEffect vanillaEffect)
        {
            var requirements = new List<RequirementConfig>();
            foreach (var part in def.Ingredients)
            {
                // "Honey:4" splits into "Honey" and "4"; a part without ':' throws at split[1].
                var split = part.Split(':');
                // alternative names separated by '|': the first that exists in the game,
                // else the mead is left out
                var item = split[0].Split('|').FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n)?.GetComponent<ItemDrop>() != null);
                if (item == null) { Plugin.Log.LogWarning($"Tavern mead {def.Id}: no item \"{split[0]}\" in the game, the mead is left out"); return false; }
                // The arguments are the item, the amount, 0 extra per level, and true so the
                // ingredients can be recovered.
                requirements.Add(new RequirementConfig(item, int.Parse(split[1]), 0, true));
            }
            // These names tie the mead, its base and the fermenter conversion together, so each Id
            // must be unique.
            string itemName = "LC_Mead_" + def.Id;
            string baseName = "LC_MeadBase_" + def.Id;
            // Read once here, so the description and the tooltip keep the language that is active
            // while items are being added.
            string effectText = def.Effect();
            string drunkennessText = Loc.T($"Хмель +{def.Drunkenness}", $"Drunkenness +{def.Drunkenness}");
            var clone = new CustomItem(itemName, meadSource, new ItemConfig
            {
                Name = def.Name(),
                Description = Loc.T($"Хмельная медовуха таверны. {effectText}. {drunkennessText}.", $"A tavern mead. {effectText}. {drunkennessText}."),
            });
            // On failure nothing for this definition has been registered yet.
            if (!clone.IsValid()) { Plugin.Log.LogError($"Tavern mead {def.Id}: could not clone {meadSource}"); return false; }
            // the mead: tinted, with its own icon and its own status effect
            Tint(clone.ItemPrefab, def.Color, 0.7f);
            var shared = clone.ItemDrop.m_itemData.m_shared;
            // The icon is rendered after tinting so that it shows the new colour.
            RenderIcon(clone.ItemPrefab, shared);
            var status = ScriptableObject.CreateInstance<TavernMeadEffect>();
            status.name = "LC_MeadEffect_" + def.Id;
            // The effect takes the mead's display name.
            status.m_name = shared.m_name;
            status.m_category = Category;
            // Without icons on the clone, the effect has no icon.
            status.m_icon = shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            status.m_tooltip = effectText + "\n" + drunkennessText;
            // Minutes become seconds: 20 configured minutes give a duration of 1200.
            status.m_ttl = PackConfig.MeadMinutes.Value * 60f;
            status.Drunkenness = def.Drunkenness;
            if (vanillaEffect != null)
            {
                // the vanilla mead's start and stop effects
                status.m_startEffects = vanillaEffect.m_startEffects;
                status.m_stopEffects = vanillaEffect.m_stopEffects;
            }
            // Sets only this mead's bonus field, such as Melee = 0.06 for barley beer.
            def.Apply(status);
            // Drinking the mead now applies this effect instead of the cloned vanilla one.
            shared.m_consumeStatusEffect = status;
            Effects.Add(status);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false));
            ItemManager.Instance.AddItem(clone);
            // the base, shown with the mead's tooltip
            var baseItem = new CustomItem(baseName, baseSource, new ItemConfig
            {
                Name = def.BaseName(),
                Description = Loc.T("Сварена у стойки трактирщика. Поставьте в ферментер — выйдет 6 медовух.",
                    "Brewed at the innkeeper's counter. Put it in a fermenter to get 6 meads."),
                // brewed at the innkeeper's counter, from the def's level
                CraftingStation = "LC_TavernCounter",
                MinStationLevel = def.Level,
                Requirements = requirements.ToArray()
            });
            // If this fails, the mead and its effect registered above stay registered.
            if (!baseItem.IsValid()) { Plugin.Log.LogError($"Tavern mead {def.Id}: could not clone {baseSource}"); return false; }
            // The base's tooltip shows the finished mead's tooltip under its own.
            baseItem.ItemDrop.m_itemData.m_shared.m_appendToolTip = clone.ItemDrop;
            // The base is tinted with the same colour as its mead, but more weakly.
            Tint(baseItem.ItemPrefab, def.Color, 0.5f);
            RenderIcon(baseItem.ItemPrefab, baseItem.ItemDrop.m_itemData.m_shared);
            ItemManager.Instance.AddItem(baseItem);
            // One base in a fermenter gives 6 meads, as the base's description says.
            ItemManager.Instance.AddItemConversion(new CustomItemConversion(new FermenterConversionConfig
            {
                FromItem = baseName,
                ToItem = itemName,
                ProducedItems = 6
            }));
            return true;
        }

        // tints the prefab's materials toward the mead's colour
        private static void Tint(GameObject prefab, Color color, float strength)
        {
            // With strength 0.7 and the colour (1, 0.78, 0.3), the tint is (1, 0.846, 0.51),
            // blended from white.
            var c = Color.Lerp(Color.white, color, strength);
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their materials, so only the mesh is recoloured.
                if (r is ParticleSystemRenderer) continue;
                // The sharedMaterials getter returns a copy of the array, so the changes only take
                // effect when it is assigned back below.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || !mats[i].HasProperty("_Color")) continue;
                    // A new material is made so the vanilla prefab's shared material, used by
                    // other items, keeps its colour.
                    var m = new Material(mats[i]) { name = mats[i].name + "_LC" };
                    // Multiplying keeps the material's own shading while adding the tint: white
                    // leaves it as it was.
                    m.SetColor("_Color", mats[i].GetColor("_Color") * c);
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
        }

        // renders the tinted prefab as the item's icon; the cloned icon stays if that fails
        private static void RenderIcon(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            // no rendering on headless servers
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            // A failed render is only logged, and the item keeps the icon it was cloned with.
            try
            {
                // UseCache is false so the render is fresh and shows the new tint.
                var icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 128,
                    Height = 128,
                    UseCache = false
                });
                // A null render also leaves the cloned icon in place.
                if (icon != null) shared.m_icons = new[] { icon };
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Icon for {prefab.name} not rendered: {e.Message}");
            }
        }

        // the configured minutes, applied to every mead effect
        internal static void ApplyDuration()
        {
            // The durations of effects that are already running are not touched here.
            foreach (var effect in Effects)
                if (effect != null) effect.m_ttl = PackConfig.MeadMinutes.Value * 60f;
        }

        /// <summary>
        /// Returns null for a null item, a null shared data, or any effect that is not a tavern
        /// mead; the patches use this as their test.
        /// </summary>
        internal static TavernMeadEffect EffectOf(ItemDrop.ItemData item) => item?.m_shared?.m_consumeStatusEffect as TavernMeadEffect;

        /// <summary>
        /// The check passes when it is turned off, when the world level is 0 or below, or when the
        /// item is at the world level or above. With world level 2, an item of level 1 fails.
        /// </summary>
        private static bool WorldLevelOk(ItemDrop.ItemData item, bool checkWorldLevel) =>
            !checkWorldLevel || Game.m_worldLevel <= 0 || item.m_worldLevel >= Game.m_worldLevel;

        // a tavern mead can be drunk whenever it is a consumable of a high enough world level
        [HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem))]
        [HarmonyPrefix]
        private static bool CanDrink(Player __instance, ItemDrop.ItemData item, bool checkWorldLevel, ref bool __result)
        {
            // Items that are not tavern meads go through the vanilla check unchanged.
            if (EffectOf(item) == null) return true;
            // The vanilla check is skipped completely, so only the item type and the world level
            // decide.
            __result = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
            if (__result && !WorldLevelOk(item, checkWorldLevel))
            {
                __instance.Message(MessageHud.MessageType.Center, "$msg_ng_item_too_low");
                __result = false;
            }
            // Returning false makes Harmony skip the original method and use the result set here.
            return false;
        }

        // before the vanilla consume the previous tavern meads are removed, so one is active at a time
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        [HarmonyPrefix]
        private static void BeforeDrink(Player __instance, ItemDrop.ItemData item, bool checkWorldLevel)
        {
            var mead = EffectOf(item);
            // These are the same conditions as in CanDrink, so earlier meads are only removed when
            // this drink can be consumed.
            if (mead == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable
                || !WorldLevelOk(item, checkWorldLevel)) return;
            // the config's minutes at the moment of the drink
            mead.m_ttl = PackConfig.MeadMinutes.Value * 60f;
            var sm = __instance.GetSEMan();
            // The list is copied with ToList because removing effects changes the collection being
            // read.
            foreach (var old in sm.GetStatusEffects().OfType<TavernMeadEffect>().ToList())
                sm.RemoveStatusEffect(old.NameHash(), true);
        }

        // after the vanilla consume: a cold-proof mead clears "Cold", the drunkenness is added and
        // the saga hears of the drink
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        [HarmonyPostfix]
        private static void AfterDrink(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            var mead = EffectOf(item);
            // Only a consume that succeeded, of a tavern mead, by the local player, goes on.
            if (!__result || mead == null || __instance != Player.m_localPlayer) return;
            // Removing "Cold" here covers the case where it was already active before the drink.
            if (mead.NoCold) __instance.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectCold, true);
            Drunk.Drink(mead.Drunkenness);
            // Without a drop prefab, an empty name is reported.
            SagaNet.ReportDrink(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
        }

        // "+x stamina": added to the food stamina
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        [HarmonyPostfix]
        private static void MoreStamina(Player __instance, ref float stamina)
        {
            // Every active tavern mead adds its MaxStamina: one mead with 15 raises the food
            // stamina by 15.
            foreach (var se in __instance.GetSEMan().GetStatusEffects())
                if (se is TavernMeadEffect m) stamina += m.MaxStamina;
        }

        // "NoCold": the "Cold" status effect is not added to a player
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        [HarmonyPrefix]
        private static bool NoCold(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
        {
            // Only "Cold" added to a Player is checked, and every other effect goes on to the
            // original method.
            if (statusEffect == null || statusEffect.NameHash() != SEMan.s_statusEffectCold || !(__instance.m_character is Player)) return true;
            foreach (var se in __instance.m_statusEffects)
                if (se is TavernMeadEffect m && m.NoCold) { __result = null; return false; }
            return true;
        }

        /// <summary>
        /// One mead definition; Name, BaseName and Effect are functions so their text is read in
        /// the current language.
        /// </summary>
        private sealed class Def
        {
            public string Id;
            public Func<string> Name;
            public Func<string> BaseName;
            public Func<string> Effect;
            public Color Color;
            public int Level;
            public int Drunkenness;
            public string[] Ingredients;
            public Action<TavernMeadEffect> Apply;
        }
    }
}
