// The example host: plays the mod loader's and the game's part for the plug-in, then reads
// commands from standard input. It is no game: it starts the stand-ins under stubs/ and ticks them.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace ValdeTra.Host
{
    public static class GameHost
    {
        /// <summary>Game seconds one frame lasts.</summary>
        public const float FrameSeconds = 0.1f;

        public static Plugin Plugin { get; private set; }

        /// <summary>
        /// The loader's part (config folder, the optional mods named, the plug-in created as a
        /// component so Awake runs),
        /// then the game's: its objects, the vanilla prefabs, a world hosted by this process, the
        /// local player, and a first frame, in which Game.Start runs.
        /// </summary>
        public static void Start(string configFolder, string playerName = "Host", params string[] mods)
        {
            Paths.ConfigPath = Path.GetFullPath(configFolder);
            Directory.CreateDirectory(Paths.ConfigPath);
            var loader = new GameObject("BepInEx_Manager");
            // The optional mods asked for load first, as the loader orders soft dependencies.
            foreach (string mod in mods)
                loader.AddComponent(System.Reflection.Assembly.Load(mod).GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin))));
            Plugin = loader.AddComponent<Plugin>();

            ZNet.World = new World { m_name = "HostWorld", m_uid = 42 };
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            var game = new GameObject("_GameMain");
            foreach (var type in new[] { typeof(EnvMan), typeof(ZoneSystem), typeof(Game), typeof(MessageHud), typeof(Minimap),
                         typeof(Chat), typeof(Console), typeof(InventoryGui), typeof(Hud), typeof(Menu), typeof(GameCamera) })
                game.AddComponent(type);
            // The day starts in the morning, as a new world does.
            ZNet.instance.m_netTime = EnvMan.instance.m_dayLengthSec * 0.3;
            Vanilla.Load();
            new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            GUIManager.CreateCustomGUI();

            var body = new GameObject("Player");
            // The player starts on the ground at the world's centre.
            ZoneSystem.instance.GetGroundHeight(Vector3.zero, out float ground);
            body.transform.position = new Vector3(0f, ground, 0f);
            body.AddComponent<ZNetView>();
            body.AddComponent<Skills>();
            var player = body.AddComponent<Player>();
            player.SetPlayerID(Game.instance.m_playerProfile.m_playerID != 0 ? Game.instance.m_playerProfile.m_playerID : 1, playerName);
            Player.m_localPlayer = player;
            Frame();
        }

        /// <summary>One frame; the world ticks in this process, so what it sends goes from this process's peer, inside `as` too.</summary>
        public static void Frame(float seconds = FrameSeconds)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            long sender = rpc != null ? rpc.m_sender : 0L;
            if (rpc != null) rpc.m_sender = rpc.m_id;
            try { EngineLoop.Tick(seconds); }
            finally { if (rpc != null) rpc.m_sender = sender; }
        }

        /// <summary>Runs frames for that many seconds of game time.</summary>
        public static void Wait(float seconds)
        {
            for (float done = 0f; done < seconds; done += FrameSeconds) Frame();
        }

        /// <summary>One typed line: a host verb, or else a console command. False ends the host.</summary>
        public static bool Handle(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            switch (words[0])
            {
                case "quit":
                    return false;
                case "wait":
                    Wait(words.Length > 1 && float.TryParse(words[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float seconds) ? seconds : 1f);
                    System.Console.WriteLine($"[Host] day {EnvMan.instance.GetCurrentDay()}, time {ZNet.instance.GetTimeSeconds():0}s");
                    return true;
                default:
                    if (Verbs.All.TryGetValue(words[0], out var verb))
                        verb.run(words.Skip(1).ToArray());
                    else
                    {
                        Console.instance.TryRunCommand(line.Trim());
                        Frame();
                    }
                    return true;
            }
        }

        /// <summary>The game closing: scripts are told, and the plug-in is destroyed as the loader does.</summary>
        public static void Stop()
        {
            EngineLoop.Quit();
            UnityEngine.Object.Destroy(Plugin.gameObject);
            Frame();
        }
    }
}
