// Small working replacement of the config-sync library: server-controlled settings follow the
// server's values, a locking setting keeps them read-only for non-admins, client-only settings stay local.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ConditionalConfigSync
{
    public enum ConfigSyncMode
    {
        /// <summary>Each player keeps their own value.</summary>
        ClientOnly,

        /// <summary>The server's value applies to everyone connected to it.</summary>
        GroupSyncedByServerSettings
    }

    /// <summary>
    /// The settings of one mod, kept equal to the server's. The server (or a game with no network)
    /// is the source of truth: its values stay as set, and each change is sent to every client.
    /// A client asks for the values when the network starts and applies what it receives; its own
    /// changes go to the server, or are undone while the lock is on and the player is no admin.
    /// </summary>
    public class ConfigSync
    {
        private static readonly List<ConfigSync> All = new List<ConfigSync>();
        private static readonly ManualLogSource Log = new ManualLogSource("ConditionalConfigSync");
        private static ZRoutedRpc _registeredOn;

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _synced = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // The server's value of each setting as last known here (the value it was bound with, then
        // each value set on the server, sent by it, or sent to it unlocked), restored when a locked
        // change is undone.
        private readonly Dictionary<ConfigDefinition, string> _serverValues = new Dictionary<ConfigDefinition, string>();
        private ConfigEntry<bool> _lockingEntry;
        private bool _applying;

        public ConfigSync(string name)
        {
            Name = name;
            lock (All) All.Add(this);
            // Made after the network started: its messages are registered at once.
            if (ZRoutedRpc.instance != null && _registeredOn == ZRoutedRpc.instance) Register(ZRoutedRpc.instance);
        }

        public string Name { get; }

        public string DisplayName { get; set; }

        public string CurrentVersion { get; set; }

        public string MinimumRequiredVersion { get; set; }

        public bool ModRequired { get; set; }

        private string ValuesRpc => "ConfigSync_Values_" + Name;

        private string RequestRpc => "ConfigSync_Request_" + Name;

        private string ChangeRpc => "ConfigSync_Change_" + Name;

        private string Label => string.IsNullOrEmpty(DisplayName) ? Name : DisplayName;

        /// <summary>True where this process decides the values: the server, or a game with no network.</summary>
        private static bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();

        private static bool IsAdmin => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

        /// <summary>
        /// Locked: server-controlled settings cannot be changed from here. The server's value of the
        /// locking setting decides, so a local change of the lock itself is refused too.
        /// </summary>
        private bool IsLocked => _lockingEntry != null && !IsSourceOfTruth && !IsAdmin
            && (_serverValues.TryGetValue(_lockingEntry.Definition, out string text) ? text == "true" : _lockingEntry.Value);

        /// <summary>The setting that, while true, lets only admins change server-controlled settings.</summary>
        public void AddLockingConfigEntry(ConfigEntry<bool> lockingConfig)
        {
            _lockingEntry = lockingConfig;
        }

        public void AddConfigEntry<T>(ConfigEntry<T> entry, ConfigSyncMode mode)
        {
            if (mode == ConfigSyncMode.ClientOnly) return;
            _synced[entry.Definition] = entry;
            _serverValues[entry.Definition] = entry.GetSerializedValue();
            entry.SettingChanged += (_, __) => OnLocalChange(entry);
        }

        /// <summary>
        /// For the host, once ZRoutedRpc.instance exists (a world started or joined): registers the
        /// sync messages, and on a client asks the server for its values.
        /// </summary>
        public static void RegisterRpcs()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            ConfigSync[] all;
            lock (All) all = All.ToArray();
            if (_registeredOn != rpc)
            {
                _registeredOn = rpc;
                foreach (var sync in all) sync.Register(rpc);
            }
            if (IsSourceOfTruth) return;
            foreach (var sync in all)
            {
                var request = new ZPackage();
                request.Write(sync.CurrentVersion ?? "");
                rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), sync.RequestRpc, request);
            }
        }

        private void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(ValuesRpc, RPC_Values);
            rpc.Register<ZPackage>(RequestRpc, RPC_Request);
            rpc.Register<ZPackage>(ChangeRpc, RPC_Change);
        }

        private void OnLocalChange(ConfigEntryBase entry)
        {
            if (_applying) return;
            if (IsSourceOfTruth)
            {
                // The server's own change goes out to every client.
                _serverValues[entry.Definition] = entry.GetSerializedValue();
                Send(ZRoutedRpc.Everybody, ValuesRpc, new[] { entry });
                return;
            }
            if (IsLocked)
            {
                Log.LogWarning($"{Label}: {entry.Definition} is locked by the server");
                if (_serverValues.TryGetValue(entry.Definition, out string text)) Apply(entry, text);
                return;
            }
            // Not locked: the server takes the change and sends it back as its value.
            _serverValues[entry.Definition] = entry.GetSerializedValue();
            if (ZRoutedRpc.instance != null)
                Send(ZRoutedRpc.instance.GetServerPeerID(), ChangeRpc, new[] { entry });
        }

        // Package: version, admin flag of the sender, then count and (section, key, value text) per setting.
        private void Send(long target, string rpcName, IEnumerable<ConfigEntryBase> entries)
        {
            if (ZRoutedRpc.instance == null || _registeredOn != ZRoutedRpc.instance) return;
            var list = new List<ConfigEntryBase>(entries);
            var pkg = new ZPackage();
            pkg.Write(CurrentVersion ?? "");
            pkg.Write(IsAdmin);
            pkg.Write(list.Count);
            foreach (var entry in list)
            {
                pkg.Write(entry.Definition.Section);
                pkg.Write(entry.Definition.Key);
                pkg.Write(entry.GetSerializedValue());
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, rpcName, pkg);
        }

        private List<(ConfigEntryBase entry, string text)> Read(ZPackage pkg, out string version, out bool admin)
        {
            version = pkg.ReadString();
            admin = pkg.ReadBool();
            int count = pkg.ReadInt();
            var values = new List<(ConfigEntryBase, string)>();
            for (int i = 0; i < count; i++)
            {
                var definition = new ConfigDefinition(pkg.ReadString(), pkg.ReadString());
                string text = pkg.ReadString();
                if (_synced.TryGetValue(definition, out ConfigEntryBase entry)) values.Add((entry, text));
            }
            return values;
        }

        // On a client: the server's values replace the local ones.
        private void RPC_Values(long sender, ZPackage pkg)
        {
            if (IsSourceOfTruth) return;
            var values = Read(pkg, out string serverVersion, out _);
            if (serverVersion != (CurrentVersion ?? ""))
                Log.LogWarning($"{Label}: server version {serverVersion}, this client has {CurrentVersion}");
            foreach (var (entry, text) in values)
            {
                _serverValues[entry.Definition] = text;
                Apply(entry, text);
            }
        }

        // On the server: a client that just connected asks for every value.
        private void RPC_Request(long sender, ZPackage pkg)
        {
            if (!IsSourceOfTruth) return;
            string clientVersion = pkg.ReadString();
            if (!VersionAtLeast(clientVersion, MinimumRequiredVersion))
                Log.LogWarning($"{Label}: a client has version {clientVersion}, at least {MinimumRequiredVersion} is required");
            Send(sender, ValuesRpc, _synced.Values);
        }

        // On the server: a client changed a setting; taken unless the lock is on and the client is no admin.
        private void RPC_Change(long sender, ZPackage pkg)
        {
            if (!IsSourceOfTruth) return;
            var values = Read(pkg, out _, out bool admin);
            if (_lockingEntry != null && _lockingEntry.Value && !admin)
            {
                Log.LogWarning($"{Label}: a change from a non-admin client was refused, the settings are locked");
                Send(sender, ValuesRpc, _synced.Values);
                return;
            }
            // Applied as local changes, so they are sent on to every client.
            foreach (var (entry, text) in values)
                entry.SetSerializedValue(text);
        }

        private void Apply(ConfigEntryBase entry, string text)
        {
            _applying = true;
            try
            {
                if (!entry.SetSerializedValue(text))
                    Log.LogWarning($"{Label}: the server's value \"{text}\" for {entry.Definition} does not parse");
            }
            finally
            {
                _applying = false;
            }
        }

        private static bool VersionAtLeast(string version, string minimum)
        {
            if (string.IsNullOrEmpty(minimum)) return true;
            return System.Version.TryParse(version, out var have) && System.Version.TryParse(minimum, out var need) && have >= need;
        }
    }
}
