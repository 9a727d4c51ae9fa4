/*
 * Harmony hooks that hand three game methods to PullBulb: its install after ExtractionPoint.Start,
 * a gate on StateSet, and the grabber's RayCheck with its ref grab flag and private mask.
 */
using HarmonyLib;
using UnityEngine;

namespace ExtractionConfirmationButton;

[HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.Start))]
static class PullBulbInstallPatch
{
    static void Postfix(ExtractionPoint __instance) => PullBulb.Install(__instance);
}

[HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.StateSet))]
static class WaitForPullPatch
{
    /// <summary>
    /// Only a change to Success waits; returning false makes Harmony skip StateSet.
    /// </summary>
    static bool Prefix(ExtractionPoint __instance, ExtractionPoint.State newState) =>
        newState != ExtractionPoint.State.Success ||
        PullBulb.AllowSuccess(__instance);
}

[HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.RayCheck))]
static class PullGrabPatch
{
    static bool Prefix(PhysGrabber __instance, ref bool _grab, LayerMask ___mask) =>
        PullBulb.CheckGrab(__instance, ref _grab, ___mask);
}
