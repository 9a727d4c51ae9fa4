/*
 * Drives the pull bulb on an active extraction point through simulated input. World.Hang starts a
 * level, sets the haul and lets the bulb settle, and World.Tug aims and holds grab while the aim
 * sinks once something is held. Results are read from the point's private currentState, the bulb
 * light's colour, the grab areas' enabled flags and the grabber's held state.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ExtractionConfirmationButton.Tests;

public class PullTests
{
    [Fact]
    public void WithTheGoalMetAFullTugExtractsAndReelsTheBulbUp()
    {
        World.Boot();
        var point = World.Hang();
        var lamp = World.Part("Bulb and socket");
        World.Aim(World.LampArea.bounds.center);
        World.Run(World.Frame);
        // One frame aimed at the lamp area should already show the game's grab aim state and the
        // tug prompt.
        Assert.Equal(global::Aim.State.Grab, global::Aim.instance.state);
        Assert.Equal("Grab and tug down or back", ItemInfoUI.instance.text);

        // Grab input stays held, yet the next assertion expects nothing grabbed, because the pull
        // itself must drop the hold.
        World.Tug(World.LampArea.bounds.center, 0.5f, letGo: false);
        Assert.False(PhysGrabber.instance.grabbed);
        Assert.Equal(ExtractionPoint.State.Haul, World.State(point));
        Assert.True(lamp.GetComponent<Light>().color.g > 0.95f);
        float highest = 0f;
        // The bulb's height is sampled every frame, and its peak above 12 shows it was reeled up.
        World.Run(2f, () => highest = Mathf.Max(highest, lamp.position.y));
        Assert.Equal(ExtractionPoint.State.Success, World.State(point));
        Assert.True(highest > 12f);
    }

    [Fact]
    public void ShortOfTheGoalTheTugFailsAndTheBulbHangsRedUntilActiveAgain()
    {
        World.Boot();
        // 400 is below the 1200 haul the other tests use.
        var point = World.Hang(400);
        World.Tug(World.LampArea.bounds.center, 0.6f);
        Assert.Equal(ExtractionPoint.State.Fail, World.State(point));
        Assert.True(World.Part("Extraction Pull Bulb").gameObject.activeInHierarchy);
        // While failed, the lamp area is disabled, so the red bulb cannot be grabbed again.
        Assert.False(World.LampArea.enabled);
        Assert.True(World.Part("Bulb and socket").GetComponent<Light>().color.g < 0.1f);

        World.Run(3f);
        Assert.Equal(ExtractionPoint.State.Active, World.State(point));
        Assert.True(World.LampArea.enabled);
        World.Tug(World.LampArea.bounds.center, 0.6f);
        Assert.Equal(ExtractionPoint.State.Fail, World.State(point));
    }

    [Fact]
    public void AHoldOnTheCablePullsToo()
    {
        World.Boot();
        var point = World.Hang();
        // At y 2.7 the aim lands on the cable area, and the hold is kept so the next Tug drags the
        // same grab down.
        World.Tug(new Vector3(0f, 2.7f, 0f), 0.2f, letGo: false);
        Assert.Equal("Cable grab area", PhysGrabber.instance.grabbedObjectTransform.name);
        World.Tug(new Vector3(0f, 2.5f, 0f), 0.5f);
        Assert.Equal(ExtractionPoint.State.Haul, World.State(point));
    }

    [Fact]
    public void TheGrabIsLeftToTheGameWhenBlockedOrTheBulbCannotBePulled()
    {
        World.Boot();
        var point = World.Hang();
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        // The wall sits between the eye and the lamp area, so the grab is expected to fall through
        // to the game with no prompt.
        wall.transform.position = new Vector3(0f, 1.9f, 0.8f);
        World.Tug(World.LampArea.bounds.center, 0.5f);
        Assert.False(PhysGrabber.instance.grabbed);
        Assert.Null(ItemInfoUI.instance.text);
        Object.Destroy(wall.gameObject);

        // A tumbling avatar must not start a pull, so the point stays Active.
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isTumbling")(PhysGrabber.instance.playerAvatar) = true;
        World.Tug(new Vector3(0f, 2.7f, 0f), 0.5f);
        Assert.False(PhysGrabber.instance.grabbed);
        Assert.Equal(ExtractionPoint.State.Active, World.State(point));
    }

    [Fact]
    public void LettingGoBeforeFullTensionRearmsTheBulb()
    {
        World.Boot();
        var point = World.Hang();
        // About three frames of tug are short of full tension, so letting go rearms the bulb.
        World.Tug(World.LampArea.bounds.center, 0.05f);
        World.Run(0.5f);
        Assert.False(PhysGrabber.instance.grabbed);
        Assert.True(World.LampArea.enabled);
        Assert.Equal(ExtractionPoint.State.Active, World.State(point));
    }

    [Fact]
    public void DayDropsTheHoldAndStowsTheBulb()
    {
        World.Boot();
        var point = World.Hang();
        World.Tug(World.LampArea.bounds.center, 0.05f, letGo: false);
        Assert.True(PhysGrabber.instance.grabbed);
        point.StateSet(ExtractionPoint.State.Day);
        World.Run(0.1f);
        Assert.False(PhysGrabber.instance.grabbed);
        Assert.False(World.Part("Extraction Pull Bulb").gameObject.activeSelf);
    }
}
