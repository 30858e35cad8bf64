// Stand-in for the modding library's managers: console commands, prefabs, pieces and items are
// registered into the game stand-in (its console, ZNetScene, ObjectDB, piece tables and fermenters).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>Makes custom console commands runnable from the game's console.</summary>
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name))
            {
                Logger.LogWarning("A console command without a name was not added");
                return;
            }
            if (_commands.Any(c => c.Name == cmd.Name))
            {
                Logger.LogWarning($"Console command {cmd.Name} was already added");
                return;
            }
            _commands.Add(cmd);
            global::Console.Commands[cmd.Name] = args => cmd.Run(args);
        }
    }

    /// <summary>
    /// Finds the game's prefabs, clones them into new prefabs and registers custom prefabs into
    /// ZNetScene.
    /// </summary>
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once the game's prefabs can be found and cloned.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        /// <summary>
        /// For the host, once ZNetScene.instance and ObjectDB.instance hold the game's prefabs:
        /// raises OnVanillaPrefabsAvailable (each handler on its own, a failing one is logged),
        /// then registers every custom prefab, piece, item, status effect and conversion into them.
        /// </summary>
        public static void InvokeOnVanillaPrefabsAvailable()
        {
            var handlers = OnVanillaPrefabsAvailable;
            if (handlers != null)
            {
                foreach (Action handler in handlers.GetInvocationList())
                {
                    try { handler(); }
                    catch (Exception e) { Logger.LogError($"OnVanillaPrefabsAvailable handler {handler.Method.Name} failed: {e}"); }
                }
            }
            Instance.RegisterAll();
            PieceManager.Instance.RegisterAll();
            ItemManager.Instance.RegisterAll();
        }

        /// <summary>A custom prefab, else the game's prefab or item of that name; null if none or destroyed.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null) return prefab;
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab.OrNull();
        }

        /// <summary>
        /// A copy of the named prefab under the given name, kept under an inactive holder so it
        /// does not run as a scene object; null if there is no such prefab.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Logger.LogWarning($"Could not clone {name}: no prefab {baseName}");
                return null;
            }
            if (_container == null)
            {
                _container = new GameObject("JotunnPrefabs");
                _container.SetActive(false);
                Object.DontDestroyOnLoad(_container);
            }
            GameObject clone = Object.Instantiate(source, _container.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Registers a custom prefab so GetPrefab and ZNetScene find it.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            if (_prefabs.TryGetValue(prefab.name, out GameObject known) && known != null && known != prefab)
            {
                Logger.LogWarning($"Prefab {prefab.name} was already added");
                return;
            }
            _prefabs[prefab.name] = prefab;
            RegisterInScene(prefab);
        }

        internal void RegisterAll()
        {
            foreach (var prefab in _prefabs.Values) RegisterInScene(prefab);
        }

        private static void RegisterInScene(GameObject prefab)
        {
            var scene = ZNetScene.instance;
            if (scene == null || prefab == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>Any loaded object by name: custom prefabs, the game's prefabs, then every other loaded object.</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
            {
                GameObject prefab = Instance.GetPrefab(name);
                if (prefab != null)
                {
                    if (prefab is T asObject) return asObject;
                    if (typeof(Component).IsAssignableFrom(typeof(T)) && prefab.GetComponent(typeof(T)) is T component)
                        return component;
                }
                return Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o != null && o.name == name);
            }
        }
    }

    /// <summary>
    /// Registers custom pieces into ZNetScene and into their piece table: any loaded object named
    /// like PieceConfig.PieceTable (e.g. "_HammerPieceTable") that has a PieceTable component.
    /// </summary>
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly Dictionary<string, CustomPiece> _pieces = new Dictionary<string, CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid())
            {
                Logger.LogWarning("An invalid custom piece was not added");
                return false;
            }
            string name = customPiece.PiecePrefab.name;
            if (_pieces.ContainsKey(name))
            {
                Logger.LogWarning($"Piece {name} was already added");
                return false;
            }
            _pieces[name] = customPiece;
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            RegisterInTable(customPiece);
            return true;
        }

        /// <summary>The custom piece registered under this prefab name; null if none.</summary>
        public CustomPiece GetPiece(string pieceName)
        {
            return pieceName != null && _pieces.TryGetValue(pieceName, out CustomPiece piece) ? piece : null;
        }

        internal void RegisterAll()
        {
            foreach (var piece in _pieces.Values) RegisterInTable(piece);
        }

        private static void RegisterInTable(CustomPiece piece)
        {
            var table = PrefabManager.Cache.GetPrefab<PieceTable>(piece.PieceTable);
            if (table == null) return;
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }
    }

    /// <summary>Registers custom items, their recipes, status effects and fermenter conversions into the game.</summary>
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly Dictionary<string, CustomItem> _items = new Dictionary<string, CustomItem>();
        private readonly List<CustomStatusEffect> _statusEffects = new List<CustomStatusEffect>();
        private readonly List<CustomItemConversion> _conversions = new List<CustomItemConversion>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid())
            {
                Logger.LogWarning("An invalid custom item was not added");
                return false;
            }
            string name = customItem.ItemPrefab.name;
            if (_items.ContainsKey(name))
            {
                Logger.LogWarning($"Item {name} was already added");
                return false;
            }
            _items[name] = customItem;
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            RegisterItem(customItem);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || !customStatusEffect.IsValid())
            {
                Logger.LogWarning("An invalid custom status effect was not added");
                return false;
            }
            if (_statusEffects.Any(s => s.StatusEffect == customStatusEffect.StatusEffect)) return false;
            _statusEffects.Add(customStatusEffect);
            RegisterStatusEffect(customStatusEffect);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion itemConversion)
        {
            if (itemConversion?.Config == null)
            {
                Logger.LogWarning("An empty item conversion was not added");
                return false;
            }
            _conversions.Add(itemConversion);
            RegisterConversion(itemConversion);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (var item in _items.Values) RegisterItem(item);
            foreach (var effect in _statusEffects) RegisterStatusEffect(effect);
            foreach (var conversion in _conversions) RegisterConversion(conversion);
        }

        private static void RegisterItem(CustomItem item)
        {
            var db = ObjectDB.instance;
            if (db == null) return;
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            db.m_itemByHash[item.ItemPrefab.name.GetStableHashCode()] = item.ItemPrefab;
            if (item.Recipe != null && !db.m_recipes.Contains(item.Recipe)) db.m_recipes.Add(item.Recipe);
        }

        private static void RegisterStatusEffect(CustomStatusEffect effect)
        {
            var db = ObjectDB.instance;
            if (db == null) return;
            if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
        }

        // Added to every prefab of the configured station that has a Fermenter.
        private static void RegisterConversion(CustomItemConversion conversion)
        {
            var config = conversion.Config;
            var from = PrefabManager.Instance.GetPrefab(config.FromItem)?.GetComponent<ItemDrop>();
            var to = PrefabManager.Instance.GetPrefab(config.ToItem)?.GetComponent<ItemDrop>();
            var station = PrefabManager.Instance.GetPrefab(config.Station)?.GetComponent<Fermenter>();
            if (from == null || to == null || station == null) return;
            if (station.m_conversion.Any(c => c.m_from == from)) return;
            station.m_conversion.Add(new Fermenter.ItemConversion
            {
                m_from = from,
                m_to = to,
                m_producedItems = config.ProducedItems
            });
        }
    }

    /// <summary>Renders prefabs to icons; without a renderer every icon is a blank sprite.</summary>
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }

            public Quaternion Rotation { get; set; } = Quaternion.identity;

            public int Width { get; set; } = 128;

            public int Height { get; set; } = 128;

            public bool UseCache { get; set; } = true;
        }

        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest?.Target == null) return null;
            return new Sprite { name = renderRequest.Target.name + "_Icon" };
        }
    }
}
