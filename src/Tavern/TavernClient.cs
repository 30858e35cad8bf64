/*
 * Keeps one persistent object alive across scene loads that, every two seconds while a network
 * session exists, sends a hello to the server once for each new local Player object and then runs
 * the tavern client tick.
 */
using System;
using UnityEngine;

namespace ValdeTra.Tavern;

// Клиентская машинка на стороне игрока: здоровается с сервером и раз в две секунды вызывает
// TavernNet.Tick.
internal sealed class TavernClient : MonoBehaviour
{
    private static TavernClient _instance;
    private Player _helloFor;
    private float _nextTick;

    internal static void Ensure()
    {
        // Only the first call creates the object, so calling Ensure on every Register is harmless.
        if (_instance != null) return;
        var go = new GameObject("ValdeTra_TavernClient");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<TavernClient>();
    }

    private void Update()
    {
        // When ZNet is missing, this returns before moving _nextTick, so the check repeats every
        // frame until a session appears.
        if (Time.time < _nextTick || ZNet.instance == null) return;
        _nextTick = Time.time + 2f;
        try
        {
            var me = Player.m_localPlayer;
            if (me != null && me != _helloFor)
            {
                _helloFor = me; // хеллоу — при каждом спавне/перезаходе
                TavernNet.Hello();
            }
            // Tick runs even when no local player exists yet, so toast expiry still happens.
            TavernNet.Tick();
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Tavern: {e.Message}"); }
    }
}
