/*
 * The host's part, as the game and the mod loader would play it: boots the chainloader on the
 * plugin, opens the lobby and clicks its link button, then plays two solo runs in which the player
 * pulls the extraction point's bulb, first with the haul goal met and then short of it.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

const float Frame = 1f / 60f;
var pointState = AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "extraction-pull-bulb-example");
Chainloader.LoadPlugins(typeof(ExtractionConfirmationButton.Plugin).Assembly);
for (int i = 0; i < 3; i++) Engine.Frame(Frame);

var lobby = MenuManager.Create().PageOpen(MenuPageIndex.Lobby);
var link = lobby.GetComponentInChildren<Button>();
Console.WriteLine($"Lobby link button: {link.GetComponentInChildren<TextMeshProUGUI>().text}");
link.onClick.Invoke();

Pull(haul: 1200);
Pull(haul: 400);

// Starts a run whose point holds the given haul against a goal of 1000, waits for the bulb to
// hang, then grabs it and looks down until the point has answered the pull.
void Pull(int haul)
{
    Console.WriteLine($"Run with a haul of {haul} against a goal of 1000:");
    SemiFunc.MenuActionSingleplayerGame("Example save");
    var point = Level.Point;
    point.HaulSet(haul);
    point.StateSet(ExtractionPoint.State.Active);
    BoxCollider bulb = null;
    while (!bulb || !bulb.enabled)
    {
        Engine.Frame(Frame);
        bulb = Array.Find(point.GetComponentsInChildren<BoxCollider>(), part => part.name == "Bulb grab area");
    }
    for (int i = 0; i < 60; i++) Engine.Frame(Frame);
    Console.WriteLine($"  the lamp hangs at {bulb.transform.parent.position}");

    var eye = PhysGrabber.instance.playerAvatar.localCamera.GetOverrideTransform();
    var aim = bulb.bounds.center;
    string shown = "";
    bool failed = false;
    for (int i = 0; i < 600 && !(pointState(point) == ExtractionPoint.State.Success || failed && pointState(point) == ExtractionPoint.State.Active); i++)
    {
        // Aims for a frame, then holds grab and looks lower a centimetre a frame while holding.
        SemiFunc.InputHoldSet(InputKey.Grab, i > 0);
        if (PhysGrabber.instance.grabbed) aim.y -= 0.01f;
        eye.rotation = Quaternion.LookRotation(aim - eye.position);
        Engine.Frame(Frame);
        failed |= pointState(point) == ExtractionPoint.State.Fail;
        string now = $"  point {pointState(point)}, item info \"{ItemInfoUI.instance.text}\"";
        if (now != shown) Console.WriteLine(shown = now);
    }
    SemiFunc.InputHoldSet(InputKey.Grab, false);
}
