// Stand-in for the game's flow classes: GameProgressionManager with its state and events (raised by
// the host), Bootstrap.GameState, ServerManager, the networked PlayerNetworking and the main menu's
// MenuController.
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

public class Bootstrap : MonoBehaviour
{
    public enum GameState
    {
        Lobby,
        Play
    }
}

public class GameProgressionManager : MonoBehaviour
{
    public static GameProgressionManager Instance { get; private set; }

    public Action onServerStartedLoadingLevel;
    public Action onGameStarted;
    public Action onGameReset;
    public Action onGameStateChange;
    public Action<ServerManager.GameEndedReason> onGameEnded;

    public Bootstrap.GameState CurrentGameState { get; set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public class ServerManager : MonoBehaviour
{
    public enum GameEndedReason
    {
        AllPlayersDead,
        ObjectiveComplete,
        HostLeft
    }

    /// <summary>The local player's PlayerNetworking, or null.</summary>
    public static PlayerNetworking GetLocalPlayer()
    {
        return FindObjectsOfType<PlayerNetworking>().FirstOrDefault(player => player.IsLocalPlayer);
    }
}

public class PlayerNetworking : NetworkBehaviour
{
    public Vector3 Position => transform.position;

    public Quaternion Rotation => transform.rotation;
}

public class MenuController : MonoBehaviour
{
}
