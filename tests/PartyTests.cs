using System.Linq;
using SpellBrigadeTrinkets;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

/// <summary>
/// The other mods' markers through their stand-ins, and finds shared with the teammate, whose copy
/// of the plug-in the level plays with raw named messages on a second peer.
/// </summary>
[Collection("world")]
public class PartyTests
{
    private static readonly Color Orange = new(1f, 0.6f, 0.1f), Cyan = new(0.3f, 1f, 1f);

    private static Image[] Drawn(Color c) =>
        Object.FindObjectsOfType<Image>().Where(i => i.isActiveAndEnabled && i.color == c).ToArray();

    /// <summary>A world drawn every frame, two frames in.</summary>
    private static World Ready(bool asClient = false, bool mods = false)
    {
        var w = new World(asClient, mods);
        w.Set(World.Settings.UpdatesPerSecond, 0);
        w.Frames(2);
        return w;
    }

    private static ObjectiveDiscovery Discovery => World.Field<ObjectiveDiscovery>("discovery");

    /// <summary>How often the teammate, a client, got this payload from the host.</summary>
    private static int Got(World w, string payload) =>
        w.Log.ToString().Split('\n').Count(l => l.TrimEnd() == "[teammate] from 0: " + payload);

    [Fact]
    public void MoreEventsMarkersOfEachKindAreDrawnAndAFollowedObjectIsFollowed()
    {
        using var w = Ready(mods: true);
        // The ring's half-transparent colour is drawn solid.
        Assert.Single(Drawn(new Color(1f, 0.3f, 0.8f)));
        Assert.Single(Drawn(new Color(0.6f, 1f, 0.2f)));
        Vector2 at = Drawn(Cyan).Single().rectTransform.anchoredPosition;
        Object.FindObjectOfType<NetworkObject>()!.transform.position += new Vector3(0f, 0f, 5f);
        w.Frames(1);
        Assert.NotEqual(at, Drawn(Cyan).Single().rectTransform.anchoredPosition);
        // A zone of radius 0 shows as a diamond.
        var point = new Color(0.9f, 0.9f, 0.1f);
        MoreEvents.Net.Current!.Markers.Add(new MoreEvents.Marker { Kind = MoreEvents.MarkerKind.Safe, Pos = new Vector3(3f, 0f, 3f), Color = point });
        w.Frames(1);
        Assert.Equal(World.Field<Sprite>("diamond"), Drawn(point).Single().sprite);
    }

    [Fact]
    public void TrinketsPickupsAreDrawnAndAThrowingPickupsTurnsThemOffOnce()
    {
        using var w = Ready(mods: true);
        // The badge's ring and dot in the pickup's colour; the one behind the camera isn't found yet.
        Assert.Equal(2, Drawn(Orange).Length);
        Assert.Empty(Drawn(new Color(0.5f, 0.4f, 1f)));
        var lying = TrinketsApi.Lying;
        TrinketsApi.Lying = null!;
        w.Frames(3);
        TrinketsApi.Lying = lying;
        w.Frames(2);
        Assert.Empty(Drawn(Orange));
        Assert.Single(w.Log.ToString().Split('\n'), l => l.Contains("reading Trinkets pickups"));
        Assert.True(World.MapShown);
    }

    [Fact]
    public void AClientsFindReachesTheHostAndIsRelayedOnce()
    {
        using (var w = Ready())
        {
            w.Level.TeammateSends("abc");
            Assert.True(Discovery.IsKnown(0xabc));
            Assert.Equal(1, Got(w, "abc"));
        }
        // As the client, the local player's finds go to the teammate's host.
        using (var w = Ready(asClient: true))
        {
            Assert.Contains($"[teammate] from {w.Level.Network.LocalClientId}: ", w.Log.ToString());
        }
    }

    [Fact]
    public void APayloadThatAddsNothingIsNotRelayed()
    {
        using var w = Ready();
        w.Level.TeammateSends("abc");
        w.Level.TeammateSends("ABC, abc");
        Assert.Equal(1, Got(w, "abc"));
        Assert.Equal(0, Got(w, "ABC, abc"));
    }

    [Fact]
    public void AMalformedPayloadIsIgnored()
    {
        using var w = Ready();
        w.Level.TeammateSends("0x5,zz,-1");
        Assert.False(Discovery.IsKnown(5));
        Assert.Equal(0, Got(w, "0x5,zz,-1"));
        Assert.DoesNotContain("Error", w.Log.ToString());
    }
}
