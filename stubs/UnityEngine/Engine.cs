/*
 * Stand-in for the Unity engine's player loop, with Time, Debug, Application and Resources.
 * Engine.Frame runs one frame of a given length: fixed steps (FixedUpdate, then physics), Start for
 * new behaviours, Update, LateUpdate, and the destruction of what Destroy was given. Messages are
 * found by name on each behaviour's class and its bases, as the engine does. Engine.Reset empties
 * the world so that tests can follow one another in one process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class Engine
{
    internal static readonly List<GameObject> gameObjects = new();
    private static readonly List<Object> pendingDestroy = new();
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    private static float fixedBacklog;

    public static void Frame(float deltaTime)
    {
        Time.frameCount++;
        Time.time += deltaTime;
        Time.unscaledTime += deltaTime;
        fixedBacklog += deltaTime;
        Time.deltaTime = Time.fixedDeltaTime;
        while (fixedBacklog >= Time.fixedDeltaTime - 1e-6f)
        {
            fixedBacklog -= Time.fixedDeltaTime;
            Run("FixedUpdate");
            Physics.Step(Time.fixedDeltaTime);
        }
        Time.deltaTime = deltaTime;
        Run("Update");
        Run("LateUpdate");
        while (pendingDestroy.Count > 0)
        {
            var next = pendingDestroy[0];
            pendingDestroy.RemoveAt(0);
            DestroyNow(next);
        }
    }

    /// <summary>
    /// Destroys every object, persistent ones included, and resets time and the other stand-ins'
    /// shared state.
    /// </summary>
    public static void Reset()
    {
        foreach (var gameObject in gameObjects.Where(item => !item.transform.parent).ToList()) DestroyNow(gameObject);
        pendingDestroy.Clear();
        Time.frameCount = 0;
        Time.time = Time.unscaledTime = Time.deltaTime = fixedBacklog = 0f;
        Resources.registered.Clear();
        BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
        Photon.Pun.PhotonNetwork.Reset();
        SemiFunc.Reset();
    }

    /// <summary>
    /// Destroys at once every root object that DontDestroyOnLoad did not mark.
    /// </summary>
    internal static void UnloadLevel()
    {
        foreach (var gameObject in gameObjects.Where(item => !item.transform.parent && !item.persistent).ToList()) DestroyNow(gameObject);
    }

    internal static IEnumerable<T> All<T>() where T : Component =>
        gameObjects.ToList().SelectMany(item => item.components.OfType<T>().ToList()).Where(item => item);

    private static void Run(string message)
    {
        foreach (var behaviour in All<MonoBehaviour>())
        {
            if (!behaviour || !behaviour.isActiveAndEnabled) continue;
            if (!behaviour.started)
            {
                behaviour.started = true;
                Send(behaviour, "Start");
                if (!behaviour || !behaviour.isActiveAndEnabled) continue;
            }
            Send(behaviour, message);
        }
    }

    internal static void Send(MonoBehaviour behaviour, string message)
    {
        var type = behaviour.GetType();
        if (!messages.TryGetValue((type, message), out var method))
        {
            for (var current = type; method == null && current != typeof(MonoBehaviour); current = current.BaseType)
                method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, message)] = method;
        }
        try { method?.Invoke(behaviour, null); }
        catch (TargetInvocationException error) { Debug.LogError($"{message} of {behaviour.name} failed: {error.InnerException}"); }
    }

    /// <summary>
    /// Sends Awake, OnEnable or OnDisable to the behaviours of each object whose activity changed.
    /// </summary>
    internal static void RefreshActivation(GameObject gameObject)
    {
        bool active = gameObject.activeInHierarchy;
        if (active == gameObject.activeSeen) return;
        gameObject.activeSeen = active;
        foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().ToList())
        {
            if (active)
            {
                behaviour.Awaken();
                if (behaviour.enabled && behaviour) Send(behaviour, "OnEnable");
            }
            else if (behaviour.awoken && behaviour.enabled) Send(behaviour, "OnDisable");
        }
        foreach (var child in gameObject.transform.children.ToList()) RefreshActivation(child.gameObject);
    }

    internal static void QueueDestroy(Object value)
    {
        if (value && !pendingDestroy.Contains(value)) pendingDestroy.Add(value);
    }

    private static void DestroyNow(Object value)
    {
        if (!value) return;
        if (value is Component component and not Transform) DestroyComponent(component);
        else if ((value as GameObject ?? (value as Transform)?.gameObject) is { } gameObject)
        {
            foreach (var part in gameObject.components.Where(part => part is not Transform).ToList()) DestroyComponent(part);
            foreach (var child in gameObject.transform.children.ToList()) DestroyNow(child.gameObject);
            gameObject.transform.SetParent(null, false);
            gameObject.transform.destroyed = gameObject.destroyed = true;
            gameObjects.Remove(gameObject);
        }
        else value.destroyed = true;
    }

    private static void DestroyComponent(Component component)
    {
        if (component is MonoBehaviour behaviour && behaviour.awoken)
        {
            if (behaviour.enabled && component.gameObject.activeInHierarchy) Send(behaviour, "OnDisable");
            Send(behaviour, "OnDestroy");
        }
        component.destroyed = true;
        component.gameObject.components.Remove(component);
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float fixedDeltaTime { get; } = 0.02f;
    public static int frameCount { get; internal set; }
}

public static class Debug
{
    public static void LogError(object message) => Console.WriteLine($"Error: {message}");
}

public static class Application
{
    /// <summary>
    /// Prints the address; this stand-in opens nothing.
    /// </summary>
    public static void OpenURL(string url) => Console.WriteLine($"Opening URL: {url}");
}

public static class Resources
{
    internal static readonly Dictionary<string, Object> registered = new();

    /// <summary>
    /// Stand-in only: what the host game ships under a resource path, kept through level loads.
    /// </summary>
    public static void Register(string path, Object value)
    {
        registered[path] = value;
        Object.DontDestroyOnLoad(value);
    }

    public static T Load<T>(string path) where T : Object =>
        registered.TryGetValue(path, out var value) ? value as T : null;
}
