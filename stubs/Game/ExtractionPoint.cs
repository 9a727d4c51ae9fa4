/*
 * Stand-in for the host game's extraction point and the module that holds it. StateSet asks for a
 * state, which takes effect on the point's next Update. On the master client or a solo player an
 * Active point raises its tube and, once the haul meets the goal, asks for Success itself; Haul
 * ends after a short haul in Success when the haul meets the goal and in Fail otherwise, and Fail
 * turns back to Active after a few seconds. Idle, Day and Menu change only as set.
 */
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public sealed class Module : MonoBehaviour { }

public sealed class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Fail, Haul, Day, Menu }

    private const float TubeRaiseTime = 0.6f, HaulTime = 1f, FailTime = 3f;

    public int haulGoal = 1000;
    public Transform platform;
    public Transform extractionTube;
    public GameObject ceilingParticles;
    public GameObject haulGoalScreen;
    private State currentState = State.Idle;
    private State stateNext;
    private bool isShop;
    private bool settingState;
    private bool haulGoalFetched;
    private int haulCurrent;
    private float tubeSlamDownEval;
    private float stateTimer;

    /// <summary>
    /// The point needs nothing more at start here; the plugin hangs its bulb after it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => stateTimer = 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State newState)
    {
        stateNext = newState;
        settingState = true;
    }

    /// <summary>
    /// Stand-in only: the value of the loot now in the point.
    /// </summary>
    public void HaulSet(int haul) => haulCurrent = haul;

    private void Update()
    {
        if (settingState)
        {
            settingState = false;
            currentState = stateNext;
            stateTimer = 0f;
            haulGoalFetched |= currentState == State.Active;
        }
        stateTimer += Time.deltaTime;
        if (currentState == State.Active) tubeSlamDownEval = Mathf.MoveTowards(tubeSlamDownEval, 1f, Time.deltaTime / TubeRaiseTime);
        if (!SemiFunc.IsMasterClientOrSingleplayer() || settingState) return;
        if (currentState == State.Active && haulGoalFetched && haulCurrent >= haulGoal) StateSet(State.Success);
        else if (currentState == State.Haul && stateTimer >= HaulTime)
        {
            // Set directly: the end of a haul is the point's own outcome, not a request.
            stateNext = haulCurrent >= haulGoal ? State.Success : State.Fail;
            settingState = true;
        }
        else if (currentState == State.Fail && stateTimer >= FailTime) StateSet(State.Active);
    }

    /// <summary>
    /// A point at the parent's origin: its platform with the haul display (top 1.8 m up), the
    /// tube, the ceiling particles at 3 m, where the shaft opens, and the haul goal screen.
    /// </summary>
    internal static ExtractionPoint Build(Transform parent, int viewId, bool shop)
    {
        var root = Level.Child(parent, "Extraction Point", Vector3.zero).gameObject;
        root.AddComponent<PhotonView>().ViewID = viewId;
        var point = root.AddComponent<ExtractionPoint>();
        point.isShop = shop;
        point.platform = Level.Child(root.transform, "Platform", Vector3.zero);
        var display = Level.Child(point.platform, "Haul display", new Vector3(0f, 1.6f, 0f)).gameObject;
        display.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "small screen plane", bounds = new Bounds(Vector3.zero, new Vector3(0.6f, 0.4f, 0.02f)) };
        display.AddComponent<MeshRenderer>();
        point.extractionTube = Level.Child(root.transform, "Extraction tube", new Vector3(0f, 1f, 0f));
        point.ceilingParticles = Level.Child(root.transform, "Ceiling particles", new Vector3(0f, 3f, 0f)).gameObject;
        point.haulGoalScreen = Level.Child(point.platform, "Haul goal screen", new Vector3(0f, 1.5f, 0.3f)).gameObject;
        return point;
    }
}
