/*
 * Bulb on a cable, built as a small rotation-locked rigidbody tied by a soft, limited joint to an
 * anchor above. Create leaves it kinematic and inert; LowerFrom places the glass under the socket
 * and releases it. Step, given the elapsed time, eases the cable length toward its target, then
 * applies either a pull toward a grab target or centering and sway forces. Stop freezes it again.
 */
using UnityEngine;

namespace ExtractionConfirmationButton;

sealed class SuspendedBulb : MonoBehaviour
{
    /// <summary>
    /// Distance from the glass center up to the cable socket; both the joint anchor and Socket use
    /// it.
    /// </summary>
    private const float GlassBelowSocket = 0.22f;
    private const float GlassRadius = 0.085f;
    /// <summary>
    /// Caps the grab pull; at 55 per metre it is reached at about 0.47 m of offset.
    /// </summary>
    private const float MaxGrabAcceleration = 26f;
    private Rigidbody body;
    private SphereCollider glass;
    private ConfigurableJoint tether;
    private Vector3? grabTarget;
    private float targetLength;
    private float stretch;
    private float shaftOpeningY;
    private Vector3 cableAcceleration;
    /// <summary>
    /// Set by any grab, collision or cable push and never cleared, so sway continues after the
    /// first contact.
    /// </summary>
    private bool touched;
    private float swayAngle;

    internal Vector3 Socket => body.transform.position + Vector3.up * GlassBelowSocket;
    internal float Length { get; private set; }

    internal static SuspendedBulb Create(Transform parent)
    {
        GameObject holder = new("Bulb physics");
        holder.transform.SetParent(parent, false);
        SuspendedBulb bulb = holder.AddComponent<SuspendedBulb>();
        bulb.SetUp();
        return bulb;
    }

    private void SetUp()
    {
        body = gameObject.AddComponent<Rigidbody>();
        body.mass = 0.16f;
        body.linearDamping = 0.45f;
        body.sleepThreshold = 0.0002f;
        body.constraints = RigidbodyConstraints.FreezeRotation;
        body.maxDepenetrationVelocity = 1.8f;
        body.isKinematic = true;
        body.detectCollisions = false;

        glass = gameObject.AddComponent<SphereCollider>();
        glass.radius = GlassRadius;

        tether = gameObject.AddComponent<ConfigurableJoint>();
        tether.autoConfigureConnectedAnchor = false;
        tether.anchor = Vector3.up * GlassBelowSocket;
        // Limits on all axes make a slack cable: the bulb moves freely inside the limit, and the
        // spring acts beyond it.
        tether.xMotion = tether.yMotion = tether.zMotion = ConfigurableJointMotion.Limited;
        tether.linearLimitSpring = new SoftJointLimitSpring { spring = 220f, damper = 4f };
    }

    internal void LowerFrom(Vector3 socket, Vector3 anchor, float openingY)
    {
        Stop();
        shaftOpeningY = openingY;
        Vector3 glassCenter = socket - Vector3.up * GlassBelowSocket;
        body.transform.SetPositionAndRotation(glassCenter, Quaternion.identity);
        body.position = glassCenter;
        body.rotation = Quaternion.identity;
        tether.connectedAnchor = anchor;
        targetLength = Vector3.Distance(anchor, socket);
        SetLength(targetLength);
        body.isKinematic = false;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.linearVelocity = Vector3.zero;
        // Collisions start now only if the whole glass is already below the opening; otherwise
        // Step turns them on later.
        body.detectCollisions = glassCenter.y + GlassRadius < shaftOpeningY;
    }

    internal void PayOut(float length) => targetLength = length;

    internal void SetGrab(Vector3? socket, float extraLength = 0f)
    {
        grabTarget = socket;
        stretch = extraLength;
        touched |= socket.HasValue;
    }

    private void OnCollisionEnter(Collision _) => touched = true;

    internal void SetCableContact(Vector3 push)
    {
        touched |= push.sqrMagnitude > 0.000001f;
        // Only the horizontal part counts, scaled by 7 and capped at 1.4: a push of 0.3 gives 2.1,
        // clipped to 1.4.
        cableAcceleration = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(push, Vector3.up) * 7f, 1.4f);
    }

    internal void Step(float step)
    {
        if (body.isKinematic) return;
        if (!body.detectCollisions && body.position.y + GlassRadius < shaftOpeningY)
        {
            body.detectCollisions = true;
        }

        // Length moves at most 8 per second toward the paid-out length plus grab stretch, so a
        // 0.0125 s step changes it by 0.1 m.
        SetLength(Mathf.MoveTowards(Length, targetLength + stretch, 8f * step));
        if (grabTarget is { } socket)
        {
            Vector3 glassCenter = body.position + Vector3.up * GlassBelowSocket;
            // Offset is measured from the socket point above the glass: 55 per metre minus 8 per
            // unit of velocity, so a 0.2 m offset at rest gives 11.
            Vector3 pull = (socket - glassCenter) * 55f - body.linearVelocity * 8f;
            body.AddForce(Vector3.ClampMagnitude(pull, MaxGrabAcceleration), ForceMode.Acceleration);
            return;
        }

        Vector3 swing = Vector3.ProjectOnPlane(body.position - tether.connectedAnchor, Vector3.up);
        Vector3 swingSpeed = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        // Pulls the bulb back under the anchor with damping, capped at 1.8.
        Vector3 centering = Vector3.ClampMagnitude(-0.75f * swing - 0.45f * swingSpeed, 1.8f);
        Vector3 collisionSway = Vector3.zero;
        if (touched)
        {
            // Phase advances 0.65 rad per second and wraps at 2π, tracing an ellipse of 0.095 by
            // about 0.062.
            swayAngle = Mathf.Repeat(swayAngle + step * 0.65f, Mathf.PI * 2f);
            collisionSway = new Vector3(Mathf.Sin(swayAngle), 0f, Mathf.Cos(swayAngle) * 0.65f) * 0.095f;
        }
        body.AddForce(centering + collisionSway + cableAcceleration, ForceMode.Acceleration);
    }

    internal bool IsCollider(Collider collider) => collider == glass;

    internal void Stop()
    {
        SetGrab(null);
        cableAcceleration = Vector3.zero;
        body.detectCollisions = false;
        body.interpolation = RigidbodyInterpolation.None;
        body.collisionDetectionMode = CollisionDetectionMode.Discrete;
        body.isKinematic = true;
    }

    private void SetLength(float length)
    {
        // An unchanged length skips rebuilding the limit and waking the body.
        if (Length == length) return;
        Length = length;
        tether.linearLimit = new SoftJointLimit
        {
            limit = length,
            contactDistance = 0.025f
        };
        // A new limit wakes the body, so it reacts even if it had gone to sleep.
        if (!body.isKinematic) body.WakeUp();
    }
}
