/*
 * Static grab object whose grab is tracked only on this client: base Start is skipped, and the
 * grab link, start and end handlers become local bookkeeping. While its own collider is held in
 * multiplayer, beam activation is sent as an RPC to the local player alone. localBeam remembers
 * that grabber so that only it is deactivated the same way.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ExtractionConfirmationButton;

sealed class PullLampGrip : StaticGrabObject
{
    /// <summary>
    /// Reads the grabber's private physGrabBeamActive field, which tells whether the game's own
    /// beam is on.
    /// </summary>
    private static readonly AccessTools.FieldRef<PhysGrabber, bool> NativeBeamActive =
        AccessTools.FieldRefAccess<PhysGrabber, bool>("physGrabBeamActive");

    private static PhysGrabber? localBeam;

    internal static bool HasNativeBeam(PhysGrabber grabber) => NativeBeamActive(grabber);

    /// <summary>
    /// True only when the grabber holds nothing and has no native beam, and its beam component,
    /// grab point and line renderer all exist; destroyed Unity objects count as missing.
    /// </summary>
    internal static bool CanShowObservedBeam(PhysGrabber grabber) =>
        !grabber.grabbed
        && !HasNativeBeam(grabber)
        && grabber.physGrabBeamComponent
        && grabber.physGrabBeamComponent.PhysGrabPoint
        && grabber.physGrabBeamComponent.lineRenderer;

    internal void LinkLocal(int playerViewId, Vector3 position)
    {
        PhysGrabber? local = PhysGrabber.instance;
        // Only the local grabber whose view ID matches the grabbing player is moved; other calls
        // return untouched.
        if (!local || !local.isLocal || local.photonView.ViewID != playerViewId)
        {
            return;
        }

        local.physGrabPoint.position = position;
        local.localGrabPosition = colliderTransform.InverseTransformPoint(position);
    }

    internal static bool BeginBeam(PhysGrabber grabber)
    {
        Transform? held = grabber.grabbedObjectTransform;
        // In single player, or with nothing held, the game's own activation runs.
        if (!SemiFunc.IsMultiplayer() || !held)
        {
            return true;
        }

        PullLampGrip? grip = held.GetComponentInParent<PullLampGrip>();
        // Only a hold on the grip's collider transform counts; any other transform under the grip
        // keeps the normal path.
        if (!grip || grip.colliderTransform != held)
        {
            return true;
        }

        // Sent once per grabber, so repeated activations while the same grabber holds on don't
        // resend the RPC.
        if (localBeam != grabber)
        {
            localBeam = grabber;
            grabber.photonView.RPC("PhysGrabBeamActivateRPC", PhotonNetwork.LocalPlayer);
        }

        return false;
    }

    internal static bool EndBeam(PhysGrabber grabber)
    {
        // A grabber without a local-only beam deactivates through the game's code.
        if (localBeam != grabber)
        {
            return true;
        }

        // Cleared first so that a later BeginBeam from the same grabber sends activation again.
        localBeam = null;
        grabber.photonView.RPC("PhysGrabBeamDeactivateRPC", PhotonNetwork.LocalPlayer);
        return false;
    }
}

[HarmonyPatch(typeof(StaticGrabObject), nameof(StaticGrabObject.Start))]
static class LocalLampSetupPatch
{
    static bool Prefix(StaticGrabObject __instance) => __instance is not PullLampGrip;
}

[HarmonyPatch(typeof(StaticGrabObject), nameof(StaticGrabObject.GrabLink))]
static class LocalLampLinkPatch
{
    static bool Prefix(StaticGrabObject __instance, int playerPhotonID, Vector3 point)
    {
        if (__instance is not PullLampGrip grip)
        {
            return true;
        }

        grip.LinkLocal(playerPhotonID, point);
        return false;
    }
}

[HarmonyPatch(typeof(StaticGrabObject), nameof(StaticGrabObject.GrabStarted))]
static class LocalLampGrabStartedPatch
{
    static bool Prefix(StaticGrabObject __instance, PhysGrabber player)
    {
        if (__instance is not PullLampGrip grip)
        {
            return true;
        }

        grip.grabbed = true;
        // The check keeps one entry per grabber even if GrabStarted repeats.
        if (!grip.playerGrabbing.Contains(player))
        {
            grip.playerGrabbing.Add(player);
        }

        return false;
    }
}

[HarmonyPatch(typeof(StaticGrabObject), nameof(StaticGrabObject.GrabEnded))]
static class LocalLampGrabEndedPatch
{
    static bool Prefix(StaticGrabObject __instance, PhysGrabber player)
    {
        if (__instance is not PullLampGrip grip)
        {
            return true;
        }

        grip.grabbed = false;
        grip.playerGrabbing.Remove(player);
        return false;
    }
}

[HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.PhysGrabBeamActivate))]
static class LocalLampBeamStartPatch
{
    static bool Prefix(PhysGrabber __instance) => PullLampGrip.BeginBeam(__instance);
}

[HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.PhysGrabBeamDeactivate))]
static class LocalLampBeamEndPatch
{
    static bool Prefix(PhysGrabber __instance) => PullLampGrip.EndBeam(__instance);
}
