/*
 * Checks DiscoverySet's text form: Serialize writes entries as lowercase hex joined by commas, and
 * Merge parses that text, adds the entries and returns how many were new.
 */
using SpellBrigadeMinimap.Core;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

public class DiscoverySetTests
{
    [Fact]
    public void SerializesAndMergesIntoAnotherSet()
    {
        var a = new DiscoverySet();
        a.Add(255);
        a.Add(10);
        // 255 was added first yet comes out after 10, with no 0x prefix.
        Assert.Equal("a,ff", a.Serialize());
        var b = new DiscoverySet();
        b.Add(10);
        Assert.Equal(1, b.Merge(a.Serialize()));
        Assert.True(b.Contains(255));
        Assert.Equal(0, b.Merge(a.Serialize()));
        Assert.True(b.Remove(255));
        Assert.False(b.Contains(255));
    }

    [Fact]
    public void MergeSkipsWhatDoesNotParse()
    {
        var s = new DiscoverySet();
        Assert.Equal(0, s.Merge(null!));
        Assert.Equal(0, s.Merge(""));
        // Only 1f is added: its surrounding spaces are trimmed, while zz, 0x5, the empty item and
        // the over-long hex run are each skipped.
        Assert.Equal(1, s.Merge("zz, 1f ,0x5,,ffffffffffffffffff"));
        Assert.Equal("1f", s.Serialize());
    }
}
