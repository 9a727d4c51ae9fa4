/*
 * Stand-in for the Unity engine's physics, kept plain: rigidbodies stepped in the fixed step under
 * gravity, forces and damping; a configurable joint that is free inside its linear limit and
 * pulled back by its spring and damper beyond it; box, sphere and capsule colliders with bounds,
 * ray tests and closest points; scene ray casts and box overlaps by layer mask; and the
 * penetration of a capsule into a sphere or a box. Bodies do not collide with one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
[Flags] public enum RigidbodyConstraints { None = 0, FreezePosition = 14, FreezeRotation = 112 }
public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }
public enum RigidbodyInterpolation { None, Interpolate }
public enum ConfigurableJointMotion { Locked, Limited, Free }

public sealed class Collision { }

public struct LayerMask
{
    /// <summary>
    /// Unity's built-in layers also name 1 TransparentFX, 4 Water and 5 UI; NameToLayer gives -1
    /// for those names here, and GetMask leaves them out.
    /// </summary>
    private static readonly string[] Names = { "Default", "", "Ignore Raycast", "", "", "", "", "", "PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart" };

    public int value;

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new() { value = value };

    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);

    public static int GetMask(params string[] layerNames) =>
        layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
}

public struct RaycastHit
{
    public Vector3 point { get; internal set; }
    public float distance { get; internal set; }
    public Collider collider { get; internal set; }
}

public sealed class Rigidbody : Component
{
    private Vector3 acceleration, velocityChange;

    public float mass { get; set; } = 1f;
    public float linearDamping { get; set; }
    public float sleepThreshold { get; set; }
    public float maxDepenetrationVelocity { get; set; }
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }
    public bool detectCollisions { get; set; } = true;
    public RigidbodyConstraints constraints { get; set; }
    public CollisionDetectionMode collisionDetectionMode { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
    public Vector3 linearVelocity { get; set; }
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    /// <summary>
    /// Bodies never sleep here.
    /// </summary>
    public void WakeUp() { }

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        switch (mode)
        {
            case ForceMode.Force: acceleration += force / mass; break;
            case ForceMode.Acceleration: acceleration += force; break;
            case ForceMode.Impulse: velocityChange += force / mass; break;
            case ForceMode.VelocityChange: velocityChange += force; break;
        }
    }

    /// <summary>
    /// Semi-implicit Euler: velocity first, then position; rotation stays as it is.
    /// </summary>
    internal void Step(float step)
    {
        // Constraints, interpolation and collisionDetectionMode are never read, so FreezePosition
        // does not hold a body still here as it does in Unity.
        if (!isKinematic)
        {
            Vector3 total = acceleration + (useGravity ? Physics.gravity : Vector3.zero);
            foreach (var joint in gameObject.components.OfType<ConfigurableJoint>()) total += joint.Pull(this) / mass;
            linearVelocity = (linearVelocity + total * step + velocityChange) * (1f / (1f + linearDamping * step));
            position += linearVelocity * step;
        }
        acceleration = velocityChange = Vector3.zero;
    }
}

public struct SoftJointLimit
{
    public float limit { get; set; }
    public float contactDistance { get; set; }
}

public struct SoftJointLimitSpring
{
    public float spring { get; set; }
    public float damper { get; set; }
}

/// <summary>
/// Jointed to the world: connectedAnchor is a world point, anchor a point of this body. Only
/// Limited linear motion on all three axes is simulated.
/// </summary>
public sealed class ConfigurableJoint : Component
{
    /// <summary>
    /// Only stored: connectedAnchor is never filled in from the anchor here, whereas Unity, with
    /// this flag on, sets it to match where the anchor currently is.
    /// </summary>
    public bool autoConfigureConnectedAnchor { get; set; } = true;
    public Vector3 anchor { get; set; }
    public Vector3 connectedAnchor { get; set; }
    public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
    public SoftJointLimit linearLimit { get; set; }
    public SoftJointLimitSpring linearLimitSpring { get; set; }

    internal Vector3 Pull(Rigidbody body)
    {
        if (xMotion != ConfigurableJointMotion.Limited || yMotion != ConfigurableJointMotion.Limited || zMotion != ConfigurableJointMotion.Limited) return Vector3.zero;
        Vector3 offset = transform.TransformPoint(anchor) - connectedAnchor;
        float distance = offset.magnitude;
        if (distance <= linearLimit.limit || distance < 1e-6f) return Vector3.zero;
        Vector3 direction = offset / distance;
        // A spring of zero gives no pull here, so the body passes the limit freely, whereas in
        // Unity a zero spring makes the limit hard; contactDistance is never read.
        return direction * (-linearLimitSpring.spring * (distance - linearLimit.limit) - linearLimitSpring.damper * Vector3.Dot(body.linearVelocity, direction));
    }
}

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    /// <summary>
    /// Computed even when the collider is disabled or its object inactive, where Unity returns an
    /// empty bounding box.
    /// </summary>
    public Bounds bounds => Shape(transform.position, transform.rotation).Bounds();

    /// <summary>
    /// Tests this collider alone, trigger or not; a disabled or inactive one is never hit, nor is
    /// one that holds the ray's origin.
    /// </summary>
    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        if (!enabled || !gameObject.activeInHierarchy) return false;
        float distance = Shape(transform.position, transform.rotation).Raycast(ray);
        if (distance < 0f || distance > maxDistance) return false;
        hitInfo = new RaycastHit { point = ray.GetPoint(distance), distance = distance, collider = this };
        return true;
    }

    public Vector3 ClosestPoint(Vector3 position) => Shape(transform.position, transform.rotation).Closest(position);

    internal abstract Geometry Shape(Vector3 position, Quaternion rotation);

    /// <summary>
    /// The largest absolute scale axis, which sizes round shapes.
    /// </summary>
    protected float RoundScale()
    {
        Vector3 scale = transform.lossyScale;
        return Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
    }
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override Geometry Shape(Vector3 position, Quaternion rotation)
    {
        Vector3 scale = transform.lossyScale;
        Vector3 half = Vector3.Scale(size * 0.5f, new(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z)));
        return new Geometry(Geometry.Kind.Box, position + rotation * Vector3.Scale(center, scale), rotation, half, 0f);
    }
}

public sealed class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    internal override Geometry Shape(Vector3 position, Quaternion rotation) =>
        new(Geometry.Kind.Sphere, position + rotation * Vector3.Scale(center, transform.lossyScale), rotation, Vector3.zero, radius * RoundScale());
}

/// <summary>
/// Upright along its local y axis.
/// </summary>
public sealed class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;

    internal override Geometry Shape(Vector3 position, Quaternion rotation)
    {
        // Scales the radius by the largest of all three scale axes, whereas Unity's upright
        // capsule takes only the x and z scales for its radius.
        float round = radius * RoundScale();
        float half = Math.Max(0f, height * Math.Abs(transform.lossyScale.y) * 0.5f - round);
        return new(Geometry.Kind.Capsule, position + rotation * Vector3.Scale(center, transform.lossyScale), rotation, new(0f, half, 0f), round);
    }
}

/// <summary>
/// One collider's shape in world space: a box with half extents, a sphere, or a capsule whose
/// segment runs half.y along its rotated y axis each way.
/// </summary>
internal readonly struct Geometry
{
    internal enum Kind { Box, Sphere, Capsule }

    internal readonly Kind kind;
    internal readonly Vector3 center, half;
    internal readonly Quaternion rotation;
    internal readonly float radius;

    internal Geometry(Kind kind, Vector3 center, Quaternion rotation, Vector3 half, float radius)
    {
        this.kind = kind; this.center = center; this.rotation = rotation; this.half = half; this.radius = radius;
    }

    internal Vector3 Axis => rotation * Vector3.up * half.y;

    internal Bounds Bounds()
    {
        if (kind == Kind.Sphere) return new Bounds(center, Vector3.one * (radius * 2f));
        if (kind == Kind.Capsule)
        {
            Vector3 axis = Axis;
            var bounds = new Bounds(center, new Vector3(Math.Abs(axis.x), Math.Abs(axis.y), Math.Abs(axis.z)) * 2f);
            bounds.Expand(radius * 2f);
            return bounds;
        }
        var box = new Bounds(center, Vector3.zero);
        for (int corner = 0; corner < 8; corner++)
            box.Encapsulate(center + rotation * new Vector3((corner & 1) == 0 ? -half.x : half.x, (corner & 2) == 0 ? -half.y : half.y, (corner & 4) == 0 ? -half.z : half.z));
        return box;
    }

    internal Vector3 Closest(Vector3 point)
    {
        switch (kind)
        {
            case Kind.Box:
                Vector3 local = Quaternion.Inverse(rotation) * (point - center);
                local = new(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
                return center + rotation * local;
            default:
                Vector3 core = kind == Kind.Sphere ? center : ClosestOnSegment(point);
                Vector3 offset = point - core;
                return offset.magnitude <= radius ? point : core + offset.normalized * radius;
        }
    }

    internal Vector3 ClosestOnSegment(Vector3 point)
    {
        Vector3 axis = Axis;
        float length = axis.sqrMagnitude;
        if (length < 1e-12f) return center;
        float t = Mathf.Clamp(Vector3.Dot(point - center, axis) / length, -1f, 1f);
        return center + axis * t;
    }

    /// <summary>
    /// Distance along the ray to the surface, or -1 when it misses or starts inside.
    /// </summary>
    internal float Raycast(Ray ray)
    {
        switch (kind)
        {
            case Kind.Box:
                var inverse = Quaternion.Inverse(rotation);
                var local = new Ray(inverse * (ray.origin - center), inverse * ray.direction);
                return new Bounds(Vector3.zero, half * 2f).IntersectRay(local, out float enter) && enter >= 0f ? enter : -1f;
            case Kind.Sphere:
                return SphereRaycast(ray, center, radius);
            default:
                if ((ClosestOnSegment(ray.origin) - ray.origin).sqrMagnitude < radius * radius) return -1f;
                Vector3 axis = Axis;
                if (axis.sqrMagnitude < 1e-12f) return SphereRaycast(ray, center, radius);
                // The side of the cylinder first; the caps are spheres at the segment's ends.
                Vector3 start = center - axis, along = axis * 2f, fromStart = ray.origin - start;
                float alongSquared = Vector3.Dot(along, along), alongDirection = Vector3.Dot(along, ray.direction);
                float alongOrigin = Vector3.Dot(along, fromStart);
                float a = alongSquared - alongDirection * alongDirection;
                float b = alongSquared * Vector3.Dot(ray.direction, fromStart) - alongOrigin * alongDirection;
                float c = alongSquared * Vector3.Dot(fromStart, fromStart) - alongOrigin * alongOrigin - radius * radius * alongSquared;
                if (a > 1e-9f && b * b - a * c >= 0f)
                {
                    float t = (-b - MathF.Sqrt(b * b - a * c)) / a;
                    float y = alongOrigin + t * alongDirection;
                    if (t >= 0f && y > 0f && y < alongSquared) return t;
                }
                float first = SphereRaycast(ray, start, radius), second = SphereRaycast(ray, start + along, radius);
                return first < 0f ? second : second < 0f ? first : Math.Min(first, second);
        }
    }

    private static float SphereRaycast(Ray ray, Vector3 center, float radius)
    {
        Vector3 offset = ray.origin - center;
        float b = Vector3.Dot(offset, ray.direction), c = offset.sqrMagnitude - radius * radius;
        if (c < 0f) return -1f;
        float h = b * b - c;
        return h < 0f ? -1f : -b - MathF.Sqrt(h) >= 0f ? -b - MathF.Sqrt(h) : -1f;
    }
}

public static class Physics
{
    /// <summary>
    /// Read-only and internal here; Unity's Physics.gravity is a public setting with this same
    /// default.
    /// </summary>
    internal static readonly Vector3 gravity = new(0f, -9.81f, 0f);

    internal static void Step(float step)
    {
        foreach (var body in Engine.All<Rigidbody>()) if (body.gameObject.activeInHierarchy) body.Step(step);
    }

    private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers) =>
        Engine.All<Collider>().Where(collider => collider.enabled && collider.gameObject.activeInHierarchy &&
            (layerMask & 1 << collider.gameObject.layer) != 0 && (!collider.isTrigger || triggers != QueryTriggerInteraction.Ignore));

    private static IEnumerable<RaycastHit> Hits(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
    {
        foreach (var collider in Candidates(layerMask, triggers))
            if (collider.Raycast(ray, out var hit, maxDistance)) yield return hit;
    }

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = Hits(ray, maxDistance, layerMask, queryTriggerInteraction).OrderBy(hit => hit.distance).FirstOrDefault();
        return hitInfo.collider;
    }

    public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        int count = 0;
        foreach (var hit in Hits(ray, maxDistance, layerMask, queryTriggerInteraction).Take(results.Length)) results[count++] = hit;
        return count;
    }

    /// <summary>
    /// Compares axis-aligned bounds: the box's around its rotation and each collider's.
    /// </summary>
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var area = new Geometry(Geometry.Kind.Box, center, orientation, halfExtents, 0f).Bounds();
        int count = 0;
        foreach (var collider in Candidates(mask, queryTriggerInteraction).Where(collider => collider.bounds.Intersects(area)).Take(results.Length)) results[count++] = collider;
        return count;
    }

    /// <summary>
    /// The first collider must be a capsule and the second a sphere or a box; direction is where
    /// the capsule moves to leave the other by distance.
    /// </summary>
    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
    {
        direction = Vector3.zero;
        distance = 0f;
        var capsule = colliderA.Shape(positionA, rotationA);
        var other = colliderB.Shape(positionB, rotationB);
        // Any other pair returns false here with zero outputs, whereas Unity computes the
        // penetration for other primitive pairs too.
        if (capsule.kind != Geometry.Kind.Capsule || other.kind == Geometry.Kind.Capsule) return false;
        // The gap from the segment to a convex shape is convex along it, so a ternary search
        // finds the segment point nearest the other shape.
        Vector3 axis = capsule.Axis;
        Vector3 Point(float t) => capsule.center + axis * t;
        float Gap(float t) => other.kind == Geometry.Kind.Sphere
            ? (Point(t) - other.center).magnitude - other.radius : (Point(t) - other.Closest(Point(t))).magnitude;
        float low = -1f, high = 1f;
        for (int i = 0; i < 40; i++)
        {
            float first = low + (high - low) / 3f, second = high - (high - low) / 3f;
            if (Gap(first) <= Gap(second)) high = second; else low = first;
        }
        Vector3 nearest = Point((low + high) * 0.5f);
        Vector3 away = other.kind == Geometry.Kind.Sphere ? nearest - other.center : nearest - other.Closest(nearest);
        if (other.kind == Geometry.Kind.Sphere || away.sqrMagnitude > 1e-12f)
        {
            float gap = Gap((low + high) * 0.5f);
            if (gap >= capsule.radius) return false;
            direction = away.sqrMagnitude > 1e-12f ? away.normalized : Vector3.up;
            distance = capsule.radius - gap;
            return true;
        }
        // The segment enters the box: leave through the nearest face.
        Vector3 local = Quaternion.Inverse(other.rotation) * (nearest - other.center);
        int best = 0;
        float depth = float.MaxValue;
        for (int face = 0; face < 3; face++)
        {
            float inside = Bounds.Axis(other.half, face) - Math.Abs(Bounds.Axis(local, face));
            if (inside < depth) { depth = inside; best = face; }
        }
        float sign = Bounds.Axis(local, best) < 0f ? -1f : 1f;
        direction = other.rotation * new Vector3(best == 0 ? sign : 0f, best == 1 ? sign : 0f, best == 2 ? sign : 0f);
        distance = depth + capsule.radius;
        return true;
    }
}
