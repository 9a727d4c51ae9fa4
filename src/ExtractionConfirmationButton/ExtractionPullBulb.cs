/*
 * Synchronises pull-bulb cables over Photon and simulates each cable as a chain of points. While
 * the bulb is in use, the master client sends every bulb's pose to the other players each frame,
 * and guests send the begin, move and end of their pulls to the master, which alone applies them.
 * All messages share one event code and carry a protocol number, so other events are ignored.
 * LampCable runs damped Verlet steps with length constraints, pushes the cable out of nearby
 * rigidbodies, keeps grab capsules on its segments and packs its points for snapshots.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExtractionConfirmationButton;

/// <summary>
/// Receives Photon events only while enabled, because it registers and unregisters itself as a
/// callback target in OnEnable and OnDisable.
/// </summary>
internal sealed class BulbNetwork : MonoBehaviour, IOnEventCallback
{
    private const byte EventCode = 179;
    private const int Protocol = 961_829_122;
    /// <summary>
    /// Outside a room no peer counts as a guest, so solo play never waits for received poses.
    /// </summary>
    internal static bool IsGuest => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;

    /// <summary>
    /// The ordinal of each value is sent as the message type, so reordering or inserting values
    /// changes what other peers read.
    /// </summary>
    private enum Message { Pose, Begin, Move, End }

    private void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
    private void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

    private void Update()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || Plugin.Instance?.UsesPullBulb != true)
        {
            return;
        }
        // Poses go unreliably every frame because each one replaces the last; bulbs whose
        // GetSnapshot returns false send nothing that frame.
        foreach (PullBulb bulb in PullBulb.All)
        {
            if (bulb && bulb.GetSnapshot(out object[] pose))
            {
                Send(Message.Pose, pose, ReceiverGroup.Others, false);
            }
        }
    }

    /// <summary>
    /// Begin and End are reliable so a dropped packet cannot lose the start or end of a pull, while
    /// Move is unreliable because each aim supersedes the previous one.
    /// </summary>
    internal static void Begin(int pointId, int playerId, Vector3 hit, Vector3 aim) =>
        Send(Message.Begin, new object[] { pointId, playerId, hit, aim },
            ReceiverGroup.MasterClient, true);
    internal static void Move(int pointId, Vector3 aim) =>
        Send(Message.Move, new object[] { pointId, aim }, ReceiverGroup.MasterClient, false);
    internal static void End(int pointId) =>
        Send(Message.End, new object[] { pointId }, ReceiverGroup.MasterClient, true);

    private static void Send(Message type, object[] body, ReceiverGroup receivers, bool reliable)
    {
        if (!PhotonNetwork.InRoom)
        {
            return;
        }
        // OnEvent requires the body's first element to be an int extraction-point view id, so
        // every body, including the pose from GetSnapshot, must start with it.
        PhotonNetwork.RaiseEvent(EventCode, new object[] { Protocol, (int)type, body },
            new RaiseEventOptions { Receivers = receivers },
            reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
    }

    public void OnEvent(EventData message)
    {
        // Pattern matches reject foreign or malformed events before any cast can throw, and all
        // events are ignored outside a level.
        if (!PhotonNetwork.InRoom || !SemiFunc.RunIsLevel() || message.Code != EventCode ||
            !(message.CustomData is object[] data) || data.Length != 3 || !(data[0] is int protocol) ||
            protocol != Protocol || !(data[1] is int type) ||
            !(data[2] is object[] body) || body.Length == 0 || !(body[0] is int pointId))
        {
            return;
        }
        ExtractionPoint point = PhotonView.Find(pointId)?.GetComponent<ExtractionPoint>();
        if (!point)
        {
            return;
        }
        if (type == (int)Message.Pose)
        {
            // Only guests accept poses, and only from the current master, so another guest cannot
            // move a cable.
            if (IsGuest && message.Sender == PhotonNetwork.MasterClient?.ActorNumber)
            {
                PullBulb.ReceiveSnapshot(point, body);
            }
            return;
        }
        // Pull messages act only on the master while the bulb is in use, and only on extraction
        // points that carry a PullBulb.
        if (!PhotonNetwork.IsMasterClient || Plugin.Instance?.UsesPullBulb != true ||
            !point.TryGetComponent(out PullBulb bulb))
        {
            return;
        }
        switch ((Message)type)
        {
            case Message.Begin:
                if (body.Length == 4 && body[1] is int playerId && body[2] is Vector3 hit &&
                    body[3] is Vector3 aim)
                {
                    PhotonView view = PhotonView.Find(playerId);
                    // The grabber's view must be owned by the sender, so a player can start a pull
                    // only with their own grabber.
                    if (view && view.Owner?.ActorNumber == message.Sender &&
                        view.TryGetComponent(out PhysGrabber grabber))
                    {
                        bulb.BeginRemote(message.Sender, grabber, hit, aim);
                    }
                }
                break;
            case Message.Move:
                // Each message is applied only when its body has exactly the expected length and
                // element types.
                if (body.Length == 2 && body[1] is Vector3 newAim)
                {
                    bulb.MoveRemote(message.Sender, newAim);
                }
                break;
            case Message.End:
                if (body.Length == 1)
                {
                    bulb.EndRemote(message.Sender);
                }
                break;
        }
    }
}

/// <summary>
/// Drives one line renderer from 29 simulated points; the caller feeds end positions each frame
/// through Update, or a received snapshot through RenderSnapshot.
/// </summary>
internal sealed class LampCable
{
    private const int Segments = 28;
    private const int SolverPasses = 12;
    private const float ItemContactRadius = 0.045f;
    /// <summary>
    /// Twenty-eight segments give 29 points, and 29 points times three floats is 87, so changing
    /// Segments requires changing this size with it.
    /// </summary>
    internal const int SnapshotSize = 87;
    private readonly Vector3[] nodes = new Vector3[Segments + 1];
    /// <summary>
    /// Each point's position one sub-step earlier; nodes minus previous is the Verlet velocity.
    /// </summary>
    private readonly Vector3[] previous = new Vector3[Segments + 1];
    private readonly LineRenderer line;
    private readonly CapsuleCollider[] grabSegments = new CapsuleCollider[Segments];
    private readonly float grabDiameter;
    private readonly CapsuleCollider itemHitbox;
    private readonly int itemLayers;
    /// <summary>
    /// Holds at most 24 colliders, so the overlap query reports no more than that per frame.
    /// </summary>
    private readonly Collider[] nearbyItems = new Collider[24];
    /// <summary>
    /// Largest item push per point, taken from its two neighbouring segments.
    /// </summary>
    private readonly Vector3[] itemCorrections = new Vector3[Segments + 1];
    /// <summary>
    /// Length of the last sub-step, or 0 after Reset, used to rescale velocity when sub-step
    /// lengths change.
    /// </summary>
    private float previousStep;
    private bool grabbable;

    internal Vector3 ItemPush { get; private set; }

    internal LampCable(LineRenderer line, float grabDiameter, int itemLayers = 0)
    {
        this.line = line;
        this.grabDiameter = grabDiameter;
        this.itemLayers = itemLayers;
        line.positionCount = nodes.Length;
        // Capsules on Ignore Raycast are skipped by ordinary physics raycasts; only this class's
        // Raycast, which tests each collider directly, finds them.
        int grabLayer = LayerMask.NameToLayer("Ignore Raycast");
        for (int i = 0; i < Segments; i++)
        {
            var area = new GameObject("Cable grab area") { layer = grabLayer };
            area.transform.SetParent(line.transform, false);
            var collider = area.AddComponent<CapsuleCollider>();
            collider.radius = grabDiameter * 0.5f;
            collider.isTrigger = true;
            // Stays disabled until SetGrabbable(true).
            collider.enabled = false;
            grabSegments[i] = collider;
        }
        // The contact capsule exists only when item layers are given; without it
        // ResolveItemContacts always returns zero.
        if (itemLayers != 0)
        {
            var contact = new GameObject("Cable item contact") { layer = grabLayer };
            contact.transform.SetParent(line.transform, false);
            itemHitbox = contact.AddComponent<CapsuleCollider>();
            itemHitbox.radius = ItemContactRadius;
            itemHitbox.isTrigger = true;
        }
    }

    internal void SetGrabbable(bool value)
    {
        if (value == grabbable)
        {
            return;
        }
        grabbable = value;
        // Capsules are positioned before being enabled, so they never appear at stale positions.
        if (value)
        {
            UpdateGrabSegments();
        }
        foreach (var collider in grabSegments)
        {
            collider.enabled = value;
        }
    }

    internal float[] Snapshot()
    {
        // Point i is stored as x, y, z at indices 3i, 3i+1 and 3i+2.
        var data = new float[SnapshotSize];
        for (int i = 0; i < nodes.Length; i++)
        {
            data[i * 3] = nodes[i].x;
            data[i * 3 + 1] = nodes[i].y;
            data[i * 3 + 2] = nodes[i].z;
        }
        return data;
    }

    /// <summary>
    /// Moves each point a fraction blend toward the received one, with no physics; blend 0.25
    /// closes a quarter of the remaining gap per call.
    /// </summary>
    internal void RenderSnapshot(float[] data, float blend)
    {
        for (int i = 0; i < nodes.Length; i++)
        {
            Vector3 target = new Vector3(data[i * 3], data[i * 3 + 1], data[i * 3 + 2]);
            nodes[i] = Vector3.Lerp(nodes[i], target, blend);
        }
        line.SetPositions(nodes);
        if (grabbable)
        {
            UpdateGrabSegments();
        }
    }

    /// <summary>
    /// Projects the target onto each segment, clamped to its ends, and keeps the nearest segment
    /// within margin, with later segments winning ties. For example, a target 0.1 from a segment
    /// with margin 0.15 qualifies, since 0.01 ≤ 0.0225. Returns that segment's capsule transform,
    /// or null.
    /// </summary>
    internal Transform FindNearbyGrip(Vector3 target, float margin)
    {
        Transform result = null;
        float best = margin * margin;
        for (int i = 1; i < nodes.Length; i++)
        {
            Vector3 start = nodes[i - 1];
            Vector3 segment = nodes[i] - start;
            float t = Mathf.Clamp01(Vector3.Dot(target - start, segment) /
                Mathf.Max(segment.sqrMagnitude, 0.0001f));
            float distance = (target - (start + segment * t)).sqrMagnitude;
            if (distance <= best)
            {
                result = grabSegments[i - 1].transform;
                best = distance;
            }
        }
        return result;
    }

    internal bool Raycast(Ray ray, float reach, out RaycastHit closest)
    {
        closest = default;
        if (!grabbable)
        {
            return false;
        }
        // Testing the renderer bounds, grown by the grab diameter, rejects rays that cannot reach
        // any capsule before each capsule is tested.
        var bounds = line.bounds;
        bounds.Expand(grabDiameter);
        if (!bounds.IntersectRay(ray, out float enter) || enter > reach)
        {
            return false;
        }
        bool hit = false;
        foreach (var collider in grabSegments)
        {
            if (collider.Raycast(ray, out RaycastHit current, reach))
            {
                closest = current;
                // Shrinking reach to each hit means a later capsule replaces the hit only when
                // nearer, so the nearest hit is returned.
                reach = current.distance;
                hit = true;
            }
        }
        return hit;
    }

    private void UpdateGrabSegments()
    {
        for (int i = 0; i < Segments; i++)
        {
            Vector3 start = nodes[i];
            Vector3 end = nodes[i + 1];
            Vector3 delta = end - start;
            var collider = grabSegments[i];
            collider.transform.SetPositionAndRotation((start + end) * 0.5f,
                Quaternion.FromToRotation(Vector3.up, delta));
            // Capsule height includes both caps, so adding the diameter puts the cap centres on
            // the two points and covers the segment ends.
            collider.height = delta.magnitude + grabDiameter;
        }
    }

    /// <summary>
    /// Lays the points on a straight line with previous equal to nodes, so the cable starts at
    /// rest, and zeroes previousStep so the first step uses ratio 1.
    /// </summary>
    internal void Reset(Vector3 anchor, Vector3 socket)
    {
        previousStep = 0f;
        if (itemHitbox)
        {
            itemHitbox.transform.position = anchor + Vector3.up;
        }
        for (int i = 0; i <= Segments; i++)
        {
            float t = i / (float)Segments;
            nodes[i] = previous[i] = Vector3.Lerp(anchor, socket, t);
        }
        line.SetPositions(nodes);
    }

    internal Vector3 Update(Vector3 anchor, Vector3 socket, float deployedLength, float delta, bool reactToItems = false)
    {
        // The cap limits a long frame to ceil(0.067 × 60) = 5 sub-steps.
        float frame = Mathf.Min(delta, 0.067f);
        float chord = Vector3.Distance(anchor, socket);
        // Slack is the deployed length beyond the straight distance. Flex eases from 0 at 0.015
        // slack to 1 at 0.18, so 0.0975 slack gives 0.5.
        float slack = Mathf.Max(0f, deployedLength - chord);
        float flex = Mathf.SmoothStep(0f, 1f,
            Mathf.InverseLerp(0.015f, 0.18f, slack));
        // Interior points and their previous positions move by a blend of both ends' motion, so
        // moving ends carry the cable along without adding velocity.
        Vector3 anchorShift = anchor - nodes[0];
        Vector3 socketShift = socket - nodes[Segments];
        for (int i = 1; i < Segments; i++)
        {
            Vector3 correction = Vector3.Lerp(anchorShift, socketShift, i / (float)Segments);
            nodes[i] += correction;
            previous[i] += correction;
        }
        nodes[0] = anchor;
        nodes[Segments] = socket;
        if (frame > 0f)
        {
            // With flex 0 the rest length is the straight distance over 28 segments, which keeps
            // the cable taut.
            float segmentLength = (chord + slack * flex) / Segments;
            Simulate(anchor, socket, segmentLength, frame, flex);
        }
        ItemPush = reactToItems ? ResolveItemContacts() : Vector3.zero;
        line.SetPositions(nodes);
        if (grabbable)
        {
            UpdateGrabSegments();
        }
        // Returns the vector from the socket to its neighbouring point, the direction in which the
        // cable leaves the socket.
        return nodes[Segments - 1] - socket;
    }

    private Vector3 ResolveItemContacts()
    {
        if (!itemHitbox)
        {
            return Vector3.zero;
        }
        // One box around all points, grown by the contact diameter, gives a single overlap query
        // for the whole cable, ignoring triggers.
        var area = new Bounds(nodes[0], Vector3.zero);
        for (int i = 1; i < nodes.Length; i++)
        {
            area.Encapsulate(nodes[i]);
        }
        area.Expand(ItemContactRadius * 2f);
        int count = Physics.OverlapBoxNonAlloc(area.center, area.extents, nearbyItems,
            Quaternion.identity, itemLayers, QueryTriggerInteraction.Ignore);
        if (count == 0)
        {
            return Vector3.zero;
        }
        System.Array.Clear(itemCorrections, 0, itemCorrections.Length);
        Vector3 strongest = Vector3.zero;
        for (int i = 0; i < Segments; i++)
        {
            Vector3 delta = nodes[i + 1] - nodes[i];
            Vector3 center = nodes[i] + delta * 0.5f;
            // A per-segment box rejects distant items before ComputePenetration. The single
            // contact capsule is resized for each segment and tested at the computed pose rather
            // than at its transform.
            var bounds = new Bounds(center, new Vector3(Mathf.Abs(delta.x),
                Mathf.Abs(delta.y), Mathf.Abs(delta.z)));
            bounds.Expand(ItemContactRadius * 2f);
            Quaternion rotation = Quaternion.FromToRotation(Vector3.up, delta);
            itemHitbox.height = delta.magnitude + ItemContactRadius * 2f;
            var push = Vector3.zero;
            for (int j = 0; j < count; j++)
            {
                Collider other = nearbyItems[j];
                // Colliders without an attached rigidbody are skipped.
                if (!other.attachedRigidbody || !bounds.Intersects(other.bounds) ||
                    !Physics.ComputePenetration(itemHitbox, center, rotation, other,
                        other.transform.position, other.transform.rotation,
                        out Vector3 direction, out float distance))
                {
                    continue;
                }
                Vector3 contact = direction * distance;
                if (contact.sqrMagnitude > push.sqrMagnitude)
                {
                    push = contact;
                }
            }
            if (push.sqrMagnitude > strongest.sqrMagnitude)
            {
                strongest = push;
            }
            if (push.sqrMagnitude > itemCorrections[i].sqrMagnitude)
            {
                itemCorrections[i] = push;
            }
            if (push.sqrMagnitude > itemCorrections[i + 1].sqrMagnitude)
            {
                itemCorrections[i + 1] = push;
            }
        }
        // Ends are excluded and each correction is clamped to 0.24. Moving previous by only 0.8 of
        // it turns 0.2 of the push into velocity on the next step.
        for (int i = 1; i < Segments; i++)
        {
            Vector3 correction = Vector3.ClampMagnitude(itemCorrections[i], 0.24f);
            nodes[i] += correction;
            previous[i] += correction * 0.8f;
        }
        // The strongest single penetration vector found on any segment.
        return strongest;
    }

    private void Simulate(Vector3 anchor, Vector3 socket,
                          float segmentLength, float frame, float flex)
    {
        // For a 0.02 s frame, this gives ceil(1.2) = 2 sub-steps of 0.01 s.
        int steps = Mathf.Max(1, Mathf.CeilToInt(frame * 60f));
        float stepDelta = frame / steps;
        // The fraction of velocity kept per sub-step: exp(-2.2 × 0.01) ≈ 0.978.
        float retention = Mathf.Exp(-2.2f * stepDelta);
        // How strongly each sub-step pulls points toward the straight line: 0 at flex 1, and about
        // 0.29 at flex 0 with a 0.01 s step.
        float straightening = 1f - Mathf.Exp(-34f * (1f - flex) * stepDelta);
        // Scaled by flex so a taut cable gets no sag force; it includes a small +x component.
        Vector3 gravity = (Vector3.down * 9.81f + Vector3.right * 0.8f) * flex;

        for (int step = 0; step < steps; step++)
        {
            // Rescales carried velocity when the sub-step length differs from the last one,
            // clamped to 0.5–2.
            float ratio = previousStep > 0f
                ? Mathf.Clamp(stepDelta / previousStep, 0.5f, 2f) : 1f;
            for (int i = 1; i < Segments; i++)
            {
                Vector3 position = nodes[i];
                nodes[i] = position + (position - previous[i]) * (retention * ratio) +
                    gravity * (stepDelta * stepDelta);
                previous[i] = position;
            }
            previousStep = stepDelta;
            for (int pass = 0; pass < SolverPasses; pass++)
            {
                // Alternating the sweep direction keeps corrections from favouring one end.
                bool forward = pass % 2 == 0;
                for (int index = 0; index < Segments; index++)
                {
                    int i = forward ? index : Segments - 1 - index;
                    Vector3 delta = nodes[i + 1] - nodes[i];
                    float length = delta.magnitude;
                    if (length < 0.0001f)
                    {
                        continue;
                    }
                    // Positive when the segment is too long, drawing its points together; a point
                    // beside a fixed end takes the whole correction.
                    Vector3 correction = delta * ((length - segmentLength) / length);
                    if (i > 0)
                    {
                        nodes[i] += correction * (i == Segments - 1 ? 1f : 0.5f);
                    }
                    if (i + 1 < Segments)
                    {
                        nodes[i + 1] -= correction * (i == 0 ? 1f : 0.5f);
                    }
                }
            }
            // After the constraint passes, interior points and their previous positions blend
            // toward the straight line by straightening.
            for (int i = 1; i < Segments; i++)
            {
                Vector3 target = Vector3.Lerp(anchor, socket, i / (float)Segments);
                nodes[i] = Vector3.Lerp(nodes[i], target, straightening);
                previous[i] = Vector3.Lerp(previous[i], target, straightening);
            }
        }
    }
}
