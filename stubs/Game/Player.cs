/*
 * Stand-in for the host game's players: the avatar with its camera and vision point, the grabber
 * with its grab, beam and RPCs, static grab objects, and the director, controller, aim and item
 * info that the mod looks for; the aim and the item info keep what they were last given.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public sealed class PlayerAvatar : MonoBehaviour
{
    public PlayerLocalCamera localCamera;
    public PlayerVisionTarget PlayerVisionTarget;
    private bool isDisabled;
    private bool deadSet;
    private bool isTumbling;

    /// <summary>
    /// The player's camera sits 1.6 m up and looks along -z, toward the extraction point; the
    /// player's view id is its actor number times 1000, plus 1.
    /// </summary>
    internal static void Build(Transform level, Player owner, bool local)
    {
        int actor = owner.ActorNumber;
        var root = Level.Child(level, $"Player {actor}", new Vector3(0.4f * (actor - 1), 0f, 1.6f)).gameObject;
        var view = root.AddComponent<PhotonView>();
        view.ViewID = actor * 1000 + 1;
        view.Owner = owner;
        var avatar = root.AddComponent<PlayerAvatar>();
        var grabber = root.AddComponent<PhysGrabber>();
        grabber.isLocal = local;
        grabber.photonView = view;
        grabber.playerAvatar = avatar;
        var eye = Level.Child(root.transform, "Camera", new Vector3(0f, 1.6f, 0f));
        eye.rotation = Quaternion.LookRotation(-Vector3.forward);
        if (local) avatar.localCamera = eye.gameObject.AddComponent<PlayerLocalCamera>();
        avatar.PlayerVisionTarget = root.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = Level.Child(root.transform, "Vision", new Vector3(0f, 1.5f, 0f));
        grabber.physGrabPoint = Level.Child(root.transform, "Grab point", Vector3.zero);
        grabber.physGrabPointPlane = Level.Child(root.transform, "Grab plane", Vector3.zero);
        var beam = Level.Child(root.transform, "Grab beam", Vector3.zero).gameObject.AddComponent<PhysGrabBeam>();
        beam.lineRenderer = beam.gameObject.AddComponent<LineRenderer>();
        beam.lineRenderer.enabled = false;
        beam.PhysGrabPoint = Level.Child(beam.transform, "Beam point", Vector3.zero);
        grabber.physGrabBeamComponent = beam;
    }
}

public sealed class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public sealed class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public sealed class PhysGrabBeam : MonoBehaviour
{
    public Transform PhysGrabPoint;
    public LineRenderer lineRenderer;
    public Vector3 physGrabPointPullerSmoothPosition;
}

public sealed class PhysGrabObject : MonoBehaviour { }

/// <summary>
/// The local grabber that holds nothing checks each frame for something to grab; while it holds,
/// the grab plane follows the camera at the distance of the grab, and letting go of grab, unless
/// the grab toggles, releases it. Only static grab objects are grabbed here.
/// </summary>
public sealed class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool isLocal;
    public float grabRange = 4f;
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public Transform physGrabPoint;
    public Transform physGrabPointPlane;
    public Vector3 localGrabPosition;
    public bool grabbed;
    public Transform grabbedObjectTransform;
    public PhysGrabBeam physGrabBeamComponent;
    private LayerMask mask;
    private bool toggleGrab;
    private bool physGrabBeamActive;
    private float grabDistance;
    private StaticGrabObject grabbedStatic;

    private void Awake()
    {
        mask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart");
        if (isLocal) instance = this;
    }

    private void Update()
    {
        if (!isLocal) return;
        bool held = SemiFunc.InputHold(InputKey.Grab);
        if (!grabbed) RayCheck(held);
        else if (!held && !toggleGrab) ReleaseObject(-1, 0.1f);
        else
        {
            var eye = playerAvatar.localCamera.GetOverrideTransform();
            physGrabPointPlane.position = eye.position + eye.forward * grabDistance;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RayCheck(bool _grab)
    {
        var eye = playerAvatar.localCamera.GetOverrideTransform();
        if (_grab && Physics.Raycast(new Ray(eye.position, eye.forward), out var hit, grabRange, mask, QueryTriggerInteraction.Ignore))
            StartGrabbingPhysObject(hit, null);
    }

    /// <summary>
    /// Without a physics object, grabs the static grab object above the hit collider, if any.
    /// </summary>
    private void StartGrabbingPhysObject(RaycastHit hit, PhysGrabObject physGrabObject)
    {
        var target = hit.collider.GetComponentInParent<StaticGrabObject>();
        if (physGrabObject || !target) return;
        grabbedStatic = target;
        grabbed = true;
        grabbedObjectTransform = target.colliderTransform;
        physGrabPoint.position = physGrabPointPlane.position = hit.point;
        grabDistance = Vector3.Distance(playerAvatar.localCamera.GetOverrideTransform().position, hit.point);
        target.GrabLink(photonView.ViewID, hit.point);
        target.GrabStarted(this);
        PhysGrabBeamActivate();
    }

    public void ReleaseObject(int photonViewID, float grabDisableTime)
    {
        if (grabbedStatic) grabbedStatic.GrabEnded(this);
        grabbed = false;
        grabbedObjectTransform = null;
        grabbedStatic = null;
        PhysGrabBeamDeactivate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysGrabBeamActivate()
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(PhysGrabBeamActivateRPC), RpcTarget.All);
        else PhysGrabBeamActivateRPC();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysGrabBeamDeactivate()
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(PhysGrabBeamDeactivateRPC), RpcTarget.All);
        else PhysGrabBeamDeactivateRPC();
    }

    private void PhysGrabBeamActivateRPC()
    {
        physGrabBeamActive = true;
        physGrabBeamComponent.lineRenderer.enabled = true;
    }

    private void PhysGrabBeamDeactivateRPC()
    {
        physGrabBeamActive = false;
        physGrabBeamComponent.lineRenderer.enabled = false;
    }
}

/// <summary>
/// Keeps who grabs it; GrabLink places the linked grabber's grab point on it.
/// </summary>
public class StaticGrabObject : MonoBehaviour
{
    public Transform colliderTransform;
    public string hoverText;
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (!colliderTransform) colliderTransform = transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabLink(int playerPhotonID, Vector3 point)
    {
        var grabber = PhotonView.Find(playerPhotonID)?.GetComponent<PhysGrabber>();
        if (!grabber) return;
        grabber.physGrabPoint.position = point;
        grabber.localGrabPosition = colliderTransform.InverseTransformPoint(point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player)
    {
        if (!playerGrabbing.Contains(player)) playerGrabbing.Add(player);
        grabbed = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabEnded(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
        grabbed = playerGrabbing.Count > 0;
    }
}

public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    private void Awake() => instance = this;
}

public sealed class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    private void Awake() => instance = this;
}

public sealed class Aim : MonoBehaviour
{
    public enum State { Default, Grab }

    public static Aim instance;
    public State state;

    private void Awake() => instance = this;

    public void SetState(State state) => this.state = state;
}

public sealed class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string text;

    private void Awake() => instance = this;

    public void ItemInfoText(PhysGrabObject item, string message) => text = message;
}
