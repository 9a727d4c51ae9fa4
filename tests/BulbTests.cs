/*
 * Tests for the pull bulb hung under an extraction point. Each test boots the world first. The
 * first test hangs a bulb and checks the log line, the lamp's place, the 29-point cable running
 * from the shaft down to the socket, the light and the point's state. The others check that a shop
 * point, or a config with Enabled = false, gets no PullBulb and reaches Success; that a LampCable
 * on its own sags only when it has slack; that a still item pushes the hanging cable aside; and
 * that a bulb mesh the game provides is reused.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ExtractionConfirmationButton.Tests;

public class BulbTests
{
    [Fact]
    public void TheBulbLowersFromTheShaftAndHangsArmed()
    {
        var log = World.Boot();
        var point = World.Hang();
        Assert.Contains("Pull bulb placed in Module - Extraction at 2.25 m with a 10.75 m shaft cable.", log.ToString());
        Assert.True(World.Part("Extraction Pull Bulb").gameObject.activeSelf);
        Assert.True(World.LampArea.enabled);
        var lamp = World.Part("Bulb and socket").position;
        // The lamp must sit between 2.2 and 2.26 m, close below the logged 2.25 m.
        Assert.InRange(lamp.y, 2.2f, 2.26f);
        // x² + z² ≤ 0.0004 keeps the lamp within 0.02 m of the vertical axis through the point.
        Assert.InRange(lamp.x * lamp.x + lamp.z * lamp.z, 0f, 0.0004f);
        var cable = World.Part("Extraction Pull Bulb").GetComponent<LineRenderer>();
        Assert.Equal(29, cable.positionCount);
        // The top node is at the shaft anchor: the 2.25 m hanging height plus the 10.75 m cable
        // from the log gives 13 m.
        Assert.Equal(new Vector3(0f, 13f, 0f), cable.GetPosition(0));
        Assert.Equal(lamp, cable.GetPosition(28));
        // Each of nodes 1 to 28 must be lower than the node before it, so the cable runs downward
        // with no loop rising back up.
        Assert.All(Enumerable.Range(1, 28), i => Assert.True(cable.GetPosition(i).y < cable.GetPosition(i - 1).y));
        var glow = World.Part("Bulb and socket").GetComponent<Light>();
        Assert.True(glow.enabled);
        Assert.Equal(new Color(1f, 0.76f, 0.43f), glow.color);
        Assert.Equal(ExtractionPoint.State.Active, World.State(point));
    }

    [Fact]
    public void AShopPointOrTheSettingOffGetsNoBulb()
    {
        World.Boot();
        // A shop level's point, activated for 1200, must go straight to Success without a bulb.
        Level.Start(shop: true);
        var shop = World.Activate(1200);
        Assert.Null(shop.GetComponent<PullBulb>());
        Assert.Equal(ExtractionPoint.State.Success, World.State(shop));

        // Booting with this config text turns the feature off, so a normal point also gets no bulb
        // and succeeds.
        World.Boot("[General]\nEnabled = false\n");
        var point = World.Hang();
        Assert.Null(point.GetComponent<PullBulb>());
        Assert.Equal(ExtractionPoint.State.Success, World.State(point));
    }

    [Fact]
    public void TheCableSagsWithSlackAndStaysStraightWhenTaut()
    {
        World.Boot();
        var line = new GameObject("Cable").AddComponent<LineRenderer>();
        var cable = new LampCable(line, 0.14f);
        Vector3 anchor = new(0f, 2f, 0f), socket = new(2f, 2f, 0f);
        cable.Reset(anchor, socket);
        // Anchor and socket are 2 m apart and the length is 2 m, so the cable is taut; after 120
        // frames, node 14 must stay within 0.01 m of their common height.
        for (int i = 0; i < 120; i++) cable.Update(anchor, socket, 2f, World.Frame);
        Assert.InRange(line.GetPosition(14).y, 1.99f, 2.01f);
        // Lengthening the cable to 2.5 m gives 0.5 m of slack, and node 14 must then drop more
        // than 0.3 m below the ends.
        for (int i = 0; i < 120; i++) cable.Update(anchor, socket, 2.5f, World.Frame);
        Assert.True(line.GetPosition(14).y < 1.7f);
    }

    [Fact]
    public void AnItemAgainstTheHangingCablePushesItAside()
    {
        World.Boot();
        World.Hang();
        var item = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        item.layer = LayerMask.NameToLayer("PhysGrabObject");
        // Scaling the unit sphere by 0.2 gives a 0.1 m radius. At x = 0.05 it reaches across the
        // cable, which hangs near x = 0 between 13 m and 2.25 m.
        item.transform.localScale = Vector3.one * 0.2f;
        item.transform.position = new Vector3(0.05f, 2.75f, 0f);
        // The kinematic body holds the item where it was placed, so only the cable can give way.
        item.AddComponent<Rigidbody>().isKinematic = true;
        World.Run(0.5f);
        var cable = World.Part("Extraction Pull Bulb").GetComponent<LineRenderer>();
        // At least one node between 2.5 and 3.1 m must end up at x < -0.03, which is the side away
        // from the item.
        Assert.Contains(Enumerable.Range(0, 29).Select(cable.GetPosition), node => node.y > 2.5f && node.y < 3.1f && node.x < -0.03f);
    }

    [Fact]
    public void TheGamesHangingBulbIsUsedWhenTheGameHasIt()
    {
        var log = World.Boot();
        var entrance = new GameObject("Start room");
        // The entrance is inactive and registered under a resource path. Its "Hanging bulb" child
        // carries a 41-vertex mesh, which the lamp must reuse as the same instance.
        entrance.SetActive(false);
        var model = new GameObject("Hanging bulb");
        model.transform.SetParent(entrance.transform, false);
        var mesh = new Mesh { name = "Hanging Bulb", vertexCount = 41 };
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        Resources.Register("level/arctic/start room/start room - arctic - base entrance", entrance);
        World.Hang();
        Assert.Same(mesh, World.Part("Bulb and socket").GetComponent<MeshFilter>().sharedMesh);
        // No load-failure line may be logged when the game's bulb is found.
        Assert.DoesNotContain("could not be loaded", log.ToString());
    }
}
