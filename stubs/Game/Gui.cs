// Stand-in for the game's screens, HUD, chat, console, camera and music: written from the plug-in's calls, holding only the members it uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public class InventoryGui : MonoBehaviour
{
    public class SplitSlider
    {
        public float value;
    }

    public class SplitDialog
    {
        public SplitSlider m_splitSlider = new SplitSlider();
    }

    public static InventoryGui instance;

    public bool m_visible;
    public Container m_currentContainer;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public ItemDrop.ItemData m_splitItem;
    public Inventory m_splitInventory;
    public SplitDialog m_splitDialog = new SplitDialog();
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public EffectList m_moveItemEffects = new EffectList();

    public void Awake()
    {
        instance = this;
        // The two grids the screen shows: the player's items and the open container's.
        m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        m_playerGrid.transform.SetParent(transform, false);
        m_containerGrid = new GameObject("ContainerGrid").AddComponent<InventoryGrid>();
        m_containerGrid.transform.SetParent(transform, false);
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    // Opens the inventory, with the container's contents beside it when one is given.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    // Closes the open container and leaves the inventory open.
    public void CloseContainer()
    {
        m_currentContainer?.SetInUse(false);
        m_currentContainer = null;
        m_dragItem = null;
        m_dragInventory = null;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer?.SetInUse(false);
        m_currentContainer = null;
        m_dragItem = null;
        m_dragInventory = null;
        OnSplitCancel();
    }

    // Makes the selected recipe's item (or raises the quality of the item being upgraded): the
    // recipe's resources are taken from the player's inventory, and nothing is made when one is
    // missing or the item does not fit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null || player == null)
        {
            return;
        }
        Inventory inventory = player.GetInventory();
        foreach (Piece.Requirement resource in m_craftRecipe.m_resources)
        {
            if (resource.m_resItem != null && inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name) < resource.m_amount)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
        }
        ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        item.m_stack = m_craftRecipe.m_amount;
        item.m_crafterID = player.GetPlayerID();
        item.m_crafterName = player.GetPlayerName();
        if (m_craftUpgradeItem == null && !inventory.CanAddItem(item))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        foreach (Piece.Requirement resource in m_craftRecipe.m_resources)
        {
            if (resource.m_resItem != null)
            {
                inventory.RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.m_amount);
            }
        }
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality++;
            return;
        }
        inventory.AddItem(item);
    }

    // A click on an item of the open container takes it (one item with the split modifier); a
    // move-click on an item of the player's grid puts the stack into the open container.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (item == null || m_currentContainer == null || Player.m_localPlayer == null)
        {
            return;
        }
        if (grid == m_playerGrid && mod == InventoryGrid.Modifier.Move)
        {
            Move(Player.m_localPlayer.GetInventory(), m_currentContainer.GetInventory(), item, item.m_stack);
        }
        else if (grid == m_containerGrid)
        {
            Take(item, mod == InventoryGrid.Modifier.Split ? 1 : item.m_stack);
        }
    }

    // A right click on an item of the open container takes one of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || grid != m_containerGrid || m_currentContainer == null || Player.m_localPlayer == null)
        {
            return;
        }
        Take(item, 1);
    }

    // Moves the slider's amount of the item being split to the other side: out of the container
    // into the player's inventory, or from the player's into the open container.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSplitOk()
    {
        if (m_splitItem != null && m_splitInventory != null && Player.m_localPlayer != null)
        {
            if (m_splitInventory != Player.m_localPlayer.GetInventory())
            {
                Move(m_splitInventory, m_splitItem, (int)m_splitDialog.m_splitSlider.value);
            }
            else if (m_currentContainer != null)
            {
                Move(m_splitInventory, m_currentContainer.GetInventory(), m_splitItem, (int)m_splitDialog.m_splitSlider.value);
            }
        }
        OnSplitCancel();
    }

    public void OnSplitCancel()
    {
        m_splitItem = null;
        m_splitInventory = null;
    }

    // Moves every item of the open container into the player's inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null)
        {
            return;
        }
        Inventory from = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
        {
            Move(from, item, item.m_stack);
        }
    }

    private void Take(ItemDrop.ItemData item, int amount)
    {
        Move(m_currentContainer.GetInventory(), item, amount);
    }

    private static void Move(Inventory from, ItemDrop.ItemData item, int amount)
    {
        Move(from, Player.m_localPlayer.GetInventory(), item, amount);
    }

    private static void Move(Inventory from, Inventory to, ItemDrop.ItemData item, int amount)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0)
        {
            return;
        }
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = amount;
        moved.m_equipped = false;
        // All of it went in, or what did not fit stays behind in moved.m_stack.
        int placed = to.AddItem(moved) ? amount : amount - moved.m_stack;
        if (placed > 0)
        {
            from.RemoveItem(item, placed);
        }
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move
    }

    public GameObject m_elementPrefab;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft,
        Center
    }

    public static MessageHud instance;

    public TextMeshProUGUI m_messageCenterText;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        // Prints the message to standard output, whereas the game's HUD shows it on screen. The
        // icon and insertFront arguments are not read here.
        System.Console.WriteLine("[Message " + type + "] " + text + (amount > 0 ? " x" + amount : ""));
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        // Prints to standard output, whereas the game queues an on-screen unlock notice. The icon
        // is not read here.
        System.Console.WriteLine("[Unlock] " + topic + ": " + description);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        EventArea
    }

    public class PinNameData
    {
        public TextMeshProUGUI PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public float m_worldSize;
        public PinNameData m_NamePinData;
    }

    // Size of one square of the explored map, in metres.
    public const float ExploreTile = 16f;

    public static Minimap instance;

    public bool m_open;
    public float m_exploreRadius = 100f;
    public readonly List<PinData> m_pins = new List<PinData>();
    // Squares of the map the local player has come near.
    public readonly HashSet<Vector2i> m_explored = new HashSet<Vector2i>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsOpen()
    {
        return instance != null && instance.m_open;
    }

    // Explores the squares within the explore radius of the local player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        Vector3 at = player.transform.position;
        int reach = Mathf.CeilToInt(m_exploreRadius / ExploreTile);
        int cx = Mathf.FloorToInt(at.x / ExploreTile);
        int cz = Mathf.FloorToInt(at.z / ExploreTile);
        for (int x = cx - reach; x <= cx + reach; x++)
        {
            for (int z = cz - reach; z <= cz + reach; z++)
            {
                float dx = (x + 0.5f) * ExploreTile - at.x;
                float dz = (z + 0.5f) * ExploreTile - at.z;
                if (dx * dx + dz * dz <= m_exploreRadius * m_exploreRadius)
                {
                    m_explored.Add(new Vector2i(x, z));
                }
            }
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        PinData pin = new PinData
        {
            m_name = name,
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_NamePinData = new PinNameData()
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public bool m_visible;
    // Stands in for a press of the menu key, read by the next Update.
    public bool m_menuKeyPressed;

    public void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    // The menu key opens or closes the in-game menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_menuKeyPressed)
        {
            m_menuKeyPressed = false;
            m_visible = !m_visible;
        }
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public bool m_freeFly;
    public Vector3 m_offset = new Vector3(0f, 2f, -4f);

    public void Awake()
    {
        instance = this;
    }

    // Follows the local player, then locks the cursor for play.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (!m_freeFly && player != null)
        {
            transform.position = player.transform.position + m_offset;
        }
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible() || StoreGui.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public bool m_userHidden;
    public bool m_visible = true;

    public void Awake()
    {
        instance = this;
    }

    public static bool IsUserHidden()
    {
        return instance != null && instance.m_userHidden;
    }

    public bool IsVisible()
    {
        return m_visible;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool m_hasFocus;

    public void Awake()
    {
        instance = this;
    }

    public bool HasFocus()
    {
        return m_hasFocus;
    }

    public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
    {
        // Prints to standard output instead of adding a line to the chat window as the game does.
        // The type and timestamp arguments are not read here.
        System.Console.WriteLine("[Chat] " + user + ": " + text);
    }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // Prints to standard output, whereas the game shows floating text over the talker. The
        // talker, offset, cullDistance, ttl and large arguments are not read here.
        System.Console.WriteLine("[Say] " + topic + ": " + text);
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    // Console commands by their first word; each gets the words after it.
    public static readonly Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>();

    public void Awake()
    {
        instance = this;
        // The game's own commands for admins: random events round the player.
        Commands["event"] = args => Print(args.Length > 0 && RandEventSystem.instance != null && Player.m_localPlayer != null
            && RandEventSystem.instance.SetRandomEventByName(args[0], Player.m_localPlayer.transform.position)
            ? "Event " + args[0] + " started" : "No event " + (args.Length > 0 ? args[0] : ""));
        Commands["stopevent"] = args =>
        {
            RandEventSystem.instance?.ResetRandomEvent();
            Print("Event stopped");
        };
    }

    public void Print(string text)
    {
        // Writes to standard output rather than to the in-game console window as the game's
        // console does.
        System.Console.WriteLine(text);
    }

    public void TryRunCommand(string line)
    {
        string[] words = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }
        if (Commands.TryGetValue(words[0], out Action<string[]> command))
        {
            command(words.Skip(1).ToArray());
        }
        else
        {
            Print("Unknown command: " + words[0]);
        }
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public bool m_visible;

    public void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public bool m_visible;

    public void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}

public class MusicMan : MonoBehaviour
{
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips;
        public float m_volume = 1f;
        public float m_fadeInTime = 3f;
        public bool m_alwaysFadeout;
        public bool m_loop = true;
        public bool m_resume;
        public bool m_enabled = true;
        public bool m_ambientMusic;
    }

    public static MusicMan instance;

    public List<NamedMusic> m_music = new List<NamedMusic>();
    public Dictionary<int, NamedMusic> m_musicHashes = new Dictionary<int, NamedMusic>();
    public NamedMusic m_currentMusic;

    public void Awake()
    {
        instance = this;
    }

    // What a player would hear, printed as a line: "[Music] <name>: <clip names>".
    public void TriggerMusic(string name)
    {
        if (m_musicHashes.TryGetValue(name.GetStableHashCode(), out NamedMusic music))
        {
            m_currentMusic = music;
            System.Console.WriteLine("[Music] " + name + ": " + string.Join(", ", (music.m_clips ?? new AudioClip[0]).Where(c => c != null).Select(c => c.name)));
        }
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public AudioMixerGroup m_guiMixer;

    public void Awake()
    {
        instance = this;
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips;
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    /// <summary>
    /// The anchor and offset arguments are not read here; the game uses them to place the tooltip.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 offset = default)
    {
        m_topic = topic;
        m_text = text;
    }

    public static void HideTooltip()
    {
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal
    }

    public static DamageText instance;

    public void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Does nothing here, whereas the game shows the text floating in the world at pos.
    /// </summary>
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
    }
}

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}

/// <summary>A light that dims with distance; plain here.</summary>
public class LightLod : MonoBehaviour
{
}
