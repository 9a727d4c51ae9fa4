/*
 * Stand-in for the host game's run: the menu actions that start a run on a save, the stats
 * manager that holds the save's name, the level a run builds, grab input, and the checks that the
 * mod asks of the game.
 */
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public enum InputKey { Grab }

public static class SemiFunc
{
    private static bool grabHeld;
    private static int grabPressedFrame = -1;
    private static int newSaves;

    public static bool RunIsLevel() => Level.running;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static bool InputHold(InputKey key) => key == InputKey.Grab && grabHeld;
    public static bool InputDown(InputKey key) => InputHold(key) && grabPressedFrame == Time.frameCount;

    /// <summary>
    /// Stand-in only: the player holds or lets go of the key from the next frame on.
    /// </summary>
    public static void InputHoldSet(InputKey key, bool held)
    {
        if (held && !grabHeld) grabPressedFrame = Time.frameCount + 1;
        grabHeld = held;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionSingleplayerGame(string saveFileName)
    {
        PhotonNetwork.LeaveRoom();
        StartRun(saveFileName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionHostGame(string saveFileName)
    {
        PhotonNetwork.HostRoom();
        StartRun(saveFileName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionRandomMatchmaking(string saveFileName)
    {
        PhotonNetwork.HostRoom();
        StartRun(saveFileName);
    }

    /// <summary>
    /// A new save, one without a name, is given a fresh one.
    /// </summary>
    private static void StartRun(string saveFileName)
    {
        StatsManager.SaveFileSet(string.IsNullOrEmpty(saveFileName) ? $"Save {++newSaves}" : saveFileName);
        Level.Start();
    }

    internal static void Reset()
    {
        grabHeld = false;
        Level.running = false;
    }
}

public sealed class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    private string saveFileCurrent;

    private void Awake() => instance = this;

    internal static void SaveFileSet(string saveFileName)
    {
        if (!instance) DontDestroyOnLoad(new GameObject("Stats manager", typeof(StatsManager)));
        instance.saveFileCurrent = saveFileName;
    }
}

/// <summary>
/// Stand-in only: the level of a run, built in place of the previous one. The extraction point
/// stands at the origin and each player 1.6 m in front of it, 0.4 m apart by actor number.
/// </summary>
public static class Level
{
    internal static bool running;

    public static ExtractionPoint Point { get; private set; }

    /// <summary>
    /// Solo unless a room was joined; in a room the other player is there too, under a view
    /// owned by that actor.
    /// </summary>
    public static void Start(bool shop = false)
    {
        Engine.UnloadLevel();
        running = true;
        var level = new GameObject("Level");
        level.SetActive(false);
        var module = Child(level.transform, "Module - Extraction", Vector3.zero);
        module.gameObject.AddComponent<Module>();
        Point = ExtractionPoint.Build(module, 10, shop);
        var director = Child(level.transform, "Game director", Vector3.zero).gameObject;
        director.AddComponent<GameDirector>();
        director.AddComponent<PlayerController>();
        director.AddComponent<Aim>();
        director.AddComponent<ItemInfoUI>();
        PlayerAvatar.Build(level.transform, PhotonNetwork.LocalPlayer, true);
        if (PhotonNetwork.InRoom)
            PlayerAvatar.Build(level.transform, PhotonNetwork.IsMasterClient ? new Player(2) : PhotonNetwork.MasterClient, false);
        level.SetActive(true);
    }

    internal static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }
}
