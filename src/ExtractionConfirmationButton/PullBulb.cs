/*
 * Hangs a grabbable bulb under each non-shop extraction point and runs it as a phase machine from
 * LateUpdate. The bulb lowers once the tube is raised and the haul goal is fetched, then waits
 * Ready. A tug builds tension, and full tension either moves the point into its Haul state or,
 * without quota, forces Fail. CheckGrab intercepts the local grab before the game's own, starts it
 * through the game's private grab routine and tracks it through puller and heldTarget. The host
 * instance owns the physics and publishes snapshots; guests build replica instances that only
 * render those poses and forward their own grab input through BulbNetwork.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ExtractionConfirmationButton;

/// <summary>
/// One instance lives on each extraction point's GameObject. Replica instances have no
/// SuspendedBulb and are driven only by ReceiveSnapshot and RenderReplica.
/// </summary>
internal sealed class PullBulb : MonoBehaviour
{
    /// <summary>
    /// Phases travel as their int value in snapshots, and ReceiveSnapshot accepts only 0 to Dropping.
    /// Reordering members changes what a received number means, and adding one needs that range
    /// check widened.
    /// </summary>
    enum Phase { Hidden, Ready, Held, SubmitPending, Retracting, Returning, AwaitingResult, Stowed, RejectPending, Rejected, Dropping }

    /// <summary>
    /// Field refs into private game state, resolved once by name when the class is first used, so
    /// later reads and writes go straight to the field.
    /// </summary>
    static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> PointState = AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");
    static readonly AccessTools.FieldRef<ExtractionPoint, bool> IsShop = AccessTools.FieldRefAccess<ExtractionPoint, bool>("isShop");
    static readonly AccessTools.FieldRef<ExtractionPoint, bool> SettingState = AccessTools.FieldRefAccess<ExtractionPoint, bool>("settingState");
    static readonly AccessTools.FieldRef<ExtractionPoint, bool> GoalFetched = AccessTools.FieldRefAccess<ExtractionPoint, bool>("haulGoalFetched");
    static readonly AccessTools.FieldRef<ExtractionPoint, int> HaulCurrent = AccessTools.FieldRefAccess<ExtractionPoint, int>("haulCurrent");
    static readonly AccessTools.FieldRef<ExtractionPoint, float> TubeRaised = AccessTools.FieldRefAccess<ExtractionPoint, float>("tubeSlamDownEval");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerDisabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerDead = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerTumbling = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isTumbling");
    static readonly AccessTools.FieldRef<PhysGrabber, bool> ToggleGrab = AccessTools.FieldRefAccess<PhysGrabber, bool>("toggleGrab");
    static readonly AccessTools.FieldRef<PhysGrabber, LayerMask> GrabMask = AccessTools.FieldRefAccess<PhysGrabber, LayerMask>("mask");
    /// <summary>
    /// StartNativeGrab runs the game's grab with a null PhysGrabObject, and TakeHold then checks
    /// grabbedObjectTransform to see whether the grab took. SetNativeState calls the point's state
    /// setter, whose progress this class watches through SettingState.
    /// </summary>
    static readonly Action<PhysGrabber, RaycastHit, PhysGrabObject> StartNativeGrab = AccessTools.MethodDelegate<Action<PhysGrabber, RaycastHit, PhysGrabObject>>(AccessTools.Method(typeof(PhysGrabber), "StartGrabbingPhysObject"));
    static readonly Action<ExtractionPoint, ExtractionPoint.State> SetNativeState = AccessTools.MethodDelegate<Action<ExtractionPoint, ExtractionPoint.State>>(AccessTools.Method(typeof(ExtractionPoint), "StateSet"));
    /// <summary>
    /// Every live instance, host or replica; CheckGrab scans it on each grab check and OnDestroy
    /// removes entries.
    /// </summary>
    static readonly List<PullBulb> Bulbs = new();
    /// <summary>
    /// Set when a grab press went to a bulb and kept until the grab button is released, so one held
    /// press cannot also grab something else; shared because there is one local player.
    /// </summary>
    static bool consumedGrab;
    /// <summary>
    /// Targets that UpdateGlow fades toward: green while submitting or reeling up, red for a
    /// rejection, warm while waiting.
    /// </summary>
    static readonly Color AcceptedGlow = new(0.2f, 1f, 0.34f);
    static readonly Color RejectedGlow = new(1f, 0.075f, 0.035f);
    static readonly Color WaitingGlow = new(1f, 0.76f, 0.43f);
    static readonly Color WarmEmission = new(1f, 0.62f, 0.22f);
    static readonly Color UnlitTint = new(0.55f, 0.55f, 0.55f);
    static readonly int Tint = Shader.PropertyToID("_Color");
    static readonly int Emission = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// Loaded once by SetLampModel and shared by all instances; each instance enables emission on
    /// its own copy of the material.
    /// </summary>
    static Mesh nativeBulb;
    static Material nativeSurface;

    internal static IReadOnlyList<PullBulb> All => Bulbs;
    /// <summary>
    /// PullTravel is the pull in metres that maps to full tension, and TensionRate is the tension
    /// gained per second. CableStretch, scaled by tension squared, is passed as SetGrab's second
    /// argument.
    /// </summary>
    const float PullTravel = 0.2f, TensionRate = 3.2f, CableStretch = 0.24f;
    /// <summary>
    /// The cable anchor sits CableAnchorRise metres above the shaft opening, and the rest socket
    /// sits SocketAboveDisplay metres above the haul display. ReelDelay is the pause in seconds
    /// before reeling up.
    /// </summary>
    const float CableAnchorRise = 10f, BulbGrabWidth = 0.28f, SocketAboveDisplay = 0.45f, ReelDelay = 0.28f;
    ExtractionPoint point;
    GameObject visuals;
    Transform lamp;
    LampCable cable;
    SuspendedBulb physics;
    Light glow;
    MeshRenderer bulbRenderer;
    MaterialPropertyBlock bulbColors;
    /// <summary>
    /// Colours currently applied to the bulb; UpdateGlow steps them toward their targets and skips
    /// the renderer when nothing changed.
    /// </summary>
    Color shownTint = Color.white, shownEmission = WarmEmission, shownLight = WaitingGlow;
    readonly List<Material> ownedMaterials = new();
    /// <summary>
    /// Reused hit buffer for GrabObstructed, holding at most 16 hits per query.
    /// </summary>
    readonly RaycastHit[] grabObstructions = new RaycastHit[16];
    BoxCollider lampHitbox;
    PullLampGrip cableGrip;
    Phase phase = Phase.Hidden;
    /// <summary>
    /// restPosition is where the socket hangs once lowered, and shaftOpening is where the cable
    /// leaves the ceiling. shaftAnchor is the fixed top of the cable, and retractionStart is the
    /// lamp position when reeling starts. tugDirection points horizontally from the bulb toward the
    /// puller's eye.
    /// </summary>
    Vector3 restPosition, shaftOpening, shaftAnchor, retractionStart, tugDirection;
    /// <summary>
    /// The local grabber and the exact transform it grabbed, which is the lamp hitbox or a cable
    /// collider; IsHoldingPull compares against heldTarget.
    /// </summary>
    PhysGrabber puller;
    Transform heldTarget;
    Vector3 initialAimPoint;
    Vector3 heldSocket;
    /// <summary>
    /// elapsed is negative during the reel delay and otherwise counts seconds of lowering or
    /// retraction.
    /// </summary>
    float cableLength, tension, elapsed, loweringTime, retractionTime;
    /// <summary>
    /// placed is set once PlaceAtShaft has measured the shaft, and finished mirrors the point's
    /// Success state. submitting is true only inside TrySubmit's own StateSet call, and
    /// AllowSuccess reads it. replicaCanGrab holds the host's Ready flag, and guestAcknowledged
    /// records that the host has named this guest as the holder.
    /// </summary>
    bool placed, finished, submitting, replica, replicaCanGrab, guestAcknowledged;
    /// <summary>
    /// On the host, these record a guest's grab set by BeginRemote: the guest's actor number, their
    /// grabber, and the transform and local offset they hold.
    /// </summary>
    int remoteActor;
    PhysGrabber remoteGrabber;
    Transform remoteGripTarget;
    Vector3 remoteGripOffset;
    PhysGrabber observedGrabber;
    Vector3 remoteAim;
    /// <summary>
    /// On the host, lastRemoteInput is refreshed by a guest's moves; on a guest, it is refreshed by
    /// snapshots. Each side times out from it. nextNetworkTime throttles sends.
    /// </summary>
    float lastRemoteInput, nextNetworkTime, guestGrabStarted;
    Vector3 replicaPosition;
    Quaternion replicaRotation;
    float[] replicaCable;
    int replicaBeamView;
    Vector3 replicaBeamTarget;
    Vector3 replicaBeamPosition;
    /// <summary>
    /// 0 when the point has no PhotonView, which GetSnapshot treats as nothing to send.
    /// </summary>
    int ViewId => point.GetComponent<PhotonView>()?.ViewID ?? 0;
    /// <summary>
    /// A replica follows the host's Ready flag, while a host bulb checks its own phase.
    /// </summary>
    bool ReadyToGrab => replica ? replicaCanGrab : phase == Phase.Ready;

    /// <summary>
    /// Adds a host bulb only when the feature is on, the point is not a shop and no bulb exists
    /// yet, so repeat calls add nothing.
    /// </summary>
    internal static void Install(ExtractionPoint point)
    {
        if (Plugin.Instance?.UsesPullBulb != true || IsShop(point) || point.GetComponent<PullBulb>()) return;
        Create(point, false);
    }

    /// <summary>
    /// If BuildVisuals throws, the component is destroyed, the error is reported and null is
    /// returned, so callers must check the result. Only bulbs with built visuals enter Bulbs.
    /// </summary>
    static PullBulb Create(ExtractionPoint point, bool replica)
    {
        var bulb = point.gameObject.AddComponent<PullBulb>();
        bulb.point = point;
        bulb.replica = replica;
        try { bulb.BuildVisuals(); Bulbs.Add(bulb); return bulb; }
        catch (Exception error) { Destroy(bulb); Plugin.Instance?.ReportPull($"Could not create the pull bulb in {point.name}: {error.Message}", true); return null; }
    }

    /// <summary>
    /// Host only: builds the 11-element pose for guests, due every 0.05 s while the bulb hangs and
    /// every 0.4 s while it is hidden; returns false when no send is due. The element order must
    /// match the checks in ReceiveSnapshot.
    /// </summary>
    internal bool GetSnapshot(out object[] pose)
    {
        pose = Array.Empty<object>();
        if (replica || !placed || !point || !visuals || Time.unscaledTime < nextNetworkTime) return false;
        int view = ViewId;
        if (view == 0) return false;
        bool hanging = visuals.activeInHierarchy;
        nextNetworkTime = Time.unscaledTime + (hanging ? 0.05f : 0.4f);
        int actor = 0, grabber = 0;
        var target = Vector3.zero;
        // A holder and beam target are sent only while Held. A guest's grip takes priority over a
        // local puller, and the target is the grip point in world space, so guests can draw the
        // holder's beam.
        if (hanging && phase == Phase.Held)
        {
            if (remoteActor != 0 && remoteGrabber && remoteGripTarget) { actor = remoteActor; grabber = remoteGrabber.photonView.ViewID; target = remoteGripTarget.TransformPoint(remoteGripOffset); }
            else if (puller && IsHoldingPull(puller)) { actor = PhotonNetwork.LocalPlayer.ActorNumber; grabber = puller.photonView.ViewID; target = heldTarget.TransformPoint(puller.localGrabPosition); }
        }
        // Order: view id, hanging, ready, phase, finished, holder actor, lamp position and
        // rotation, cable samples (empty while hidden), grabber view id, beam target.
        pose = new object[] { view, hanging, phase == Phase.Ready, (int)phase, finished, actor, lamp.position, lamp.rotation, hanging ? cable.Snapshot() : Array.Empty<float>(), grabber, target };
        return true;
    }

    /// <summary>
    /// Guest side: a pose with the wrong count, a wrong type, a phase outside the enum, or a shown
    /// cable of the wrong length is dropped whole. The first visible pose for a point without a
    /// bulb creates a replica, and a host bulb ignores snapshots.
    /// </summary>
    internal static void ReceiveSnapshot(ExtractionPoint point, object[] data)
    {
        if (data.Length != 11 || data[1] is not bool enabled || data[2] is not bool ready || data[3] is not int rawPhase || rawPhase is < 0 or > (int)Phase.Dropping || data[4] is not bool done || data[5] is not int actor || data[6] is not Vector3 position || data[7] is not Quaternion rotation || data[8] is not float[] cable || data[9] is not int beam || data[10] is not Vector3 beamTarget || (enabled && cable.Length != LampCable.SnapshotSize)) return;
        var bulb = point.GetComponent<PullBulb>();
        if (!bulb && enabled && !IsShop(point)) bulb = Create(point, true);
        if (!bulb || !bulb.replica || !bulb.visuals) return;
        bulb.replicaCanGrab = enabled && ready;
        bulb.phase = (Phase)rawPhase;
        bulb.finished = done;
        bulb.remoteActor = actor;
        bulb.replicaPosition = position;
        bulb.replicaRotation = rotation;
        bulb.replicaCable = enabled ? cable : null;
        // When the beam's grabber changes, the smoothed beam jumps to the new target instead of
        // sliding from the old holder's grip.
        if (bulb.replicaBeamView != beam) bulb.replicaBeamPosition = beamTarget;
        bulb.replicaBeamView = enabled ? beam : 0;
        bulb.replicaBeamTarget = beamTarget;
        bulb.lastRemoteInput = Time.unscaledTime;
        // On becoming visible, the lamp and cable snap to the pose so they do not ease in from a
        // stale position.
        if (enabled && !bulb.visuals.activeSelf) { bulb.lamp.SetPositionAndRotation(position, rotation); bulb.cable.RenderSnapshot(cable, 1f); }
        if (bulb.visuals.activeSelf != enabled) bulb.visuals.SetActive(enabled);
        // Colliders stay on while this guest still holds the bulb, even if the host no longer
        // reports Ready, so the local grab keeps its target.
        bulb.SetGrabEnabled(bulb.replicaCanGrab || (enabled && bulb.puller));
    }

    /// <summary>
    /// Returns false only for a point with a built bulb when the state change does not come from
    /// TrySubmit.
    /// </summary>
    internal static bool AllowSuccess(ExtractionPoint point) => Plugin.Instance?.UsesPullBulb != true || IsShop(point) || !point.GetComponent<PullBulb>() || !point.GetComponent<PullBulb>().visuals || point.GetComponent<PullBulb>().submitting;
    /// <summary>
    /// True once the goal is fetched and the haul meets it: a haul of 4000 against a goal of 4000
    /// passes, and 3999 does not.
    /// </summary>
    static bool HasQuota(ExtractionPoint point) => GoalFetched(point) && HaulCurrent(point) >= point.haulGoal;
    static bool PlayerCanPull(PhysGrabber grabber)
    {
        var player = grabber.playerAvatar;
        return player && !PlayerDisabled(player) && !PlayerDead(player) && !PlayerTumbling(player);
    }

    /// <summary>
    /// Returns true to let the normal grab proceed, or false when a bulb is aimed at, in which case
    /// the bulb takes the grab. It keeps the nearest lamp or cable hit across all grabbable bulbs,
    /// then yields if other geometry is in front.
    /// </summary>
    internal static bool CheckGrab(PhysGrabber grabber, ref bool grab, LayerMask mask)
    {
        // Guests still handle bulbs when their own setting is off, so replicas received from the
        // host remain grabbable.
        if ((Plugin.Instance?.UsesPullBulb != true && !BulbNetwork.IsGuest) || grabber.grabbed || !grabber.isLocal || !PlayerCanPull(grabber) || !grabber.playerAvatar.localCamera) return true;
        bool held = SemiFunc.InputHold(InputKey.Grab);
        // A press already spent on a bulb stays blanked while the button is held, and the flag
        // clears on release.
        if (!held) consumedGrab = false;
        if (consumedGrab) grab = false;
        var eye = grabber.playerAvatar.localCamera.GetOverrideTransform();
        var ray = new Ray(eye.position, eye.forward);
        PullBulb bulb = null;
        var best = default(RaycastHit);
        float reach = grabber.grabRange;
        foreach (var candidate in Bulbs)
        {
            if (!candidate || !candidate.ReadyToGrab || !candidate.point || !candidate.visuals || SettingState(candidate.point)) continue;
            var state = PointState(candidate.point);
            if (state is not (ExtractionPoint.State.Active or ExtractionPoint.State.Success)) continue;
            // reach shrinks to each hit's distance, so a later test wins only if it is nearer: a
            // lamp hit at 1.8 m and a cable hit at 1.2 m select the cable.
            if (candidate.lampHitbox.Raycast(ray, out var lampHit, reach)) { bulb = candidate; best = lampHit; reach = lampHit.distance; }
            if (candidate.cable.Raycast(ray, reach, out var cableHit)) { bulb = candidate; best = cableHit; reach = cableHit.distance; }
        }
        // Any other collider on the grab mask in front of the chosen hit hands control back to the
        // normal grab.
        if (!bulb || bulb.GrabObstructed(ray, reach, mask)) return true;
        if (Aim.instance) Aim.instance.SetState(Aim.State.Grab);
        if (ItemInfoUI.instance) ItemInfoUI.instance.ItemInfoText(null, bulb.finished ? "Grab bulb" : "Grab and tug down or back");
        // A held button or a fresh press starts the pull, but only while grab was not cleared by
        // consumedGrab.
        if (grab && (held || SemiFunc.InputDown(InputKey.Grab)))
        {
            consumedGrab = true;
            bulb.TakeHold(grabber, eye, best);
        }
        return false;
    }

    /// <summary>
    /// Only colliders outside the bulb's own physics count. When the nearest hit is the bulb's, the
    /// all-hits pass catches other geometry behind it that is still within reach.
    /// </summary>
    bool GrabObstructed(Ray ray, float reach, LayerMask mask)
    {
        if (!Physics.Raycast(ray, out var closest, reach, mask, QueryTriggerInteraction.Ignore)) return false;
        if (physics == null || !physics.IsCollider(closest.collider)) return true;
        int count = Physics.RaycastNonAlloc(ray, grabObstructions, reach, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++) if (!physics.IsCollider(grabObstructions[i].collider)) return true;
        return false;
    }
    /// <summary>
    /// For a cable hit, the shared cable grip is pointed at the hit collider before the native
    /// grab. The grab counts only if the grabber ends up holding exactly that transform. A replica
    /// then asks the host to start the tug, and a host starts it at once.
    /// </summary>
    void TakeHold(PhysGrabber grabber, Transform eye, RaycastHit target)
    {
        var targetTransform = target.collider.transform;
        if (target.collider != lampHitbox) cableGrip.colliderTransform = targetTransform;
        StartNativeGrab(grabber, target, null);
        if (!grabber.grabbed || grabber.grabbedObjectTransform != targetTransform) return;
        puller = grabber;
        heldTarget = targetTransform;
        if (replica)
        {
            guestAcknowledged = false;
            guestGrabStarted = Time.unscaledTime;
            nextNetworkTime = guestGrabStarted;
            // guestGrabStarted opens the 0.9 s window in which RenderReplica waits for the host to
            // name this player as holder.
            BulbNetwork.Begin(ViewId, grabber.photonView.ViewID, target.point, grabber.physGrabPointPlane.position);
            return;
        }
        StartTug(eye.position, grabber.physGrabPointPlane.position);
    }
    /// <summary>
    /// Tension is measured from the aim point at grab time, and the physics grab is centred on the
    /// socket position at that moment.
    /// </summary>
    void StartTug(Vector3 eyePosition, Vector3 aim)
    {
        phase = Phase.Held;
        initialAimPoint = aim;
        tugDirection = Vector3.ProjectOnPlane(eyePosition - restPosition, Vector3.up).normalized;
        tension = 0f;
        heldSocket = physics.Socket;
    }
    /// <summary>
    /// On the host, the tug is driven by a guest's last aim, or otherwise by the local grab point.
    /// Guest input 0.75 s old, a lost grab, or a player who can no longer pull ends the hold and
    /// re-arms the bulb.
    /// </summary>
    void AnimateHeldPull()
    {
        if (remoteActor != 0) { if (remoteGrabber && PlayerCanPull(remoteGrabber) && Time.unscaledTime - lastRemoteInput < 0.75f) { AnimateTug(remoteAim - initialAimPoint); if (remoteGripTarget) RenderObservedBeam(remoteGrabber, remoteGripTarget.TransformPoint(remoteGripOffset)); return; } }
        else if (puller && IsHoldingPull(puller) && PlayerCanPull(puller)) { AnimateTug(puller.physGrabPointPlane.position - initialAimPoint); return; }
        ReleaseHold(); Arm();
    }
    /// <summary>
    /// The pull is the larger of downward movement and movement along tugDirection. For example,
    /// aiming 0.1 m lower gives a target of about 0.43, and at 60 fps tension climbs about 0.053
    /// per frame toward it; reaching 0.95 needs about 0.19 m of pull.
    /// </summary>
    void AnimateTug(Vector3 movement)
    {
        float pull = Mathf.Max(-movement.y, Vector3.Dot(movement, tugDirection));
        float target = Mathf.InverseLerp(0.025f, PullTravel, pull);
        // The step is capped at 0.05 s so one long frame cannot jump to full tension, and a
        // finished bulb never builds tension.
        tension = finished ? 0f : Mathf.MoveTowards(tension, target, Mathf.Min(Time.deltaTime, 0.05f) * TensionRate);
        // Squaring keeps early resistance low: half tension gives 0.25, which scales the swing by
        // 0.815.
        float resist = tension * tension;
        var swing = Vector3.ClampMagnitude(movement, 1.2f) * Mathf.Lerp(0.72f, 1.1f, resist);
        physics.SetGrab(heldSocket + swing, CableStretch * resist);
        RenderHanging();
        if (finished) return;
        if (ItemInfoUI.instance) ItemInfoUI.instance.ItemInfoText(null, "Tug down or back");
        // At 0.95 the hold drops, grabbing turns off and submission starts; if the point is busy,
        // LateUpdate retries from SubmitPending.
        if (tension < 0.95f) return;
        ReleaseHold();
        SetGrabEnabled(false);
        phase = Phase.SubmitPending;
        TrySubmit();
    }
    /// <summary>
    /// Without quota, the phase becomes RejectPending, and LateUpdate sets Fail later. Otherwise
    /// StateSet(Haul) runs with submitting set so AllowSuccess passes. Retraction starts only if
    /// the call left settingState true; otherwise SubmitPending retries next frame.
    /// </summary>
    void TrySubmit()
    {
        if (!HasQuota(point)) { phase = Phase.RejectPending; return; }
        if (SettingState(point)) return;
        submitting = true; try { SetNativeState(point, ExtractionPoint.State.Haul); } finally { submitting = false; }
        if (SettingState(point)) BeginRetraction();
    }
    /// <summary>
    /// Releases the native grab only if the local grabber still holds this bulb and the player
    /// controller and game director exist. It always clears local and remote holder state and the
    /// drawn beam.
    /// </summary>
    void ReleaseHold()
    {
        physics?.SetGrab(null, 0f);
        if (puller && IsHoldingPull(puller) && PlayerController.instance && GameDirector.instance) { ToggleGrab(puller) = false; puller.ReleaseObject(-1, 0.16f); }
        puller = null; heldTarget = null; remoteActor = 0; remoteGrabber = null; remoteGripTarget = null; ClearObservedBeam();
    }
    /// <summary>
    /// Host check of a guest's grab. The bulb must be Ready and visible, the point Active or
    /// Success and not changing state, and the aim within 0.6 m of the hit. The hit must be within
    /// 0.12 m of the lamp hitbox or near a cable grip, and within grab range plus 0.65 m of the
    /// player's vision point, with nothing blocking it.
    /// </summary>
    internal void BeginRemote(int actor, PhysGrabber grabber, Vector3 hit, Vector3 aim)
    {
        if (replica || phase != Phase.Ready || !visuals || !visuals.activeInHierarchy || !PlayerCanPull(grabber) || SettingState(point)) return;
        var state = PointState(point);
        if (state is not (ExtractionPoint.State.Active or ExtractionPoint.State.Success)) return;
        var vision = grabber.playerAvatar.PlayerVisionTarget.VisionTransform;
        if (!vision || (aim - hit).sqrMagnitude > 0.36f) return;
        var origin = vision.position; var direction = hit - origin; float reach = direction.magnitude;
        var targetTransform = (hit - lampHitbox.ClosestPoint(hit)).sqrMagnitude <= 0.12f * 0.12f ? lampHitbox.transform : cable.FindNearbyGrip(hit, 0.24f);
        if (reach <= 0.01f || reach > grabber.grabRange + 0.65f || !targetTransform || GrabObstructed(new Ray(origin, direction / reach), Mathf.Max(0f, reach - 0.12f), GrabMask(grabber))) return;
        remoteActor = actor; remoteGrabber = grabber; remoteGripTarget = targetTransform; remoteGripOffset = targetTransform.InverseTransformPoint(hit); remoteAim = aim; lastRemoteInput = Time.unscaledTime; StartTug(origin, aim);
    }
    /// <summary>
    /// Ignores moves from anyone but the current holder and aims beyond grab range plus 1.5 m from
    /// their avatar; with a range of 4, the squared limit is 30.25.
    /// </summary>
    internal void MoveRemote(int actor, Vector3 aim)
    {
        if (actor != remoteActor || !remoteGrabber || (aim - remoteGrabber.playerAvatar.transform.position).sqrMagnitude > Mathf.Pow(remoteGrabber.grabRange + 1.5f, 2f)) return;
        remoteAim = aim; lastRemoteInput = Time.unscaledTime;
    }
    /// <summary>
    /// Making the last input infinitely old lets the next AnimateHeldPull time out and release, so
    /// every end takes the same path.
    /// </summary>
    internal void EndRemote(int actor)
    {
        if (actor == remoteActor) lastRemoteInput = float.NegativeInfinity;
    }
    /// <summary>
    /// Hides and releases the replica once this player is no longer a guest or snapshots stop for
    /// over 2 s. Otherwise it eases the lamp, cable and beam toward the last snapshot by a
    /// frame-rate independent factor of about 0.37 per frame at 60 fps.
    /// </summary>
    void RenderReplica()
    {
        if (!BulbNetwork.IsGuest || Time.unscaledTime - lastRemoteInput > 2f) { replicaCanGrab = false; visuals.SetActive(false); ReleaseHold(); return; }
        if (replicaCable != null && visuals.activeSelf)
        {
            float change = 1f - Mathf.Exp(-28f * Time.deltaTime);
            lamp.SetPositionAndRotation(Vector3.Lerp(lamp.position, replicaPosition, change), Quaternion.Slerp(lamp.rotation, replicaRotation, change));
            cable.RenderSnapshot(replicaCable, change); UpdateGlow();
            replicaBeamPosition = Vector3.Lerp(replicaBeamPosition, replicaBeamTarget, change);
            var source = replicaBeamView == 0 ? null : PhotonView.Find(replicaBeamView)?.GetComponent<PhysGrabber>();
            RenderObservedBeam(source, replicaBeamPosition);
        }
        else ClearObservedBeam();
        // A guest keeps its grab until the grab itself ends, the host stops naming it after having
        // named it, or the host has not named it within 0.9 s; meanwhile it sends its aim every
        // 0.05 s.
        if (!puller) return;
        bool localGrab = remoteActor == PhotonNetwork.LocalPlayer.ActorNumber;
        if (!IsHoldingPull(puller) || !PlayerCanPull(puller) || (!localGrab && (guestAcknowledged || Time.unscaledTime - guestGrabStarted > 0.9f))) { BulbNetwork.End(ViewId); ReleaseHold(); SetGrabEnabled(replicaCanGrab); return; }
        guestAcknowledged |= localGrab;
        if (Time.unscaledTime >= nextNetworkTime) { nextNetworkTime = Time.unscaledTime + 0.05f; BulbNetwork.Move(ViewId, puller.physGrabPointPlane.position); }
    }
    bool IsHoldingPull(PhysGrabber grabber) => grabber.grabbed && heldTarget && grabber.grabbedObjectTransform == heldTarget;
    /// <summary>
    /// Draws another player's beam to the target. Switching grabbers clears the old one, and the
    /// smoothed position is snapped on the first frame. Local grabbers and players who cannot pull
    /// get no drawn beam.
    /// </summary>
    void RenderObservedBeam(PhysGrabber grabber, Vector3 target)
    {
        if (observedGrabber != grabber) ClearObservedBeam();
        if (!grabber || grabber.isLocal || !PlayerCanPull(grabber) || !PullLampGrip.CanShowObservedBeam(grabber)) { ClearObservedBeam(); return; }
        var beam = grabber.physGrabBeamComponent;
        beam.PhysGrabPoint.position = target;
        if (!observedGrabber) beam.physGrabPointPullerSmoothPosition = target;
        beam.lineRenderer.enabled = true; observedGrabber = grabber;
    }
    /// <summary>
    /// Turns the line off only when PullLampGrip reports no native beam for that grabber, so a beam
    /// the game draws is left alone.
    /// </summary>
    void ClearObservedBeam()
    {
        if (observedGrabber && !PullLampGrip.HasNativeBeam(observedGrabber) && observedGrabber.physGrabBeamComponent && observedGrabber.physGrabBeamComponent.lineRenderer) observedGrabber.physGrabBeamComponent.lineRenderer.enabled = false;
        observedGrabber = null;
    }
    /// <summary>
    /// Steps physics only while the bulb is shown; replicas have no physics.
    /// </summary>
    void FixedUpdate()
    {
        if (visuals && visuals.activeInHierarchy) physics?.Step(Time.fixedDeltaTime);
    }
    /// <summary>
    /// Host frame: the outcome of a reel-up is resolved first, then rejection and inactive point
    /// states, and finally the current phase advances and the glow updates.
    /// </summary>
    void LateUpdate()
    {
        if (!point || !visuals) return;
        if (replica) { RenderReplica(); return; }
        var state = PointState(point);
        bool complete = state == ExtractionPoint.State.Success;

        if (phase is Phase.Retracting or Phase.AwaitingResult)
        {
            // Reads as Fail, or Active with no change in progress, meaning the haul was refused.
            // During the reel delay the bulb still hangs, so it goes straight to Rejected;
            // otherwise it reels back down through Returning.
            if (state == ExtractionPoint.State.Fail || state == ExtractionPoint.State.Active && !SettingState(point))
            {
                phase = elapsed < 0f ? Phase.Rejected : Phase.Returning;
                visuals.SetActive(true);
            }
            else if (phase == Phase.AwaitingResult && (complete || state == ExtractionPoint.State.Day || state == ExtractionPoint.State.Menu)) phase = Phase.Stowed;
        }

        if (phase is Phase.Retracting or Phase.Returning) { AnimateRetraction(); UpdateGlow(); return; }
        // Reads as Fail combined with one of the three phases. A refused bulb stays hanging red
        // until the point leaves Fail.
        if (state == ExtractionPoint.State.Fail && phase is Phase.SubmitPending or Phase.RejectPending or Phase.Rejected)
        {
            phase = Phase.Rejected;
            RenderHanging();
            UpdateGlow();
            return;
        }

        // Outside Active and Success, any hold drops and grabbing turns off. At Day or Menu a
        // shown bulb hides and becomes Stowed, so it lowers afresh next time.
        if (!complete && state != ExtractionPoint.State.Active)
        {
            if (phase == Phase.Held) { ReleaseHold(); phase = Phase.Ready; }
            if (lampHitbox.enabled) SetGrabEnabled(false);
            if (visuals.activeSelf && state is ExtractionPoint.State.Day or ExtractionPoint.State.Menu) { physics.Stop(); visuals.SetActive(false); phase = Phase.Stowed; }
            return;
        }
        // A Success reached before the bulb was ever placed leaves it unplaced.
        if (complete && !placed) return;
        finished = complete;

        // The bulb is dormant until delivery has lifted the tube high enough to reveal the
        // shaft.
        if (phase is Phase.Hidden or Phase.Stowed && (TubeRaised(point) < 1f || !complete && !GoalFetched(point))) return;

        switch (phase)
        {
            case Phase.Hidden:
            case Phase.Stowed:
                // The shaft is measured only once, and a Stowed bulb reuses that geometry.
                if (phase == Phase.Hidden) PlaceAtShaft();
                tugDirection = Vector3.zero;
                BeginLowering();
                break;
            case Phase.Ready:
                RenderHanging();
                if (!visuals.activeSelf) visuals.SetActive(true);
                if (!lampHitbox.enabled) SetGrabEnabled(true);
                break;
            case Phase.Held:
                AnimateHeldPull();
                break;
            // Retries while the point is busy with another state change.
            case Phase.SubmitPending:
                RenderHanging();
                TrySubmit();
                break;
            case Phase.RejectPending:
                RenderHanging();
                // Fail is set only when no change is in progress; the following frames see Fail
                // and show the rejection.
                if (!SettingState(point)) SetNativeState(point, ExtractionPoint.State.Fail);
                break;
            // Reached when the point is Active again after a Fail, because the Fail branch above
            // returns early until then.
            case Phase.Rejected:
                Arm();
                break;
            case Phase.Dropping:
                if (!visuals.activeSelf) visuals.SetActive(true);
                AnimateLowering();
                break;
        }
        UpdateGlow();
    }
    /// <summary>
    /// With a display top of 3.0 and an opening at 4.0, rest is 3.45 and the anchor 14.0. That
    /// gives a 10.55 m cable, and lowering takes 0.55/5.2, raised to the 0.65 s minimum.
    /// </summary>
    void PlaceAtShaft()
    {
        // Falls back to 2 m above the tube when the point has no ceiling particles.
        shaftOpening = point.ceilingParticles ? point.ceilingParticles.transform.position : point.extractionTube.position + Vector3.up * 2f;
        float displayTop = HaulDisplayTop(); float restY = displayTop + SocketAboveDisplay;
        restPosition = new Vector3(shaftOpening.x, restY, shaftOpening.z);
        shaftOpening.y = Mathf.Max(shaftOpening.y, displayTop + 0.7f);
        shaftAnchor = shaftOpening + Vector3.up * CableAnchorRise;
        cableLength = shaftAnchor.y - restPosition.y;
        loweringTime = Mathf.Clamp((shaftOpening.y - restPosition.y) / 5.2f, 0.65f, 1.05f);
        placed = true;
        Plugin.Instance?.ReportPull($"Pull bulb placed in {point.GetComponentInParent<Module>()?.name ?? point.name} at {restY - point.platform.position.y:F2} m with a {cableLength:F2} m shaft cable.");
    }
    /// <summary>
    /// Uses the top of the first renderer whose mesh is named small screen plane, inactive children
    /// included. Otherwise it uses 0.26 m above the haul goal screen, or else 3.45 m above the
    /// platform.
    /// </summary>
    float HaulDisplayTop()
    {
        foreach (var mesh in point.platform.GetComponentsInChildren<MeshFilter>(true))
            if (mesh.sharedMesh && mesh.sharedMesh.name == "small screen plane" && mesh.TryGetComponent<MeshRenderer>(out var renderer)) return renderer.bounds.max.y;
        return point.haulGoalScreen ? point.haulGoalScreen.transform.position.y + 0.26f : point.platform.position.y + 3.45f;
    }
    /// <summary>
    /// The only way back to Ready, after lowering ends or after a rejection or failed hold.
    /// </summary>
    void Arm()
    {
        phase = Phase.Ready;
        visuals.SetActive(true);
        SetGrabEnabled(true);
    }
    /// <summary>
    /// The lamp hitbox and the cable colliders always switch together.
    /// </summary>
    void SetGrabEnabled(bool value) { lampHitbox.enabled = value; cable.SetGrabbable(value); }
    /// <summary>
    /// Lowering starts just inside the shaft, 0.35 m above the opening, and reel-up ends 0.5 m
    /// below the anchor.
    /// </summary>
    Vector3 StowedSocket => shaftOpening + Vector3.up * 0.35f;
    Vector3 RetractedSocket => shaftAnchor - Vector3.up * 0.5f;

    /// <summary>
    /// Negative elapsed is the reel delay, which AnimateRetraction counts up to zero before moving.
    /// </summary>
    void BeginRetraction()
    {
        phase = Phase.Retracting;
        elapsed = -ReelDelay;
    }

    /// <summary>
    /// Returning runs the same curve backward at double speed, from the reel-up's current progress
    /// down to zero.
    /// </summary>
    void AnimateRetraction()
    {
        bool returning = phase == Phase.Returning;
        float step = Mathf.Min(Time.deltaTime, 0.05f);

        // The lamp visibly rests before being reeled upward.
        if (elapsed < 0f)
        {
            elapsed = Mathf.Min(0f, elapsed + step);
            RenderHanging();
            // The start point and duration are fixed only when the delay ends: distance over 8
            // m/s, clamped to 1.4–2.1 s, so 10 m gives 1.25 s, raised to 1.4 s.
            if (elapsed == 0f)
            {
                retractionStart = lamp.position;
                physics.Stop();
                retractionTime = Mathf.Clamp(Vector3.Distance(retractionStart, RetractedSocket) / 8f, 1.4f, 2.1f);
            }
            return;
        }

        elapsed = Mathf.Clamp(elapsed + (returning ? -2f * step : step), 0f, retractionTime);
        // The fraction of travel at which the lamp reaches the opening, at least 0.12; horizontal
        // centring on the anchor completes by then.
        float opening = Mathf.Max(0.12f, Mathf.InverseLerp(retractionStart.y, RetractedSocket.y, shaftOpening.y));
        float travel = RetractionTravel(elapsed / retractionTime, opening);
        var exitingPosition = Vector3.Lerp(retractionStart, RetractedSocket, travel);
        float inletCentering = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, opening, travel));
        exitingPosition.x = Mathf.Lerp(retractionStart.x, shaftAnchor.x, inletCentering);
        exitingPosition.z = Mathf.Lerp(retractionStart.z, shaftAnchor.z, inletCentering);
        RenderSocket(exitingPosition, Vector3.Distance(shaftAnchor, exitingPosition));

        // A full return restarts the physics at the current point with the whole cable paid out,
        // and the bulb stays Rejected until re-armed.
        if (returning) { if (elapsed <= 0f) { physics.LowerFrom(exitingPosition, shaftAnchor, shaftOpening.y); physics.PayOut(cableLength); phase = Phase.Rejected; } }
        else if (elapsed >= retractionTime) { phase = Phase.AwaitingResult; visuals.SetActive(false); }
    }

    /// <summary>
    /// Three eased segments add up to 1 at full progress, with pauses between them. The first rises
    /// to 0.36 of opening by 21% of the time, the second adds 0.35 of opening from 27% to 47%, and
    /// the third covers the rest from 53%. With opening 0.2, travel is 0.072 at 21%, 0.142 at 47%
    /// and 1 at the end.
    /// </summary>
    static float RetractionTravel(float progress, float opening)
    {
        float firstSpan = opening * 0.36f, secondSpan = opening * 0.35f;
        float first = Mathf.SmoothStep(0f, firstSpan, Mathf.InverseLerp(0f, 0.21f, progress));
        float second = Mathf.SmoothStep(0f, secondSpan, Mathf.InverseLerp(0.27f, 0.47f, progress));
        float third = Mathf.SmoothStep(0f, 1f - firstSpan - secondSpan, Mathf.InverseLerp(0.53f, 1f, progress));
        return first + second + third;
    }
    /// <summary>
    /// The cable resets straight from the anchor to the stowed socket, and physics starts there.
    /// Grabbing stays off until AnimateLowering calls Arm.
    /// </summary>
    void BeginLowering()
    {
        phase = Phase.Dropping; elapsed = 0f; SetGrabEnabled(false);
        cable.Reset(shaftAnchor, StowedSocket); RenderSocket(StowedSocket, Vector3.Distance(shaftAnchor, StowedSocket));
        visuals.SetActive(true); physics.LowerFrom(StowedSocket, shaftAnchor, shaftOpening.y);
    }
    void AnimateLowering()
    {
        elapsed += Time.deltaTime;
        float progress = Mathf.Clamp01(elapsed / loweringTime);
        // released equals 1.6p − 0.6p², easing out, so at half time 0.65 of the extra cable is
        // paid out and at full time all of it.
        float released = progress * (1.6f - 0.6f * progress);
        physics.PayOut(Mathf.Lerp(shaftAnchor.y - StowedSocket.y, cableLength, released));
        RenderHanging();
        if (progress >= 1f) Arm();
    }
    /// <summary>
    /// Draws from the physics socket and passes the cable's contact with items back to the physics
    /// through ItemPush.
    /// </summary>
    void RenderHanging() { RenderSocket(physics.Socket, physics.Length, true); physics.SetCableContact(cable.ItemPush); }
    void RenderSocket(Vector3 socket, float length, bool reactToItems = false)
    {
        var cableEnd = cable.Update(shaftAnchor, socket, length, Time.deltaTime, reactToItems);
        // Keeping the vector returned by cable.Update at least 0.35 up, and capping its horizontal
        // lean at 0.42, limits how far the lamp tilts.
        cableEnd.y = Mathf.Max(cableEnd.y, 0.35f);
        var lean = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(cableEnd.normalized, Vector3.up), 0.42f);
        lamp.SetPositionAndRotation(socket, Quaternion.FromToRotation(Vector3.up, Vector3.up + lean) * transform.rotation);
    }
    /// <summary>
    /// Eases toward the target colours by a frame-rate independent factor of about 0.28 per frame
    /// at 60 fps, and a finished bulb snaps at once. The renderer is untouched when nothing
    /// changed.
    /// </summary>
    void UpdateGlow()
    {
        bool on = !finished;
        bool glowChanged = glow.enabled != on;
        var targetTint = finished ? UnlitTint : Color.white;
        var targetLight = WaitingGlow;
        var targetEmission = WarmEmission;
        if (finished) targetEmission = Color.black;
        else if (phase is Phase.SubmitPending or Phase.Retracting or Phase.AwaitingResult)
        {
            targetLight = AcceptedGlow;
            targetEmission = AcceptedGlow * 1.8f;
        }
        else if (phase is Phase.Returning or Phase.RejectPending or Phase.Rejected)
        {
            targetLight = RejectedGlow;
            targetEmission = RejectedGlow * 1.8f;
        }
        float fade = finished ? 1f : 1f - Mathf.Exp(-20f * Time.deltaTime);
        var nextTint = Color.Lerp(shownTint, targetTint, fade);
        var nextEmission = Color.Lerp(shownEmission, targetEmission, fade);
        var nextLight = Color.Lerp(shownLight, targetLight, fade);
        if (!glowChanged && nextTint == shownTint && nextEmission == shownEmission && nextLight == shownLight) return;
        shownTint = nextTint;
        shownEmission = nextEmission;
        shownLight = nextLight;
        if (glowChanged) glow.enabled = on;
        ApplyGlowColors();
    }
    void ApplyGlowColors()
    {
        bulbColors.SetColor(Tint, shownTint); bulbColors.SetColor(Emission, shownEmission);
        bulbRenderer.SetPropertyBlock(bulbColors); glow.color = shownLight;
    }

    /// <summary>
    /// The root starts inactive, and LateUpdate or ReceiveSnapshot shows it. Replicas skip physics.
    /// </summary>
    void BuildVisuals()
    {
        // Keep the whole bulb and cable under one invisible root.
        visuals = new GameObject("Extraction Pull Bulb");
        visuals.transform.SetParent(transform, false);
        visuals.SetActive(false);
        if (!replica) physics = SuspendedBulb.Create(visuals.transform);

        var cableLine = visuals.AddComponent<LineRenderer>();
        cableLine.useWorldSpace = true; cableLine.widthMultiplier = 0.022f; cableLine.numCapVertices = 2;
        cableLine.sharedMaterial = NewMaterial("Sprites/Default", new Color(0.035f, 0.035f, 0.04f));
        cableGrip = visuals.AddComponent<PullLampGrip>();
        cableGrip.hoverText = "Grab and tug down or back";
        // Replica cables test against no layers; host cables test against the three
        // grabbable-object layers.
        int cableObstructions = replica ? 0 : LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart");
        cable = new LampCable(cableLine, 0.14f, cableObstructions);

        lamp = new GameObject("Bulb and socket").transform;
        lamp.SetParent(visuals.transform, false);
        SetLampModel(lamp.gameObject);
        bulbColors = new MaterialPropertyBlock();
        glow = lamp.gameObject.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.range = 2.3f;
        glow.intensity = 0.65f;
        ApplyGlowColors();

        // A trigger hanging below the socket, 0.28 m wide and 0.38 m tall, kept disabled until
        // SetGrabEnabled turns it on.
        lampHitbox = NewTrigger(lamp, "Bulb grab area");
        lampHitbox.center = new Vector3(0f, -0.15f, 0f);
        lampHitbox.size = new Vector3(BulbGrabWidth, 0.38f, BulbGrabWidth);
        var bulbGrip = lampHitbox.gameObject.AddComponent<PullLampGrip>();
        bulbGrip.colliderTransform = lampHitbox.transform;
        bulbGrip.hoverText = "Grab and tug down or back";
    }
    /// <summary>
    /// Searches a game prefab once for a mesh named Hanging Bulb with a particular vertex count,
    /// and builds primitive shapes when none is found.
    /// </summary>
    void SetLampModel(GameObject holder)
    {
        if (!nativeBulb || !nativeSurface)
        {
            var shop = Resources.Load<GameObject>("level/arctic/start room/start room - arctic - base entrance");
            if (shop)
            {
                var candidate = Array.Find(shop.GetComponentsInChildren<MeshFilter>(true), part => part.sharedMesh && part.sharedMesh.name == "Hanging Bulb" && part.sharedMesh.vertexCount == 41);
                if (candidate)
                {
                    nativeBulb = candidate.sharedMesh;
                    nativeSurface = candidate.GetComponent<MeshRenderer>()?.sharedMaterial;
                }
            }
        }
        // Reuse the native hanging bulb mesh and a copy of its material.
        if (nativeBulb && nativeSurface)
        {
            // Each bulb gets its own material copy, tracked in ownedMaterials so OnDestroy frees
            // it.
            var surface = new Material(nativeSurface);
            ownedMaterials.Add(surface);
            surface.EnableKeyword("_EMISSION");
            holder.AddComponent<MeshFilter>().sharedMesh = nativeBulb;
            bulbRenderer = holder.AddComponent<MeshRenderer>();
            bulbRenderer.sharedMaterial = surface;
        }
        else
        {
            // The fallback fixture is a dark cylinder socket with an emissive sphere bulb below
            // it.
            Plugin.Instance?.ReportPull("The native hanging bulb could not be loaded. Using the built-in pull fixture.", true);
            var bulb = NewMaterial("Standard", new Color(1f, 0.8f, 0.46f));
            bulb.EnableKeyword("_EMISSION");
            AddPrimitive(PrimitiveType.Cylinder, new Vector3(0f, -0.05f, 0f), new Vector3(0.1f, 0.05f, 0.1f), NewMaterial("Standard", new Color(0.22f, 0.19f, 0.14f)));
            bulbRenderer = AddPrimitive(PrimitiveType.Sphere, new Vector3(0f, -0.195f, 0f), new Vector3(0.16f, 0.22f, 0.16f), bulb);
        }
    }
    /// <summary>
    /// Every created material is tracked in ownedMaterials for destruction in OnDestroy.
    /// </summary>
    Material NewMaterial(string shader, Color color) { var material = new Material(Shader.Find(shader)) { color = color }; ownedMaterials.Add(material); return material; }
    MeshRenderer AddPrimitive(PrimitiveType shape, Vector3 position, Vector3 scale, Material material)
    {
        var primitive = GameObject.CreatePrimitive(shape);
        primitive.transform.SetParent(lamp, false);
        primitive.transform.localPosition = position;
        primitive.transform.localScale = scale;
        // The collider is disabled at once because Destroy only takes effect at the end of the
        // frame.
        var collider = primitive.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
        var renderer = primitive.GetComponent<MeshRenderer>(); renderer.sharedMaterial = material; return renderer;
    }
    /// <summary>
    /// Placed on the Ignore Raycast layer and disabled; CheckGrab tests it with its own
    /// Collider.Raycast.
    /// </summary>
    static BoxCollider NewTrigger(Transform parent, string name)
    {
        var trigger = new GameObject(name) { layer = LayerMask.NameToLayer("Ignore Raycast") };
        trigger.transform.SetParent(parent, false);
        var collider = trigger.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.enabled = false;
        return collider;
    }
    /// <summary>
    /// Releases any hold and clears the shared grab flag once no bulbs remain, then destroys the
    /// visuals and every material this instance created.
    /// </summary>
    void OnDestroy()
    {
        ReleaseHold();
        Bulbs.Remove(this);
        if (Bulbs.Count == 0) consumedGrab = false;
        if (visuals) Destroy(visuals);
        foreach (var material in ownedMaterials) Destroy(material);
    }
}
