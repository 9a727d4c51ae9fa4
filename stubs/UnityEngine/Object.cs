/*
 * Stand-in for the Unity engine's object model: objects that test false once destroyed, game
 * objects with components and activation, behaviours with their enabled flag, and transforms with
 * a parent, children and local and world placement. Engine.cs sends the messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;
    private string objectName = "";

    public virtual string name { get => objectName; set => objectName = value; }

    private static bool IsNull(Object value) => value is null || value.destroyed;
    public static implicit operator bool(Object value) => !IsNull(value);
    public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object value ? this == value : other is null && IsNull(this);
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Takes effect at the end of the current frame.
    /// </summary>
    public static void Destroy(Object value) => Engine.QueueDestroy(value);

    /// <summary>
    /// Keeps the object's root when a run unloads the previous level.
    /// </summary>
    public static void DontDestroyOnLoad(Object value)
    {
        var gameObject = value as GameObject ?? (value as Component)?.gameObject;
        if (gameObject) gameObject.transform.root.gameObject.persistent = true;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool persistent;
    /// <summary>
    /// Whether the behaviours last saw this object active, so activation sends each change once.
    /// </summary>
    internal bool activeSeen;

    public int layer { get; set; }
    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && !destroyed && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        transform.gameObject = this;
        this.components.Add(transform);
        activeSeen = true;
        Engine.gameObjects.Add(this);
        foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
    }

    public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        if (component is MonoBehaviour behaviour && activeInHierarchy)
        {
            behaviour.Awaken();
            if (behaviour.enabled && !behaviour.destroyed) Engine.Send(behaviour, "OnEnable");
        }
        return component;
    }

    public void SetActive(bool value)
    {
        if (activeSelf == value) return;
        activeSelf = value;
        Engine.RefreshActivation(this);
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

    /// <summary>
    /// Walks this object and every parent whatever their activity, unlike Unity, whose
    /// GetComponentInParent without includeInactive returns only components on active objects;
    /// Collider.attachedRigidbody goes through this walk.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (var current = transform; current; current = current.parent)
        {
            var found = current.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(transform, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(Transform current, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !current.gameObject.activeInHierarchy) return;
        found.AddRange(current.gameObject.components.OfType<T>());
        foreach (var child in current.children) Collect(child, includeInactive, found);
    }
}

public class Behaviour : Component
{
    private bool isEnabled = true;

    public bool enabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value) return;
            isEnabled = value;
            if (this is MonoBehaviour behaviour && behaviour.awoken && gameObject.activeInHierarchy)
                Engine.Send(behaviour, value ? "OnEnable" : "OnDisable");
        }
    }

    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started;

    internal void Awaken()
    {
        if (awoken) return;
        awoken = true;
        Engine.Send(this, "Awake");
    }
}

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    private Transform parentTransform;

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent => parentTransform;

    public Transform root => parent ? parent.root : this;

    public Vector3 position
    {
        get => parent ? parent.TransformPoint(localPosition) : localPosition;
        set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
    }

    public Quaternion rotation
    {
        get => parent ? parent.rotation * localRotation : localRotation;
        set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
    }

    public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

    public Vector3 forward => rotation * Vector3.forward;

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays)
        {
            Vector3 parentScale = newParent ? newParent.lossyScale : Vector3.one;
            localScale = new(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            position = worldPosition;
            rotation = worldRotation;
        }
        Engine.RefreshActivation(gameObject);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Vector3 TransformPoint(Vector3 point)
    {
        Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parent ? parent.TransformPoint(local) : local;
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 local = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(point) : point) - localPosition);
        return new(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
    }

    /// <summary>
    /// Follows a slash-separated path of child names.
    /// </summary>
    public Transform Find(string path)
    {
        Transform current = this;
        foreach (string part in path.Split('/'))
        {
            current = current.children.FirstOrDefault(child => child.name == part);
            if (current is null) return null;
        }
        return current;
    }
}

/// <summary>
/// Layout values are kept as data; nothing is laid out.
/// </summary>
public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; }
    public Vector2 offsetMin { get; set; }
    public Vector2 offsetMax { get; set; }
}
