/*
 * Stand-in for the game's own classes that the plug-in reads: the players' name tags, the synced
 * player data, the lobby helper, the Steam transport's connection map and the Steam manager.
 */
using System.Collections.Generic;
using Mirror;
using Steamworks;
using TMPro;
using UnityEngine;

/// <summary>A name tag; every frame it shows its text component with its player's name.</summary>
public class PlayerNameText : MonoBehaviour
{
    public static readonly List<PlayerNameText> Instances = new List<PlayerNameText>();
    public bool IsPlayer;

    private void OnEnable()
    {
        Instances.Add(this);
    }

    private void OnDisable()
    {
        Instances.Remove(this);
    }

    private void LateUpdate()
    {
        var label = GetComponent<TMP_Text>();
        var player = GetComponentInParent<PlayerName>();
        if (label != null && player != null)
        {
            label.text = player.playerName;
            label.enabled = true;
        }
    }
}

public class PlayerName : NetworkBehaviour
{
    public static PlayerName LocalPlayerInstance;
    public string playerName;
    public ulong steamId;
    public bool isHostPlayer;
}

public class SteamJoinFriendsThroughOverlay : MonoBehaviour
{
    public static SteamJoinFriendsThroughOverlay Instance;
    public ulong LobbyId;

    private void Awake()
    {
        Instance = this;
    }
}

/// <summary>The Steam transport: the Steam id behind each client connection.</summary>
public static class MetaFizzySteamworks
{
    public static readonly Dictionary<int, ulong> Connections = new Dictionary<int, ulong>();

    public static CSteamID GetClientSteamId(int connectionId)
    {
        ulong id;
        Connections.TryGetValue(connectionId, out id);
        return new CSteamID(id);
    }
}

/// <summary>Steam is initialized while this exists; its Update runs the Steam callbacks.</summary>
public class SteamManager : MonoBehaviour
{
    public static bool Initialized { get; private set; }

    private void Awake()
    {
        Initialized = true;
    }

    private void OnDestroy()
    {
        Initialized = false;
    }

    private void Update()
    {
        SteamAPI.RunCallbacks();
    }
}
