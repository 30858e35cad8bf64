/*
 * Keeps per-world storage settings, answers MultiUserChest requests for locked chests, stores
 * request tables as bytes and looks up item names. ItemOverrides holds the item-to-category
 * overrides and custom categories in StorageCategories, and writes them after each change to a
 * binary file named after the world. Start must run first, because Save does nothing while no path
 * is set. MultiUserChestCompat puts one Harmony prefix on MultiUserChest's request handlers and
 * finds each one's reply types by reflection. TableData turns a list of BaseRequest entries into
 * ZPackage bytes and back, and ItemNames builds its prefab-to-name cache from ObjectDB the first
 * time it is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using ValdeTra.Caravan;
using UnityEngine;

namespace ValdeTra.Storage
{
    /// <summary>
    /// The live collections are in StorageCategories. Set, Create and Delete build new collections
    /// and hand them over with SetOverrides or SetCustom. Rename and SetIcon change the matching
    /// category object directly. Every change that succeeds calls Save straight away.
    /// </summary>
    internal static class ItemOverrides
    {
        /// <summary>
        /// Version 1 files hold only the overrides. Version 2 adds the id counter and the custom
        /// list after them. Load accepts versions 1 and 2.
        /// </summary>
        private const int SaveVersion = 2;
        /// <summary>
        /// Set checks this cap only when it adds a prefab that has no override yet. Replacing an
        /// existing override works even at the cap, and Load does not check it.
        /// </summary>
        internal const int MaxOverrides = 2000;
        internal const int MaxCustom = 20;
        internal const int MaxNameLength = 24;
        /// <summary>
        /// Custom ids are "u" followed by this counter. It is saved with the file and only ever
        /// goes up, so a deleted id such as "u2" is not given out again in the same world.
        /// </summary>
        private static int _nextCustom = 1;

        /// <summary>
        /// Stays null until Start runs. While it is null or empty, Save returns without writing
        /// anything.
        /// </summary>
        private static string _savePath;

        /// <summary>
        /// The order matters. The path is set before Load reads it, and the custom categories are
        /// registered before the check for missing categories, so overrides that point to a custom
        /// category are kept.
        /// </summary>
        internal static void Start(ZNet znet)
        {
            _savePath = WorldPath(znet, "storage_items");
            // Resetting the counter means a world with no file, or a version 1 file, starts again
            // at "u1" instead of going on from the last world loaded.
            _nextCustom = 1;
            List<StorageCategory> custom = new List<StorageCategory>();
            Dictionary<string, string> loaded = Load(custom);
            StorageCategories.SetCustom(custom);
            int dropped = 0;
            // If no categories are known yet, this check is skipped and every loaded override is
            // kept as it is.
            if (StorageCategories.All.Count > 0)
            {
                // ToList copies the keys first, because removing entries from a Dictionary while
                // looping over it throws an exception.
                foreach (string prefab in loaded.Where(p => !StorageCategories.Exists(p.Value)).Select(p => p.Key).ToList())
                {
                    loaded.Remove(prefab);
                    dropped++;
                }
            }
            StorageCategories.SetOverrides(loaded);
            if (dropped > 0)
            {
                Plugin.Log.LogInfo($"Storage: {dropped} item categories pointed to categories that are gone and were set back to auto");
                // Writes the pruned map back to the file, so the removed overrides do not come
                // back on the next load.
                Save();
            }
        }

        internal static string WorldPath(ZNet znet, string name)
        {
            // Splits the world name at every character that is not allowed in file names and joins
            // the pieces again. For example, "My:World" becomes "MyWorld". Adding the world UID
            // keeps worlds whose cleaned names match in separate files.
            string world = string.Concat(znet.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(Paths.ConfigPath, "ValdeTra", "boards", $"{name}_{world}_{znet.GetWorldUID()}.bin");
        }

        /// <summary>
        /// An empty or null category removes the override, so the item goes back to automatic
        /// sorting. Returns false only when a new prefab would push the map past MaxOverrides. In
        /// that case nothing is stored or saved.
        /// </summary>
        internal static bool Set(string prefab, string category)
        {
            Dictionary<string, string> next = Copy();
            if (string.IsNullOrEmpty(category))
            {
                next.Remove(prefab);
            }
            else
            {
                if (!next.ContainsKey(prefab) && next.Count >= MaxOverrides)
                {
                    return false;
                }
                next[prefab] = category;
            }
            StorageCategories.SetOverrides(next);
            Save();
            return true;
        }

        /// <summary>
        /// Makes a shallow copy of the live map, so a change can be built up without touching the
        /// map that StorageCategories is using.
        /// </summary>
        private static Dictionary<string, string> Copy()
        {
            Dictionary<string, string> copy = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in StorageCategories.OverrideMap)
            {
                copy[pair.Key] = pair.Value;
            }
            return copy;
        }

        /// <summary>
        /// Removes control characters and angle brackets, trims, cuts the text to MaxNameLength and
        /// trims again. For example, "  &lt;b&gt;Ores&lt;/b&gt;\n " becomes "bOres/b". A
        /// 30-character name keeps its first 24 characters, and the second trim can make it shorter
        /// still. Returns null for null input or for an empty result.
        /// </summary>
        internal static string CleanName(string name)
        {
            if (name == null) { return null; }
            string clean = new string(name.Where(c => !char.IsControl(c) && c != '<' && c != '>').ToArray()).Trim();
            if (clean.Length > MaxNameLength)
            {
                clean = clean.Substring(0, MaxNameLength).Trim();
            }
            return clean.Length > 0 ? clean : null;
        }

        /// <summary>
        /// Compares names ignoring case under the current culture. Entries in All are matched on
        /// both Name and NameEn. The exceptId exemption applies only to the Custom list, so a
        /// custom category can keep its own name when it is renamed.
        /// </summary>
        internal static bool NameTaken(string name, string exceptId)
        {
            foreach (StorageCategory preset in StorageCategories.All)
            {
                if (string.Equals(preset.Name, name, StringComparison.CurrentCultureIgnoreCase) ||
                    string.Equals(preset.NameEn, name, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return StorageCategories.Custom.Any(c => c.Id != exceptId &&
                                                     string.Equals(c.Name, name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Returns null once MaxCustom categories exist. Otherwise it appends the new category to a
        /// copy of the list and returns its id. The name and icon are stored exactly as given.
        /// </summary>
        internal static string Create(string name, string icon)
        {
            if (StorageCategories.Custom.Count >= MaxCustom)
            {
                return null;
            }
            // Post-increment: if the counter is 3, the id is "u3", the counter becomes 4, and Save
            // stores 4.
            string id = "u" + _nextCustom++;
            List<StorageCategory> next = new List<StorageCategory>(StorageCategories.Custom) { StorageCategories.NewCustom(id, name, icon) };
            StorageCategories.SetCustom(next);
            Save();
            return id;
        }

        internal static bool Rename(string id, string name)
        {
            // Sets both name fields to the same text, so NameTaken finds the new name through
            // either field.
            return Change(id, c => { c.Name = name; c.NameEn = name; });
        }

        internal static bool SetIcon(string id, string icon)
        {
            return Change(id, c => { c.Icon = icon; });
        }

        /// <summary>
        /// Returns false for an unknown id and does not save in that case.
        /// </summary>
        private static bool Change(string id, Action<StorageCategory> apply)
        {
            StorageCategory found = StorageCategories.Custom.FirstOrDefault(c => c.Id == id);
            if (found == null) { return false; }
            apply(found);
            Save();
            return true;
        }

        /// <summary>
        /// Returns -1 for an unknown id. Otherwise it returns how many overrides pointed at the
        /// deleted category and were removed, which sends those items back to automatic sorting.
        /// For example, deleting "u2" while three prefabs map to it returns 3.
        /// </summary>
        internal static int Delete(string id)
        {
            if (!StorageCategories.Custom.Any(c => c.Id == id))
            {
                return -1;
            }
            StorageCategories.SetCustom(StorageCategories.Custom.Where(c => c.Id != id).ToList());
            Dictionary<string, string> copy = Copy();
            List<string> fell = copy.Where(p => p.Value == id).Select(p => p.Key).ToList();
            foreach (string prefab in fell)
            {
                copy.Remove(prefab);
            }
            StorageCategories.SetOverrides(copy);
            Save();
            return fell.Count;
        }

        /// <summary>
        /// The layout is: version, override count, key/value pairs, id counter, custom count, then
        /// id, name and icon for each custom category. Load reads the fields in this same order. A
        /// null name or icon is written as "". Any failure is only logged, and the values in memory
        /// stay as they are.
        /// </summary>
        private static void Save()
        {
            if (string.IsNullOrEmpty(_savePath))
            {
                return;
            }

            try
            {
                ZPackage package = new ZPackage();
                package.Write(SaveVersion);
                package.Write(StorageCategories.OverrideMap.Count);
                foreach (KeyValuePair<string, string> pair in StorageCategories.OverrideMap)
                {
                    package.Write(pair.Key);
                    package.Write(pair.Value);
                }
                package.Write(_nextCustom);
                package.Write(StorageCategories.Custom.Count);
                foreach (StorageCategory custom in StorageCategories.Custom)
                {
                    package.Write(custom.Id);
                    package.Write(custom.Name ?? "");
                    package.Write(custom.Icon ?? "");
                }
                SafeFile.WriteAtomic(_savePath, package.GetArray());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Storage: could not save {_savePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Fills the custom list that is passed in and returns the overrides. A missing file gives
        /// empty results. A version outside 1–2, or any exception while reading, moves the file
        /// aside through SafeFile.Quarantine and returns empty data.
        /// </summary>
        private static Dictionary<string, string> Load(List<StorageCategory> custom)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (!File.Exists(_savePath))
            {
                return result;
            }

            try
            {
                ZPackage package = new ZPackage(File.ReadAllBytes(_savePath));
                int version = package.ReadInt();
                if (version < 1 || version > SaveVersion)
                {
                    SafeFile.Quarantine(_savePath, "Storage", $"unknown save version {version}");
                    return result;
                }
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string prefab = package.ReadString();
                    // If a prefab appears twice, the later entry overwrites the earlier one.
                    result[prefab] = package.ReadString();
                }
                // Version 1 files end here, so the counter keeps the value 1 that Start set.
                if (version >= 2)
                {
                    // Math.Max keeps the counter at 1 or above even if the file holds 0 or a
                    // negative number.
                    _nextCustom = Math.Max(1, package.ReadInt());
                    int customCount = package.ReadInt();
                    for (int i = 0; i < customCount; i++)
                    {
                        // C# evaluates arguments from left to right, so the three reads come out
                        // as id, name and icon, the order Save wrote them in.
                        custom.Add(StorageCategories.NewCustom(package.ReadString(), package.ReadString(), package.ReadString()));
                    }
                }
                Plugin.Log.LogInfo($"Storage: {result.Count} item categories chosen and {custom.Count} custom categories in this world");
            }
            catch (Exception ex)
            {
                SafeFile.Quarantine(_savePath, "Storage", ex.Message);
                // Both collections are cleared, so nothing read before the failure is used.
                result.Clear();
                custom.Clear();
            }
            return result;
        }
    }

    /// <summary>
    /// Refuses MultiUserChest's item requests for chests this mod has locked, answering them with
    /// MultiUserChest's own fallback response instead. MultiUserChest is not built against this mod,
    /// so this is done by its name and by reflection, and nothing runs when it is not installed.
    /// </summary>
    internal static class MultiUserChestCompat
    {
        /// <summary>
        /// One Route exists for each patched handler. It holds the request type to build from the
        /// incoming package, the fallback method closed over that handler's result type, that
        /// result type's WriteToPackage, and the name of the RPC to answer on.
        /// </summary>
        private sealed class Route
        {
            public Type Request;
            public MethodInfo Fallback;
            public MethodInfo Write;
            public string Response;
        }

        private const string HandlerType = "MultiUserChest.ContainerRPCHandler";
        private static Type _requestInterface;
        /// <summary>
        /// Keyed by method name, because a single prefix serves every patched handler and uses
        /// __originalMethod.Name to find its route.
        /// </summary>
        private static readonly Dictionary<string, Route> Routes = new Dictionary<string, Route>();

        /// <summary>
        /// Does nothing unless the MultiUserChest plugin is loaded. If FallbackResponse or IRequest
        /// cannot be found, no handler is patched. A handler is patched only when the method, its
        /// request type and its result's WriteToPackage are all found. Priority.First makes this
        /// prefix run before other prefixes on the same method.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.maxsch.valheim.MultiUserChest"))
            {
                return;
            }
            Type handler = AccessTools.TypeByName(HandlerType);
            MethodInfo fallback = handler != null ? AccessTools.Method(handler, "FallbackResponse") : null;
            _requestInterface = AccessTools.TypeByName("MultiUserChest.IRequest");
            if (fallback == null || _requestInterface == null)
            {
                Plugin.Log.LogWarning("MultiUserChest: its request handlers were not found (another version?), " +
                                      "locked chests are guarded by the opening only");
                return;
            }
            HarmonyMethod refuse = new HarmonyMethod(typeof(MultiUserChestCompat), nameof(RefuseLocked)) { priority = Priority.First };
            int patched = 0;
            // Each entry holds the handler method, the request class, the response class and the
            // RPC name used to send the reply.
            var handlers = new (string method, string request, string requestResult, string response)[]
            {
                ("RPC_RequestItemAdd", "RequestChestAdd", "RequestChestAddResponse", "MUC_RequestItemAddResponse"),
                ("RPC_RequestItemRemove", "RequestChestRemove", "RequestChestRemoveResponse", "MUC_RequestItemRemoveResponse"),
                ("RPC_RequestItemConsume", "RequestConsume", "RequestConsumeResponse", "MUC_RequestItemConsumeResponse"),
                ("RPC_RequestItemMove", "RequestMove", "RequestMoveResponse", "MUC_RequestItemMoveResponse"),
                ("RPC_RequestDrop", "RequestDrop", "RequestDropResponse", "MUC_RequestItemDropResponse"),
            };
            foreach ((string method, string request, string requestResult, string response) in handlers)
            {
                MethodInfo original = AccessTools.Method(handler, method);
                Type requestType = AccessTools.TypeByName("MultiUserChest." + request);
                Type resultType = AccessTools.TypeByName("MultiUserChest." + requestResult);
                MethodInfo write = resultType != null ? AccessTools.Method(resultType, "WriteToPackage") : null;
                if (original == null || requestType == null || write == null)
                {
                    Plugin.Log.LogWarning($"MultiUserChest: {method} not found (another version?), it is not refused for locked chests");
                    continue;
                }
                // FallbackResponse is generic, so it is closed over this handler's result type.
                // For RPC_RequestItemAdd that type is RequestChestAddResponse.
                Routes[method] = new Route { Request = requestType, Fallback = fallback.MakeGenericMethod(resultType), Write = write, Response = response };
                harmony.Patch(original, prefix: refuse);
                patched++;
            }
            Plugin.Log.LogInfo($"MultiUserChest: {patched} of its item requests are refused while the sorter writes a chest");
        }

        /// <summary>
        /// Harmony fills sender, containerId and package from the original method's parameters of
        /// the same names. Returning true lets MultiUserChest handle the request, and returning
        /// false skips it. The request passes through when the method has no route, the game
        /// managers are missing, or the chest cannot be found.
        /// </summary>
        private static bool RefuseLocked(MethodBase __originalMethod, long sender, ZDOID containerId, ZPackage package)
        {
            if (!Routes.TryGetValue(__originalMethod.Name, out Route route) || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return true;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(containerId);
            ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
            Container container = view != null ? view.GetComponentInChildren<Container>() : null;
            // Only the owner of the container answers. On other peers, and for chests that are not
            // locked, the original handler runs.
            if (container == null || !view.IsOwner() || !StorageLocks.IsLocked(container))
            {
                return true;
            }
            try
            {
                // Uses the request type's constructor that takes a ZPackage. That constructor
                // reads from the package and moves its read position forward.
                object request = Activator.CreateInstance(route.Request, package);
                // The request is passed to the fallback only if it implements IRequest. Otherwise
                // null is passed.
                object result = route.Fallback.Invoke(null, new[] { _requestInterface.IsInstanceOfType(request) ? request : null });
                ZPackage answer = (ZPackage)route.Write.Invoke(result, null);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, route.Response, containerId, answer);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"MultiUserChest compat failed, the request is left to MultiUserChest: {ex}");
                package.SetPos(0);
                return true;
            }
        }
    }

    internal sealed class BaseRequest
    {
        public int Id;
        public string Title;
        public long AuthorId;
        public string AuthorName;
        /// <summary>
        /// True only when a reserve day has been recorded (-1 means none) and at least one line has
        /// a reserved amount above zero.
        /// </summary>
        public bool HasReserve => ReservedOnDay >= 0 && Lines.Any(l => l.Reserved > 0);
        public int ReservedOnDay = -1;
        public List<RequestLine> Lines = new List<RequestLine>();
    }

    internal sealed class RequestLine
    {
        public string Prefab;
        public int Needed;
        public int Reserved;

        /// <summary>
        /// Shows the item's name in the current language, or the prefab name if ItemNames has none
        /// for it.
        /// </summary>
        public string DisplayName => ItemNames.Get(Prefab);
    }

    internal sealed class TableData
    {
        /// <summary>
        /// Id counter for new requests. It is stored in the data next to the requests.
        /// </summary>
        public int NextId = 1;
        public List<BaseRequest> Requests = new List<BaseRequest>();

        private const int FormatVersion = 1;

        /// <summary>
        /// Writes the version, NextId and the request count, then each request's fields followed by
        /// its lines. Read must follow the same order. A null title or author name is written as
        /// "".
        /// </summary>
        public byte[] Serialize()
        {
            ZPackage package = new ZPackage();
            package.Write(FormatVersion);
            package.Write(NextId);
            package.Write(Requests.Count);
            foreach (BaseRequest entry in Requests)
            {
                package.Write(entry.Id);
                package.Write(entry.Title ?? "");
                package.Write(entry.AuthorId);
                package.Write(entry.AuthorName ?? "");
                package.Write(entry.ReservedOnDay);
                package.Write(entry.Lines.Count);
                foreach (RequestLine line in entry.Lines)
                {
                    package.Write(line.Prefab);
                    package.Write(line.Needed);
                    package.Write(line.Reserved);
                }
            }
            return package.GetArray();
        }

        /// <summary>
        /// Remembers each source that has already failed, so a broken source is logged once per
        /// session. Every call without a source shares the key "".
        /// </summary>
        private static readonly HashSet<string> LoggedBroken = new HashSet<string>();

        /// <summary>
        /// Null or empty bytes, and any exception while reading, both give an empty table, so
        /// callers always get a usable object.
        /// </summary>
        public static TableData Deserialize(byte[] bytes, string source = null)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return new TableData();
            }

            try
            {
                return Read(bytes);
            }
            catch (Exception ex)
            {
                if (LoggedBroken.Add(source ?? ""))
                {
                    Plugin.Log.LogError($"Storage table {source}: request data not readable, ignored: {ex.Message}");
                }
                return new TableData();
            }
        }

        private static TableData Read(byte[] bytes)
        {
            {
                TableData table = new TableData();
                ZPackage package = new ZPackage(bytes);
                int version = package.ReadInt();
                // A version mismatch returns an empty table with only a warning. Nothing is
                // thrown, so it is not recorded in LoggedBroken.
                if (version != FormatVersion)
                {
                    Plugin.Log.LogWarning($"Storage table: unknown data version {version}, requests not read");
                    return table;
                }
                table.NextId = package.ReadInt();
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    // Object initializers are evaluated in the order written, which matches the
                    // field order in Serialize.
                    BaseRequest entry = new BaseRequest
                    {
                        Id = package.ReadInt(),
                        Title = package.ReadString(),
                        AuthorId = package.ReadLong(),
                        AuthorName = package.ReadString(),
                        ReservedOnDay = package.ReadInt()
                    };
                    int lineCount = package.ReadInt();
                    for (int lineIndex = 0; lineIndex < lineCount; lineIndex++)
                    {
                        entry.Lines.Add(new RequestLine
                        {
                            Prefab = package.ReadString(),
                            Needed = package.ReadInt(),
                            Reserved = package.ReadInt()
                        });
                    }
                    table.Requests.Add(entry);
                }
                return table;
            }
        }
    }

    /// <summary>
    /// The cache is built once, the first time ObjectDB has items. Until then, Get returns the
    /// prefab name and both searches return empty lists. It is never rebuilt, so names keep the
    /// language that was active when it was built.
    /// </summary>
    internal static class ItemNames
    {
        private static Dictionary<string, string> _names;
        /// <summary>
        /// Holds only stackable items (maximum stack above 1) whose name was translated, sorted by
        /// name.
        /// </summary>
        private static List<KeyValuePair<string, string>> _requestable;

        internal static string Get(string prefab)
        {
            EnsureLoaded();
            return _names != null && _names.TryGetValue(prefab, out string name) ? name : prefab;
        }

        /// <summary>
        /// Matches the query against the translated name (culture-aware, ignoring case) and the
        /// prefab name (ordinal, ignoring case). Shorter names come first. OrderBy is stable, so
        /// names of equal length keep the alphabetical order from EnsureLoaded.
        /// </summary>
        internal static List<KeyValuePair<string, string>> Search(string query, int limit)
        {
            EnsureLoaded();
            if (_requestable == null || string.IsNullOrWhiteSpace(query))
            {
                return new List<KeyValuePair<string, string>>();
            }
            string q = query.Trim();
            return _requestable
                .Where(p => p.Value.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                            p.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(p => p.Value.Length)
                .Take(limit)
                .ToList();
        }

        // Every named prefab whose in-game name or prefab name holds the query.
        internal static List<string> SearchAll(string query, int limit)
        {
            EnsureLoaded();
            if (_names == null || string.IsNullOrWhiteSpace(query))
            {
                return new List<string>();
            }
            string q = query.Trim();
            // Searches every named item, not only stackable ones, but skips names that still begin
            // with "$". Names of equal length keep the dictionary's enumeration order. The result
            // holds prefab names only.
            return _names
                .Where(p => !p.Value.StartsWith("$") &&
                            (p.Value.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                             p.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(p => p.Value.Length)
                .Take(limit)
                .Select(p => p.Key)
                .ToList();
        }

        private static void EnsureLoaded()
        {
            if (_names != null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
            {
                return;
            }
            _names = new Dictionary<string, string>();
            _requestable = new List<KeyValuePair<string, string>>();
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Skips prefabs without an ItemDrop. If a prefab name appears twice, the first
                // entry is kept.
                if (item == null || _names.ContainsKey(prefab.name))
                {
                    continue;
                }
                string localized = Localization.instance.Localize(item.m_itemData.m_shared.m_name);
                _names[prefab.name] = localized;
                // A name that still begins with "$" is a localization token that was not
                // translated, so that item cannot be requested.
                if (item.m_itemData.m_shared.m_maxStackSize > 1 && !localized.StartsWith("$"))
                {
                    _requestable.Add(new KeyValuePair<string, string>(prefab.name, localized));
                }
            }
            _requestable.Sort((a, b) => string.Compare(a.Value, b.Value, StringComparison.CurrentCultureIgnoreCase));
        }
    }
}
