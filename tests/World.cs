using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using ExtractionConfirmationButton;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExtractionConfirmationButton.Tests;

/// <summary>
/// The host's part for the tests: a fresh world with the plugin loaded by the chainloader, frames,
/// and the player's aim and grab.
/// </summary>
internal static class World
{
    internal const float Frame = 1f / 60f;
    internal static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> State =
        AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");

    /// <summary>
    /// Returns what the world writes to the console from here on.
    /// </summary>
    internal static StringWriter Boot(string config = null, bool controlPlugin = false)
    {
        Engine.Reset();
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        if (config != null) File.WriteAllText(ConfigFile, config);
        if (controlPlugin) Chainloader.PluginInfos["telvoza.modcontrol"] = new PluginInfo { Metadata = new BepInPlugin("telvoza.modcontrol", "Mod Control", "1.0.0") };
        var log = new StringWriter();
        Console.SetOut(log);
        Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        return log;
    }

    internal static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg");

    internal static void Run(float seconds, Action everyFrame = null)
    {
        for (float time = 0f; time < seconds; time += Frame)
        {
            everyFrame?.Invoke();
            Engine.Frame(Frame);
        }
    }

    /// <summary>
    /// Starts a solo run whose point holds the haul against its goal of 1000 and is set Active,
    /// and runs until the bulb has hung still for a while.
    /// </summary>
    internal static ExtractionPoint Hang(int haul = 1200)
    {
        Level.Start();
        return Activate(haul);
    }

    internal static ExtractionPoint Activate(int haul)
    {
        Level.Point.HaulSet(haul);
        Level.Point.StateSet(ExtractionPoint.State.Active);
        Run(2.5f);
        return Level.Point;
    }

    internal static Transform Part(string name) => Array.Find(Level.Point.GetComponentsInChildren<Transform>(true), part => part.name == name);
    internal static BoxCollider LampArea => Part("Bulb grab area")?.GetComponent<BoxCollider>();
    internal static Transform Eye => PhysGrabber.instance.playerAvatar.localCamera.GetOverrideTransform();

    internal static void Aim(Vector3 target) => Eye.rotation = Quaternion.LookRotation(target - Eye.position);

    /// <summary>
    /// Aims at the target and holds grab; once something is held, the aim sinks a centimetre a
    /// frame for the given time, then grab is let go when asked.
    /// </summary>
    internal static void Tug(Vector3 target, float seconds = 1.5f, bool letGo = true)
    {
        Aim(target);
        SemiFunc.InputHoldSet(InputKey.Grab, true);
        Run(seconds, () =>
        {
            if (PhysGrabber.instance.grabbed) target.y -= 0.01f;
            Aim(target);
        });
        if (letGo) SemiFunc.InputHoldSet(InputKey.Grab, false);
    }
}
