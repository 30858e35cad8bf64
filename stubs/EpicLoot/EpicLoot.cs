// Stand-in for the optional mod EpicLoot (enchanted gear): its plug-in id, the API the plug-in reaches by
// name (EpicLoot.API: CanBeMagicItem, TryMakeMagicItem; EpicLoot.ItemDataExtensions: IsMagic,
// GetDecoratedName), and the plain work behind them: magic item data kept in the item's custom data
// (so it rides with the item into chests, drops and saves), rarities, rolled effects, decorated names,
// shown on the item's hover text and tooltip, and its enchanting materials (Dust, Essence, Reagent and
// Runestone of each rarity, the items the plug-in's contract and reward data name). Written from the
// plug-in's calls; loaded only when asked.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace EpicLoot
{
    [BepInPlugin(Guid, "Epic Loot", "1.0.0")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        public const string Guid = "randyknapp.mods.epicloot";

        public void Awake()
        {
            new Harmony(Guid).CreateClassProcessor(typeof(MagicItemText)).Patch();
            new Harmony(Guid).CreateClassProcessor(typeof(Materials)).Patch();
        }
    }

    /// <summary>The rarities, lowest first; the integer the API takes is the index.</summary>
    public enum ItemRarity
    {
        Magic,
        Rare,
        Epic,
        Legendary,
        Mythic,
        Ancient,
    }

    /// <summary>What makes an item magic: its rarity and its effects.</summary>
    public sealed class MagicItem
    {
        public const string DataKey = "EpicLoot.MagicItem";

        public ItemRarity Rarity;
        public List<string> Effects = new List<string>();

        public string Serialize() => (int)Rarity + ";" + string.Join(",", Effects);

        public static MagicItem Parse(string data)
        {
            string[] parts = (data ?? "").Split(';');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int rarity) || !Enum.IsDefined(typeof(ItemRarity), rarity))
            {
                return null;
            }
            return new MagicItem
            {
                Rarity = (ItemRarity)rarity,
                Effects = parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
            };
        }
    }

    public static class ItemDataExtensions
    {
        private static readonly string[] RarityColors = { "#6699ff", "#ffcc33", "#aa66ff", "#ff8833", "#ff3355", "#33ddbb" };

        public static MagicItem GetMagicItem(this ItemDrop.ItemData item) =>
            item != null && item.m_customData != null && item.m_customData.TryGetValue(MagicItem.DataKey, out string data) ? MagicItem.Parse(data) : null;

        public static void SaveMagicItem(this ItemDrop.ItemData item, MagicItem magic) =>
            item.m_customData[MagicItem.DataKey] = magic.Serialize();

        public static bool IsMagic(this ItemDrop.ItemData item) => item.GetMagicItem() != null;

        public static string GetRarityColor(this ItemDrop.ItemData item) =>
            item.GetMagicItem() is MagicItem magic ? RarityColors[(int)magic.Rarity] : "#ffffff";

        /// <summary>The item's name as EpicLoot shows it: the rarity before the name, in the rarity's
        /// colour (or the colour given); a plain item keeps its plain name.</summary>
        public static string GetDecoratedName(this ItemDrop.ItemData item, string colorOverride = null)
        {
            MagicItem magic = item.GetMagicItem();
            if (magic == null)
            {
                return item.m_shared.m_name;
            }
            return $"<color={colorOverride ?? item.GetRarityColor()}>{magic.Rarity} {item.m_shared.m_name}</color>";
        }
    }

    public static class API
    {
        /// <summary>The effects an enchantment rolls from: names only, shown on the tooltip; none changes the item.</summary>
        public static readonly string[] EffectNames =
        {
            "Effect1", "Effect2", "Effect3", "Effect4", "Effect5", "Effect6", "Effect7", "Effect8", "Effect9", "Effect10",
        };

        private static readonly Random Dice = new Random();

        /// <summary>Gear only: an item that does not stack and is no food, material, trophy or fish.</summary>
        public static bool CanBeMagicItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared.m_maxStackSize > 1)
            {
                return false;
            }
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Trophy:
                case ItemDrop.ItemData.ItemType.Fish:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>Enchants the item at that rarity: one effect a rarity step (Magic 1, Rare 2, ...),
        /// the wished effects first, the rest rolled. False, and the item left plain, for an item that
        /// cannot be magic, is magic already, or an unknown rarity.</summary>
        public static bool TryMakeMagicItem(ItemDrop.ItemData itemData, int rarity, float luckFactor, List<string> effectNames)
        {
            if (!CanBeMagicItem(itemData) || itemData.IsMagic() || !Enum.IsDefined(typeof(ItemRarity), rarity))
            {
                return false;
            }
            var magic = new MagicItem { Rarity = (ItemRarity)rarity };
            magic.Effects.AddRange((effectNames ?? new List<string>()).Where(EffectNames.Contains).Distinct().Take(rarity + 1));
            List<string> left = EffectNames.Except(magic.Effects).ToList();
            while (magic.Effects.Count < rarity + 1 && left.Count > 0)
            {
                int pick;
                lock (Dice) pick = Dice.Next(left.Count);
                magic.Effects.Add(left[pick]);
                left.RemoveAt(pick);
            }
            itemData.SaveMagicItem(magic);
            return true;
        }
    }

    /// <summary>A magic item shows its decorated name where the game shows an item's name: the hover
    /// text of the item lying on the ground, and the tooltip in the inventory (with its effects).</summary>
    [HarmonyPatch]
    internal static class MagicItemText
    {
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText)), HarmonyPostfix]
        private static void Hover(ItemDrop __instance, ref string __result)
        {
            ItemDrop.ItemData item = __instance.m_itemData;
            if (!item.IsMagic())
            {
                return;
            }
            int end = __result.IndexOf('\n');
            string rest = end >= 0 ? __result.Substring(end) : "";
            string name = item.GetDecoratedName();
            __result = (Localization.instance != null ? Localization.instance.Localize(name) : name) + rest;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip)), HarmonyPostfix]
        private static void Tooltip(ItemDrop.ItemData __instance, ref string __result)
        {
            MagicItem magic = __instance.GetMagicItem();
            if (magic == null)
            {
                return;
            }
            string head = __instance.GetDecoratedName() + "\n" + string.Join("\n", magic.Effects.Select(e => "• " + e));
            __result = (Localization.instance != null ? Localization.instance.Localize(head) : head) + "\n\n" + __result;
        }
    }

    /// <summary>The enchanting materials join the item database when it wakes (and the network scene, so
    /// they can lie on the ground).</summary>
    [HarmonyPatch]
    internal static class Materials
    {
        private static readonly string[] Kinds = { "Dust", "Essence", "Reagent", "Runestone" };
        private static UnityEngine.GameObject _holder;

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake)), HarmonyPostfix]
        private static void Add(ObjectDB __instance)
        {
            if (ZNetScene.instance == null)
            {
                return;
            }
            if (_holder == null)
            {
                _holder = new UnityEngine.GameObject("EpicLootPrefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            foreach (ItemRarity rarity in Enum.GetValues(typeof(ItemRarity)))
            {
                foreach (string kind in Kinds)
                {
                    string name = kind + rarity;
                    if (__instance.m_items.Exists(i => i != null && i.name == name))
                    {
                        continue;
                    }
                    var go = new UnityEngine.GameObject(name);
                    go.transform.SetParent(_holder.transform, false);
                    go.AddComponent<ZNetView>();
                    ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
                    shared.m_name = "$item_" + name.ToLowerInvariant();
                    shared.m_description = shared.m_name + "_description";
                    shared.m_icons = new[] { new UnityEngine.Sprite { name = name } };
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    shared.m_maxStackSize = 100;
                    shared.m_weight = 0.1f;
                    __instance.m_items.Add(go);
                    ZNetScene.instance.m_prefabs.Add(go);
                    ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
                    Localization.instance?.AddWord(shared.m_name.TrimStart('$'), rarity + " " + kind.ToLowerInvariant());
                }
            }
            __instance.UpdateRegisters();
        }
    }
}
