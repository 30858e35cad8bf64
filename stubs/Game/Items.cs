// Stand-in for the game's items, inventories, containers and pieces: written from the plug-in's calls, holding only the members it uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// Save format versions of items and inventories.
public static class Version
{
    public enum Item
    {
        Vegvisir = 1,
    }
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            Trophy,
            Fish,
            Shield,
            Utility,
            Misc,
        }

        // What every item of one prefab shares.
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public ItemDrop m_appendToolTip;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        // A copy with its own custom data; the shared data stays shared.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        /// <summary>
        /// Quality adds nothing in this stub. In the game, each quality level above 1 raises the
        /// maximum by the item's durability per level.
        /// </summary>
        public float GetMaxDurability()
        {
            return m_shared.m_maxDurability;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons != null && icons.Length > 0 ? icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)] : null;
        }

        public string GetTooltip()
        {
            string text = m_shared.m_description;
            if (m_shared.m_appendToolTip != null)
            {
                text += "\n\n" + m_shared.m_appendToolTip.m_itemData.GetTooltip();
            }
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        // Same item kind: name, quality (when the item has qualities), variant and world level.
        public bool IsSameType(ItemData other)
        {
            return other != null && other.m_shared.m_name == m_shared.m_name
                && (m_shared.m_maxQuality <= 1 || other.m_quality == m_quality)
                && other.m_variant == m_variant && other.m_worldLevel == m_worldLevel;
        }

        // Reads one item written by Inventory.Save. The item keeps the shared data of its prefab;
        // an unknown prefab gives an item without a drop prefab.
        public static (int prefabHash, ItemData item) Load(ZPackage pkg, Version.Item version)
        {
            int hash = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance != null && hash != 0 ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemData item = drop != null ? drop.m_itemData.Clone() : new ItemData();
            item.m_dropPrefab = drop != null ? prefab : null;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            item.m_gridPos = new Vector2i(x, y);
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            int count = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                item.m_customData[key] = pkg.ReadString();
            }
            item.m_worldLevel = pkg.ReadInt();
            return (hash, item);
        }
    }

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // An instance has its own item, which shares the shared data of its prefab.
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        }
        ItemDrop prefab = m_itemData.m_dropPrefab != null ? m_itemData.m_dropPrefab.GetComponent<ItemDrop>() : null;
        if (prefab != null && prefab != this)
        {
            m_itemData.m_shared = prefab.m_itemData.m_shared;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_itemData.m_stack = m_nview.GetZDO().GetInt("stack", m_itemData.m_stack);
        }
    }

    // Puts a copy of the item into the world as a stack of the given amount.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item != null ? item.m_dropPrefab : null;
        if (prefab == null)
        {
            return null;
        }
        GameObject go = Instantiate(prefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }
        drop.m_nview = go.GetComponent<ZNetView>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        if (drop.m_nview != null && drop.m_nview.IsValid())
        {
            drop.m_nview.GetZDO().Set("stack", drop.m_itemData.m_stack);
        }
        return drop;
    }

    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick up";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    // Picking up: the user picks the stack up (see Humanoid.Pickup).
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || user.GetInventory() == null)
        {
            return false;
        }
        return user.Pickup(gameObject);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }
}

// A width by height grid of items.
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName()
    {
        return m_name;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public void SetHeight(int height)
    {
        m_height = height;
    }

    // The live list.
    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    public int GetEmptySlots()
    {
        int used = m_inventory.Count(i => i.m_gridPos.x >= 0 && i.m_gridPos.x < m_width && i.m_gridPos.y >= 0 && i.m_gridPos.y < m_height);
        return Mathf.Max(0, m_width * m_height - used);
    }

    public bool HaveEmptySlot()
    {
        return GetEmptySlots() > 0;
    }

    public float GetTotalWeight()
    {
        return m_inventory.Sum(i => i.GetWeight());
    }

    // Counts by the shared (display token) name; the world level flag is plain here.
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        return m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    }

    /// <summary>
    /// matchWorldLevel is not read here, so an item of any world level counts. In the game, the
    /// flag can limit the match to items of the current world level.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        return m_inventory.Any(i => i.m_shared.m_name == name);
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        return m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name)
            && (quality < 0 || i.m_quality == quality));
    }

    // True when AddItem would take all of it: an empty slot, or room on stacks of the same kind.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null)
        {
            return false;
        }
        if (HaveEmptySlot())
        {
            return true;
        }
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        int room = m_inventory.Where(i => i != item && i.IsSameType(item)).Sum(i => Mathf.Max(0, item.m_shared.m_maxStackSize - i.m_stack));
        return room >= stack;
    }

    // Stacks onto items of the same kind up to the maximum stack, then puts the rest (this very
    // object, unclamped) into the first empty slot. On false, item.m_stack holds what is left.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }
        bool changed = false;
        int max = item.m_shared.m_maxStackSize;
        if (max > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (item.m_stack <= 0)
                {
                    break;
                }
                if (other == item || !other.IsSameType(item) || other.m_stack >= max)
                {
                    continue;
                }
                int n = Mathf.Min(max - other.m_stack, item.m_stack);
                other.m_stack += n;
                item.m_stack -= n;
                changed = true;
            }
        }
        if (item.m_stack > 0)
        {
            if (!FindEmptySlot(out int x, out int y))
            {
                if (changed)
                {
                    Changed();
                }
                return false;
            }
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    // New stacks of the prefab's item, each at most the item's maximum; nothing is added when it
    // does not all fit.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0)
        {
            return false;
        }
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        ItemDrop.ItemData like = drop.m_itemData.Clone();
        like.m_worldLevel = Game.m_worldLevel;
        int room = GetEmptySlots() * max + m_inventory.Where(i => i.IsSameType(like)).Sum(i => Mathf.Max(0, max - i.m_stack));
        if (room < amount)
        {
            return false;
        }
        for (int left = amount; left > 0; left -= max)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(left, max);
            item.m_worldLevel = Game.m_worldLevel;
            AddItem(item);
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    // Removes up to amount of the items with this shared name, smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality))
            .OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0)
            {
                break;
            }
            int n = Mathf.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    // Moves amount of the item into the slot (onto a stack of the same kind there, or as a new
    // stack). The item's stack shrinks by what moved, and it leaves fromInventory at 0.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (target == item)
        {
            return false;
        }
        if (target != null)
        {
            if (!target.IsSameType(item))
            {
                return false;
            }
            amount = Mathf.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
            if (amount <= 0)
            {
                return false;
            }
            target.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            copy.m_equipped = false;
            m_inventory.Add(copy);
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0 && fromInventory != null)
        {
            fromInventory.m_inventory.Remove(item);
        }
        if (fromInventory != null && fromInventory != this)
        {
            fromInventory.Changed();
        }
        Changed();
        return true;
    }

    // Moves everything that fits: onto stacks of the same kind first, then into empty slots.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            foreach (ItemDrop.ItemData target in m_inventory.ToList())
            {
                if (item.m_stack <= 0)
                {
                    break;
                }
                if (target.IsSameType(item) && target.m_stack < target.m_shared.m_maxStackSize)
                {
                    MoveItemToThis(fromInventory, item, item.m_stack, target.m_gridPos.x, target.m_gridPos.y);
                }
            }
            if (item.m_stack > 0 && FindEmptySlot(out int x, out int y))
            {
                MoveItemToThis(fromInventory, item, item.m_stack, x, y);
            }
        }
    }

    // Reports a change to m_onChanged; the two flags ask for optional tidying, which is plain here.
    public void Changed(bool stackAll = false, bool sortItems = false)
    {
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Vegvisir);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab).GetStableHashCode() : 0);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(item.m_worldLevel);
        }
    }

    // Replaces the contents with what Save wrote, each stack cut to its item's maximum; items of
    // prefabs this game does not know are left out.
    public void Load(ZPackage pkg)
    {
        Version.Item version = (Version.Item)pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            (int _, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(pkg, version);
            if (item.m_dropPrefab != null)
            {
                item.m_stack = Mathf.Min(item.m_stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
                m_inventory.Add(item);
            }
        }
        Changed();
    }

    private bool FindEmptySlot(out int x, out int y)
    {
        for (y = 0; y < m_height; y++)
        {
            for (x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return true;
                }
            }
        }
        x = y = -1;
        return false;
    }
}

// A chest: its inventory lives in the object's ZDO, and the owner of the ZDO grants opening,
// stacking and taking all.
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public,
    }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public ZNetView m_rootObjectOverride;
    public GameObject m_open;
    public GameObject m_closed;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public uint m_lastRevision;
    public byte[] m_lastData;
    public bool m_loading;

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        Load();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false, false)
            ? m_name + "\nNo access"
            : m_name + (m_inventory.NrOfItems() == 0 ? " (empty)" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] Open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    // Asks the owner to open the chest; the answer opens it here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            return true;
        }
        long playerID = character is Player player ? player.GetPlayerID() : 0L;
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RPC_RequestOpen", playerID);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    // Asks the owner to let the local player stack onto the chest's stacks.
    public void StackAll()
    {
        if (m_nview != null && m_nview.IsValid() && Player.m_localPlayer != null)
        {
            m_nview.InvokeRPC("RPC_RequestStack", Player.m_localPlayer.GetPlayerID());
        }
    }

    // Asks the owner to let the local player take everything.
    public void TakeAll()
    {
        if (m_nview != null && m_nview.IsValid() && Player.m_localPlayer != null)
        {
            m_nview.InvokeRPC("RPC_RequestTakeAll", Player.m_localPlayer.GetPlayerID());
        }
    }

    public bool CheckAccess(long playerID)
    {
        return m_privacy != PrivacySetting.Private || m_piece == null || m_piece.GetCreator() == playerID;
    }

    public bool IsInUse()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved()
    {
        return !IsInUse();
    }

    // Drops every item at the chest, as when it is destroyed.
    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        }
        m_inventory.m_inventory.Clear();
        m_inventory.Changed();
    }

    // Writes the inventory into the ZDO.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        m_lastData = pkg.GetArray();
        zdo.Set(ZDOVars.s_items, m_lastData);
        m_lastRevision = zdo.DataRevision;
    }

    // Reads the inventory from the ZDO when its data changed since the last read or write.
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision)
        {
            return;
        }
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        // Only other values of the ZDO changed: the items stay as they are.
        if (data != null && m_lastData != null && data.SequenceEqual(m_lastData))
        {
            m_lastRevision = zdo.DataRevision;
            return;
        }
        m_lastData = data;
        if (data != null)
        {
            m_loading = true;
            try
            {
                m_inventory.Load(new ZPackage(data));
            }
            finally
            {
                m_loading = false;
            }
        }
        m_lastRevision = zdo.DataRevision;
    }

    // Each frame: what another copy wrote into the ZDO is read in.
    public void Update()
    {
        Load();
    }

    // The inventory changed: the owner writes it back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnContainerChanged()
    {
        if (m_loading)
        {
            return;
        }
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            Save();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        Grant(uid, playerID, "RPC_OpenResponse");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        Player player = Granted(granted);
        if (player == null)
        {
            return;
        }
        SetInUse(true);
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(this);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestStack(long uid, long playerID)
    {
        Grant(uid, playerID, "RPC_StackResponse");
    }

    // Granted: the local player's items go onto the chest's stacks of the same kind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long uid, bool granted)
    {
        Player player = Granted(granted);
        if (player == null)
        {
            return;
        }
        Inventory from = player.GetInventory();
        int moved = 0;
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
        {
            if (item.m_equipped)
            {
                continue;
            }
            foreach (ItemDrop.ItemData target in m_inventory.GetAllItems().ToList())
            {
                if (item.m_stack <= 0)
                {
                    break;
                }
                int room = target.m_shared.m_maxStackSize - target.m_stack;
                if (room > 0 && target.IsSameType(item))
                {
                    int n = Mathf.Min(room, item.m_stack);
                    if (m_inventory.MoveItemToThis(from, item, n, target.m_gridPos.x, target.m_gridPos.y))
                    {
                        moved += n;
                    }
                }
            }
        }
        player.Message(MessageHud.MessageType.Center, "Stacked " + moved);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        Grant(uid, playerID, "RPC_TakeAllResponse");
    }

    // Granted: everything that fits goes into the local player's inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        Player player = Granted(granted);
        if (player == null)
        {
            return;
        }
        player.GetInventory().MoveAll(m_inventory);
    }

    // On the asker: the local player when the owner granted the chest, its items read afresh;
    // a refusal is told, and null comes back for it as for no player.
    private Player Granted(bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return null;
        }
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return null;
        }
        Load();
        return player;
    }

    // On the owner: a chest that is free and open to the player is handed over to the asker.
    private void Grant(long uid, long playerID, string response)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        if (IsInUse() || !CheckAccess(playerID))
        {
            m_nview.InvokeRPC(uid, response, false);
            return;
        }
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, response, true);
    }
}

// A player's tomb: a container of the dead player's items.
public class TombStone : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        Building,
        Furniture,
    }

    public enum ComfortGroup
    {
        None,
        Fire,
        Bed,
        Banner,
        Chair,
        Table,
        Carpet,
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    // Every piece in the world.
    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_canBeRemoved = true;
    public ZNetView m_nview;
    public long m_creator;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
        }
    }

    public void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
    }

    public bool IsPlacedByPlayer()
    {
        return GetCreator() != 0L;
    }

    public int GetComfort()
    {
        return m_comfort;
    }

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, p) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    // Drops the recoverable build cost at the piece.
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement == null || requirement.m_resItem == null || !requirement.m_recover)
            {
                continue;
            }
            ItemDrop.ItemData item = requirement.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = requirement.m_resItem.gameObject;
            int left = requirement.m_amount;
            int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int n = Mathf.Min(left, max);
                ItemDrop.DropItem(item, n, transform.position + Vector3.up, Quaternion.identity);
                left -= n;
            }
        }
    }
}

// A build tool's list of pieces.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

// Health of a built piece and its wear states.
public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public float m_health = 100f;
    public float m_healthLeft = -1f;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_healthLeft < 0f)
        {
            m_healthLeft = m_health;
        }
    }

    // The hit is applied where the piece is owned (hits do not travel between peers here).
    public void Damage(HitData hit)
    {
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        m_healthLeft -= hit.GetTotalDamage();
        if (m_healthLeft <= 0f)
        {
            Destroy();
        }
    }

    public float GetHealthPercentage()
    {
        return m_health > 0f ? Mathf.Clamp01(m_healthLeft / m_health) : 0f;
    }

    public bool Repair()
    {
        if (m_healthLeft >= m_health)
        {
            return false;
        }
        m_healthLeft = m_health;
        return true;
    }

    // Taken down by a builder: the build cost and the contents come back.
    public void Remove()
    {
        Piece piece = GetComponent<Piece>();
        if (piece != null)
        {
            piece.DropResources();
        }
        Destroy();
    }

    // Broken: the contents drop and the piece leaves the world.
    public void Destroy()
    {
        Container container = GetComponent<Container>();
        if (container != null)
        {
            container.DropAllItems();
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Does nothing here, whereas the game briefly highlights the piece's renderers.
    /// </summary>
    public void Highlight()
    {
    }
}

public class CraftingStation : MonoBehaviour
{
    // Every station in the world.
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
    public float m_useDistance = 2f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire;
    public bool m_showBasicRecipies;
    public bool m_canRepair = true;
    public bool m_upgrader;
    public bool m_hasCraftTab;
    public Skills.SkillType m_craftingSkill;
    public GameObject m_areaMarker;
    public GameObject m_inUseObject;
    public GameObject m_haveFireObject;
    public Transform m_connectionPoint;
    public Transform m_roofCheckPoint;
    public Collider m_effectAreaCollider;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public int m_useAnimation;

    public void Awake()
    {
        m_allStations.Add(this);
    }

    public void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    // 1, plus one per kind of extension of this station within the extension's reach (each one
    // counts when the extension stacks).
    public int GetLevel(bool checkExtensions = true)
    {
        int level = 1;
        if (!checkExtensions)
        {
            return level;
        }
        var kinds = new HashSet<string>();
        foreach (StationExtension extension in FindObjectsByType<StationExtension>(FindObjectsSortMode.None))
        {
            if (extension.m_craftingStation == null || extension.m_craftingStation.m_name != m_name
                || Vector3.Distance(extension.transform.position, transform.position) > extension.m_maxStationDistance)
            {
                continue;
            }
            if (extension.m_stack || kinds.Add(Utils.GetPrefabName(extension.gameObject)))
            {
                level++;
            }
        }
        return level;
    }
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack = true;
    public bool m_continousConnection;
    public Vector3 m_connectionOffset;
    public GameObject m_connectionPrefab;

    public void PokeEffect()
    {
    }
}

// A crop or other thing picked by hand: the picker gets the item.
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public bool m_picked;
    public bool m_pickedLocal;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_picked = m_nview.GetZDO().GetBool("picked", false);
    }

    public string GetHoverText()
    {
        if (m_picked)
        {
            return "";
        }
        string text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_picked || m_nview == null || !m_nview.IsValid() || m_itemPrefab == null)
        {
            return false;
        }
        m_pickedLocal = true;
        Inventory inventory = character != null ? character.GetInventory() : null;
        if (inventory == null || !inventory.AddItem(m_itemPrefab, m_amount))
        {
            ItemDrop drop = m_itemPrefab.GetComponent<ItemDrop>();
            if (drop != null)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = m_itemPrefab;
                ItemDrop.DropItem(item, m_amount, transform.position + Vector3.up, Quaternion.identity);
            }
        }
        m_nview.InvokeRPC("RPC_SetPicked", true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void RPC_SetPicked(long sender, bool picked)
    {
        SetPicked(picked);
    }

    // Picked or regrown; the owner keeps the state in the ZDO. What does not grow again (no
    // respawn time, as a crop) leaves the world once picked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("picked", picked);
            if (picked && m_respawnTimeMinutes <= 0f && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }
}

// A merchant.
public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 1;
    }

    // An item the trader takes when it is used on him.
    [Serializable]
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
    }

    [Serializable]
    public class ConditionalDialog
    {
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();
    public List<ConditionalDialog> m_randomTalkConditionals = new List<ConditionalDialog>();
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();

    // Greets the user; the store screen itself is plain.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (character != null && m_randomStartTrade.Count > 0)
        {
            character.Message(MessageHud.MessageType.Center, m_randomStartTrade[UnityEngine.Random.Range(0, m_randomStartTrade.Count)]);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null || item.m_dropPrefab == null
            || !m_useItems.Any(u => u.m_prefab != null && u.m_prefab.name == item.m_dropPrefab.name))
        {
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Trade";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        return m_name;
    }
}

public enum DestructibleType
{
    Default,
    Tree,
}

// Rocks, stumps and the like: hits wear them down until they leave the world.
public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType;
    public float m_health = 10f;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public DestructibleType GetDestructibleType()
    {
        return m_destructibleType;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null)
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            RemoveFromWorld(gameObject);
        }
    }

    public static void RemoveFromWorld(GameObject go)
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Destroy(go);
        }
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null)
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            Destructible.RemoveFromWorld(gameObject);
        }
    }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null)
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            Destructible.RemoveFromWorld(gameObject);
        }
    }
}

// The game's item database.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Rebuilds the name-hash lookup from m_items.
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.Count != m_items.Count)
        {
            UpdateRegisters();
        }
        return m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        return m_recipes.FirstOrDefault(r => r != null && r.m_item != null && item != null
            && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.FirstOrDefault(s => s != null && s.name.GetStableHashCode() == nameHash);
    }
}

public class Chair : MonoBehaviour
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public string m_attachAnimation = "attach_chair";
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
}

public class ItemStand : MonoBehaviour
{
    public Transform m_attachOther;

    // The item's child named "attach", shown on a stand, or null.
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item != null ? item.transform.Find("attach") : null;
        return attach != null ? attach.gameObject : null;
    }

    public static GameObject GetAttachGameObject(GameObject prefab)
    {
        return prefab;
    }
}

public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_fullObject;
    public GameObject m_emptyObject;
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxFuel;
}

// A fermenter: one item of a conversion goes in, ferments for m_fermentationDuration seconds of
// server time, and is tapped as the conversion's products. What is inside, and since when, live in
// the object's ZDO.
public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public enum Status
    {
        Empty,
        Fermenting,
        Ready,
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 1;
    }

    public string m_name = "Fermenter";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_fermentationDuration = 2400f;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    // The prefab name of the item fermenting, or "".
    public string GetContent()
    {
        return Zdo != null ? Zdo.GetString("Content", "") : "";
    }

    public Status GetStatus()
    {
        if (GetContent() == "")
        {
            return Status.Empty;
        }
        double started = Zdo.GetLong("StartTime", 0L) / 1000d;
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
        return now - started >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        ItemConversion conversion = GetItemConversion(GetContent());
        string content = conversion != null ? conversion.m_from.m_itemData.m_shared.m_name : GetContent();
        string text;
        switch (GetStatus())
        {
            case Status.Ready:
                text = m_name + " (" + content + ", ready)\n[<color=yellow><b>$KEY_Use</b></color>] Tap";
                break;
            case Status.Fermenting:
                double left = m_fermentationDuration - (ZNet.instance.GetTimeSeconds() - Zdo.GetLong("StartTime", 0L) / 1000d);
                text = m_name + " (" + content + ", fermenting, " + Mathf.CeilToInt((float)left / 60f) + " min left)";
                break;
            default:
                text = m_name + " (empty)\n[<color=yellow><b>$KEY_Use</b></color>] Add";
                break;
        }
        return Localization.instance.Localize(text);
    }

    // Empty: the first item of the user's inventory that ferments here goes in. Ready: tapped.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || Zdo == null)
        {
            return false;
        }
        switch (GetStatus())
        {
            case Status.Ready:
                Tap();
                return true;
            case Status.Empty:
                ItemDrop.ItemData item = user.GetInventory().GetAllItems()
                    .FirstOrDefault(i => i.m_dropPrefab != null && GetItemConversion(i.m_dropPrefab.name) != null);
                if (item == null)
                {
                    user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                    return false;
                }
                return AddItem(user, item);
            default:
                return false;
        }
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return GetStatus() == Status.Empty && item != null && item.m_dropPrefab != null
            && GetItemConversion(item.m_dropPrefab.name) != null && AddItem(user, item);
    }

    private bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        string prefab = item.m_dropPrefab.name;
        if (!user.GetInventory().RemoveOneItem(item))
        {
            return false;
        }
        Zdo.Set("Content", prefab);
        Zdo.Set("StartTime", (long)(ZNet.instance.GetTimeSeconds() * 1000d));
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        return true;
    }

    // The products drop out at the fermenter, one stack of them, and it is empty again.
    private void Tap()
    {
        ItemConversion conversion = GetItemConversion(GetContent());
        Zdo.Set("Content", "");
        Zdo.Set("StartTime", 0L);
        if (conversion == null || conversion.m_to == null)
        {
            return;
        }
        ItemDrop.ItemData item = conversion.m_to.m_itemData.Clone();
        item.m_dropPrefab = conversion.m_to.gameObject;
        ItemDrop.DropItem(item, conversion.m_producedItems, transform.position + transform.forward + Vector3.up * 0.5f, Quaternion.identity);
    }
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_useFuel;
}

public class Ship : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The ship the local player stands on, or null.
    public static Ship GetLocalShip()
    {
        return Player.m_localPlayer != null ? Player.m_localPlayer.GetStandingOnShip() : null;
    }
}

// What takes text typed in by a player.
public interface TextReceiver
{
}

public class Sign : MonoBehaviour, TextReceiver
{
}

public class Switch : MonoBehaviour
{
}

// A ward: inside its radius only its creator and the players it permits have access.
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public CircleProjector m_areaMarker;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsEnabled()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false);
    }

    // The local player's access at a point: true when no enabled ward covers it, or one of those
    // that do admits the player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        bool covered = false;
        foreach (PrivateArea area in FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
        {
            if (!area.IsEnabled() || Vector3.Distance(area.transform.position, point) > area.m_radius + radius)
            {
                continue;
            }
            if (area.Admits(playerID))
            {
                return true;
            }
            covered = true;
        }
        return !covered;
    }

    private bool Admits(long playerID)
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_creator, 0L) == playerID)
        {
            return true;
        }
        int count = zdo.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < count; i++)
        {
            if (zdo.GetLong("pu_id" + i, 0L) == playerID)
            {
                return true;
            }
        }
        return false;
    }
}

public class Plant : MonoBehaviour
{
}

// The ring that shows a radius on the ground.
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public bool m_sliceLines;

    /// <summary>
    /// Builds nothing here, whereas the game lays out m_nrOfSegments marker segments around
    /// m_radius.
    /// </summary>
    public void CreateSegments()
    {
    }
}

// An area around a piece (a fire's heat, a base): its sphere collider gives its reach.
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
    }

    public Type m_type = Type.None;
    public string m_statusEffect = "";
    public bool m_playerOnly;

    // The first area of the type that reaches within radius of the point, or null.
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f)
    {
        foreach (EffectArea area in FindObjectsByType<EffectArea>(FindObjectsSortMode.None))
        {
            if ((area.m_type & type) == 0)
            {
                continue;
            }
            SphereCollider sphere = area.GetComponent<SphereCollider>();
            float reach = sphere != null ? sphere.radius * area.transform.lossyScale.x : 0f;
            if (Vector3.Distance(area.transform.position, point) <= reach + radius)
            {
                return area;
            }
        }
        return null;
    }
}
