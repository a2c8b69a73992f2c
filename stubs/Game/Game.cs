// Stand-in for the game: the player controller and the round/network singletons the plug-in reads.
// Each singleton sets Instance when it wakes, as the game's do; the example and tests build them.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public ulong actualClientId;
        public SkinnedMeshRenderer thisPlayerModel;
        public Camera gameplayCamera;
        public AudioSource itemAudio;
        public AudioSource movementAudio;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public int randomMapSeed;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    private void Awake() => Instance = this;
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public GameObject[] insideAINodes = new GameObject[0];
    // Counts landings; the plug-in's postfix runs after it.
    public int ScrapSpawns;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        ScrapSpawns++;
    }
}

public class UnlockableSuit : MonoBehaviour
{
}
