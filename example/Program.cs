// The start: does the mod loader's and the game's part, no more. It sets up the stand-in world
// (a connected host with one player in the game and in the add-on host's session, a level with a
// few inside AI nodes), loads the plug-in the way the mod loader does, raises SessionStarted and
// LevelLoaded, lands (the game's scrap spawn), then runs about six seconds of frames, raising the
// add-on host's Update event each frame. The plug-in's log is printed as it goes.
using GameNetcodeStuff;
using RE4Company;
using ResidentEvil.API;
using UnityEngine;

public static class HostWorld
{
    public const ulong ClientId = 0;
    public static PlayerControllerB Player;

    /// <summary>The game and the add-on host as they stand when a lobby is open.</summary>
    public static void Setup()
    {
        GameApi.IsHost = true;
        GameApi.IsConnected = true;
        GameApi.IsContentCompatible = true;
        RE4Company.Plugin.AssetPath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "AddonHost");

        Player = new GameObject("Player").AddComponent<PlayerControllerB>();
        Player.actualClientId = ClientId;
        Player.isPlayerControlled = true;
        Player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        Player.gameplayCamera.transform.SetParent(Player.transform, false);
        Player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = Player;
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = new[] { Player };
        round.randomMapSeed = 1234;

        var nodes = new GameObject[5];
        for (int i = 0; i < nodes.Length; i++)
        {
            nodes[i] = new GameObject("AINode" + i);
            nodes[i].transform.position = new Vector3(10f * i, -150f, 5f * i);
        }
        new GameObject("RoundManager").AddComponent<RoundManager>().insideAINodes = nodes;
    }

    /// <summary>The mod loader's part: a GameObject carrying the plug-in, so its Awake runs.</summary>
    public static RE9Gameplay.Plugin LoadPlugin()
    {
        var manager = new GameObject("Mod loader");
        return manager.AddComponent<RE9Gameplay.Plugin>();
    }

    /// <summary>The add-on host's session: the player joins with a freshly built case.</summary>
    public static void Join()
    {
        Session.Instance = new Session();
        Session.Instance.Players[ClientId] = new Loadout();
    }

    public static void Main()
    {
        Setup();
        LoadPlugin();
        Join();
        GameApi.Raise(ApiEventKind.SessionStarted);
        GameApi.Raise(ApiEventKind.LevelLoaded);
        RoundManager.Instance.SpawnScrapInLevel();
        for (int frame = 0; frame < 6 * 60; frame++)
        {
            GameApi.Raise(ApiEventKind.Update);
            FrameLoop.Step(1f / 60f);
        }
    }
}
