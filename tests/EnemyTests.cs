using SpellBrigadeMinimap.Core;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

public class EnemyTests
{
    [Fact]
    public void RanksAgainstTheSwarmHealthWithBothThresholds()
    {
        var ranker = new EnemyRanker(2f, 5f, 3);
        // Until a swarm is known, every non-boss is small.
        Assert.Equal(EnemyRank.Small, ranker.Rank(1000f, false, false));
        for (int i = 0; i < 3; i++) ranker.Observe(1, 10f);
        // Seen too rarely to be the swarm, or with no health, a kind is ignored.
        ranker.Observe(2, 4f);
        for (int i = 0; i < 3; i++) ranker.Observe(3, 0f);
        ranker.EndScan();
        Assert.Equal(10f, ranker.SwarmHealth);
        Assert.Equal(EnemyRank.Small, ranker.Rank(19f, false, false));
        Assert.Equal(EnemyRank.Big, ranker.Rank(20f, false, false));
        Assert.Equal(EnemyRank.Heavy, ranker.Rank(50f, false, false));
        Assert.Equal(EnemyRank.MiniBoss, ranker.Rank(1f, false, true));
        Assert.Equal(EnemyRank.Boss, ranker.Rank(1f, true, true));

        // The swarm health stays across scans, and counts start over in each.
        ranker.Observe(2, 4f);
        ranker.Observe(2, 4f);
        ranker.EndScan();
        Assert.Equal(10f, ranker.SwarmHealth);
        ranker.Reset();
        Assert.True(float.IsPositiveInfinity(ranker.SwarmHealth));
    }

    [Fact]
    public void RanksIndexTheViewsColoursAndMarksInOrder()
    {
        // The view's colour and radius tables and its marks are laid out Small, Big, Heavy,
        // MiniBoss and Circle, Triangle, Square, Star, indexed by these enum values.
        EnemyRank[] ranks = { EnemyRank.Small, EnemyRank.Big, EnemyRank.Heavy, EnemyRank.MiniBoss };
        EnemyShape[] shapes = { EnemyShape.Circle, EnemyShape.Triangle, EnemyShape.Square, EnemyShape.Star };
        for (int i = 0; i < 4; i++)
        {
            Assert.Equal(i, (int)ranks[i]);
            Assert.Equal(i, (int)shapes[i]);
            Assert.Equal(shapes[i], EnemyMarks.ShapeOf(ranks[i]));
        }
        Assert.Equal(EnemyShape.Star, EnemyMarks.ShapeOf(EnemyRank.Boss));
    }

    [Fact]
    public void MarksFillTheirShapesAndGrowABorder()
    {
        var buf = new PixelBuffer(20, 20);
        EnemyMarks.Fill(buf, EnemyShape.Square, 10f, 10f, 8f, 0f, Rgba.White);
        // The square's half-side is 8 / sqrt 2, about 5.66.
        Assert.Equal(255, buf.GetPixel(15, 10).A);
        Assert.Equal(0, buf.GetPixel(16, 10).A);
        Assert.Equal(0, buf.GetPixel(18, 18).A);
        Assert.True(EnemyMarks.Inside(EnemyShape.Square, 6f, 0f, 8f, 1f));
        // The star's top point reaches the full radius; straight down lies an inner notch.
        Assert.True(EnemyMarks.Inside(EnemyShape.Star, 0f, 7.5f, 8f, 0f));
        Assert.False(EnemyMarks.Inside(EnemyShape.Star, 0f, -4.8f, 8f, 0f));
        Assert.True(EnemyMarks.Inside(EnemyShape.Triangle, 0f, 7.5f, 8f, 0f));
        Assert.False(EnemyMarks.Inside(EnemyShape.Triangle, 0f, -4.5f, 8f, 0f));
    }
}
