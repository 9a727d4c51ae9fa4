/*
 * Network tests for the pull bulb, built from messages raised with event code 179. HostPoses
 * records a host's run with a bulb shown; StartGuestRun then replays those poses to a guest, who
 * is actor 2. Feed delivers one message every frame, standing in for a live room. The tests check
 * that the guest builds a replica and follows the host's poses, that a guest grab raises Begin,
 * Move and End instead of the beam RPC, and that the host acts on a guest's pull. They also check
 * that messages with a wrong sender, code, protocol tag or body length are ignored.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ExtractionConfirmationButton.Tests;

public class NetworkTests
{
    /// <summary>
    /// The room, delivering the same event to this peer every frame.
    /// </summary>
    private sealed class Feed : MonoBehaviour
    {
        internal EventData message;

        /// <summary>
        /// Delivering the same message every Update keeps poses arriving as if the host were still
        /// sending. Destroying the Feed stops them.
        /// </summary>
        private void Update() => PhotonNetwork.Deliver(message);
    }

    /// <summary>
    /// CustomData is laid out as [protocol tag, message type, body array]; Body reads slot 2.
    /// </summary>
    private static object[] Body(EventData message) => (object[])((object[])message.CustomData)[2];
    private static int Type(EventData message) => (int)((object[])message.CustomData)[1];
    private static List<EventData> Raised() => PhotonNetwork.RoomEvents.Where(message => message.Code == 179).ToList();

    /// <summary>
    /// A hosted run whose bulb lowers and hangs; returns the poses it raised while shown.
    /// </summary>
    private static List<EventData> HostPoses()
    {
        World.Boot();
        SemiFunc.MenuActionHostGame("Host save");
        World.Activate(1200);
        // Only poses whose body slot 1 is true are kept; the doc comment above calls these the
        // poses raised while the bulb is shown.
        return Raised().Where(pose => (bool)Body(pose)[1]).ToList();
    }

    private static EventData Event(int sender, int type, params object[] body) =>
        new() { Code = 179, Sender = sender, CustomData = new object[] { 961_829_122, type, body } };

    private static void StartGuestRun()
    {
        PhotonNetwork.JoinRoomAsGuest(2);
        Level.Start();
        Level.Point.StateSet(ExtractionPoint.State.Active);
    }

    [Fact]
    public void TheHostsPosesCreateAReplicaOnTheGuestThatFollowsThem()
    {
        var poses = HostPoses();
        StartGuestRun();
        PhotonNetwork.Deliver(poses[0]);
        var lamp = World.Part("Bulb and socket");
        Assert.NotNull(Level.Point.GetComponent<PullBulb>());
        // Body slot 6 holds the lamp position, and the first pose must place the replica's lamp
        // exactly there.
        Assert.Equal((Vector3)Body(poses[0])[6], lamp.position);
        new GameObject("Room").AddComponent<Feed>().message = poses[^1];
        World.Run(0.5f);
        Assert.True(World.Part("Extraction Pull Bulb").gameObject.activeSelf);
        // After 0.5 s of receiving the last pose, the lamp must be within 0.01 m of that pose's
        // position.
        Assert.InRange(Vector3.Distance(lamp.position, (Vector3)Body(poses[^1])[6]), 0f, 0.01f);
    }

    /// <summary>
    /// The guest grabs the replica, looks down and lets go; returns what it raised.
    /// </summary>
    private static List<EventData> GuestPull()
    {
        var poses = HostPoses();
        StartGuestRun();
        new GameObject("Room").AddComponent<Feed>().message = poses[^1];
        World.Run(0.5f);
        // letGo: false keeps the grab held, so the beam is still shown when checked on the next
        // line.
        World.Tug(World.LampArea.bounds.center, 0.6f, letGo: false);
        Assert.True(PhysGrabber.instance.physGrabBeamComponent.lineRenderer.enabled);
        // Releasing Grab and running 0.1 s lets the guest raise its closing message.
        SemiFunc.InputHoldSet(InputKey.Grab, false);
        World.Run(0.1f);
        return Raised();
    }

    [Fact]
    public void AGuestsGrabOnTheReplicaRaisesBeginMovesAndEnd()
    {
        var types = GuestPull().Select(Type).ToList();
        // Type 1 opens the grab, every message between must be type 2, and type 3 closes it. More
        // than four messages means there were at least three Moves.
        Assert.Equal(1, types[0]);
        Assert.True(types.Count > 4 && types.Skip(1).SkipLast(1).All(type => type == 2));
        Assert.Equal(3, types[^1]);
        // The guest's grab must travel only as these events and never as the game's beam RPC.
        Assert.DoesNotContain("PhysGrabBeamActivateRPC", PhotonNetwork.RoomRpcs);
    }

    [Fact]
    public void AGuestLetsGoUnlessTheHostNamesItAndHidesTheReplicaWhenPosesStop()
    {
        var poses = HostPoses();
        StartGuestRun();
        var room = new GameObject("Room").AddComponent<Feed>();
        room.message = poses[^1];
        World.Run(0.5f);
        World.Aim(World.LampArea.bounds.center);
        SemiFunc.InputHoldSet(InputKey.Grab, true);
        World.Run(1f);
        // The host's poses never name this guest as holder, so after 1 s of holding Grab the guest
        // has let go, and its last message is an End (type 3).
        Assert.False(PhysGrabber.instance.grabbed);
        Assert.Equal(3, Type(Raised()[^1]));
        Object.Destroy(room);
        // With the Feed destroyed no poses arrive, and after 2.5 s the replica must be hidden.
        World.Run(2.5f);
        Assert.False(World.Part("Extraction Pull Bulb").gameObject.activeSelf);
    }

    [Fact]
    public void AHostTugsTheBulbForTheGuestThatHoldsIt()
    {
        var pull = GuestPull();
        SemiFunc.MenuActionHostGame("Host save");
        var point = World.Activate(1200);
        // The guest's recorded Begin and Moves are replayed on a fresh host run, one frame per
        // Move.
        PhotonNetwork.Deliver(pull[0]);
        foreach (var move in pull.Where(message => Type(message) == 2))
        {
            PhotonNetwork.Deliver(move);
            Engine.Frame(World.Frame);
        }
        // The grabber on view 2001 must show its beam, so the host displays the guest's grab.
        Assert.True(PhotonView.Find(2001).GetComponent<PhysGrabber>().physGrabBeamComponent.lineRenderer.enabled);
        // pull[^2] is the last Move. Feeding it for 0.5 s keeps the bulb pulled until the point
        // goes to Haul.
        new GameObject("Room").AddComponent<Feed>().message = pull[^2];
        World.Run(0.5f);
        Assert.Equal(ExtractionPoint.State.Haul, World.State(point));
    }

    [Fact]
    public void ForeignAndMalformedEventsAreIgnored()
    {
        var pose = HostPoses()[^1];
        // low is 0.3 m below the lamp, so each Move pulls the bulb downward.
        Vector3 hit = World.LampArea.bounds.center, low = hit - Vector3.up * 0.3f;
        // A Begin naming the host's own grabber, then a valid Begin whose Moves come from a third
        // player.
        foreach (var (begin, mover) in new[] { (Event(2, 1, 10, 1001, hit, hit), 2), (Event(2, 1, 10, 2001, hit, hit), 3) })
        {
            PhotonNetwork.Deliver(begin);
            World.Run(0.5f, () => PhotonNetwork.Deliver(Event(mover, 2, 10, low)));
            Assert.Equal(ExtractionPoint.State.Active, World.State(Level.Point));
        }

        StartGuestRun();
        // Each of these copies keeps the pose's body and differs in one way: the sender is 3, the
        // code is 178, the protocol tag is changed, or the body is one item short.
        var wrongCode = new EventData { Code = 178, Sender = 1, CustomData = pose.CustomData };
        // Type 0 with the pose's own body rebuilds a valid pose, so slot 0 is the only difference
        // here.
        var wrongProtocol = Event(1, 0, Body(pose));
        var wrongShape = Event(1, 0, Body(pose).SkipLast(1).ToArray());
        ((object[])wrongProtocol.CustomData)[0] = 961_829_123;
        foreach (var message in new[] { new EventData { Code = 179, Sender = 3, CustomData = pose.CustomData }, wrongCode, wrongProtocol, wrongShape })
        {
            PhotonNetwork.Deliver(message);
            Assert.Null(Level.Point.GetComponent<PullBulb>());
        }
        PhotonNetwork.Deliver(pose);
        // The unaltered pose must still create the replica after those rejects.
        Assert.NotNull(Level.Point.GetComponent<PullBulb>());
    }
}
