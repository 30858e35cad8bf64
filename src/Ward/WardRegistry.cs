/*
 * Keeps a shared list of ward pillar positions and levels. On the server a single scanner object
 * walks the world's ZDOs one tier prefab at a time. When a finished pass differs from the current
 * list, it replaces the list and sends it to every peer. Clients ask for the list with a hello
 * message when a game starts, and they replace their copy with each list the server sends.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValdeTra.Ward
{
    // The ward pillars by position and level: the server scans them out of the world and the clients
    // receive the list. Spawn prevention, fleeing and building protection thus also work for wards
    // that are not loaded on the client.
    [HarmonyPatch]
    internal sealed class WardRegistry : MonoBehaviour
    {
        /// <summary>
        /// One ward as sent over the network; Level matches the Level of the tier whose prefab was
        /// found.
        /// </summary>
        internal struct Entry
        {
            public Vector3 Position;
            public int Level;
        }

        // The wards known from the server's scan.
        internal static readonly List<Entry> Known = new();

        private const string ListRpc = "LC_WardList";
        private const string HelloRpc = "LC_WardHello";
        private const float RescanSeconds = 30f;

        /// <summary>
        /// The server's scanner; a new game start destroys the old one, so only one object keeps
        /// scanning.
        /// </summary>
        private static WardRegistry _server;

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        [HarmonyPostfix]
        private static void OnGameStart()
        {
            // Cleared on every start so that wards from an earlier session are not applied before
            // fresh data arrives.
            Known.Clear();
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || ZNet.instance == null)
                return;
            rpc.Register<ZPackage>(ListRpc, RPC_List);
            if (ZNet.instance.IsServer())
            {
                rpc.Register(HelloRpc, RPC_Hello);
                if (_server != null)
                    Destroy(_server.gameObject);
                _server = new GameObject("ValdeTra_WardRegistry").AddComponent<WardRegistry>();
            }
            else
            {
                // The server answers this with its current list, sent to this peer only.
                rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), HelloRpc);
            }
        }

        // Scans one tier's prefab at a time, iteratively over several frames, then waits RescanSeconds.
        private int _tier;
        private int _index;
        private float _nextScan;
        private readonly List<ZDO> _found = new();
        private readonly List<Entry> _scan = new();

        private void Update()
        {
            if (ZDOMan.instance == null || ZRoutedRpc.instance == null)
                return;
            if (_tier >= Ward.Tiers.Length)
            {
                if (Time.time < _nextScan)
                    return;
                _tier = 0;
                _index = 0;
                _scan.Clear();
                _found.Clear();
            }

            var tier = Ward.Tiers[_tier];
            // Returns false while the prefab's ZDOs are still being collected; _found and _index
            // carry the partial result into the next frame.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(tier.Prefab, _found, ref _index))
                return;
            foreach (var zdo in _found)
                _scan.Add(new Entry { Position = zdo.GetPosition(), Level = tier.Level });
            _found.Clear();
            _index = 0;

            if (++_tier < Ward.Tiers.Length)
                return;
            // The wait starts only after the last tier, so a full pass plus 30 seconds separates
            // two scans.
            _nextScan = Time.time + RescanSeconds;
            // Same compares entries by position in the list, so the same wards found in another
            // order count as a change and are sent again.
            if (Same(_scan, Known))
                return;
            Known.Clear();
            Known.AddRange(_scan);
            Send();
        }

        /// <summary>
        /// Positions count as equal within 0.1 m, since the squared distance is compared with 0.01.
        /// </summary>
        private static bool Same(List<Entry> a, List<Entry> b)
        {
            if (a.Count != b.Count)
                return false;
            for (var i = 0; i < a.Count; i++)
                if (a[i].Level != b[i].Level || (a[i].Position - b[i].Position).sqrMagnitude > 0.01f)
                    return false;
            return true;
        }

        /// <summary>
        /// The default peer 0 sends to every peer, while RPC_Hello passes the asker's id. The
        /// layout is a count followed by a position and a level per entry, and RPC_List reads them
        /// in that same order.
        /// </summary>
        private static void Send(long peer = 0L)
        {
            var pkg = new ZPackage();
            pkg.Write(Known.Count);
            foreach (var entry in Known)
            {
                pkg.Write(entry.Position);
                pkg.Write(entry.Level);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ListRpc, pkg);
        }

        private static void RPC_Hello(long sender) => Send(sender);

        private static void RPC_List(long sender, ZPackage pkg)
        {
            // Only a client accepts the list, and only when the server sent it.
            if (ZNet.instance == null || ZNet.instance.IsServer() ||
                sender != ZRoutedRpc.instance.GetServerPeerID())
                return;
            var count = pkg.ReadInt();
            Known.Clear();
            for (var i = 0; i < count; i++)
                Known.Add(new Entry { Position = pkg.ReadVector3(), Level = pkg.ReadInt() });
        }
    }
}
