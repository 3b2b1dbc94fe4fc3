/*
 * Turns the screen rectangles of other elements into a vertical offset for the map's home box.
 * Update is meant to run once per frame with the current time. It keeps each overlapping element's
 * first-seen time in firstSeen across calls, and the current target with its lowering deadline.
 * seenNow is only per-call scratch. Reset drops all of that state.
 */
using System.Collections.Generic;

namespace SpellBrigadeMinimap.Core
{
    public readonly struct ScreenBox
    {
        public readonly float XMin, YMin, XMax, YMax;

        public ScreenBox(float xMin, float yMin, float xMax, float yMax)
        {
            XMin = xMin;
            YMin = yMin;
            XMax = xMax;
            YMax = yMax;
        }

        public float CenterY => (YMin + YMax) * 0.5f;

        /// <summary>
        /// Uses strict comparisons, so boxes that only share an edge do not overlap.
        /// </summary>
        public bool Overlaps(in ScreenBox o) =>
            XMin < o.XMax && o.XMin < XMax && YMin < o.YMax && o.YMin < YMax;
    }

    /// <summary>
    /// Works out how far the map must move to clear overlapping screen elements. Callers
    /// provide plain screen rectangles; an element must overlap for persistSeconds before it
    /// counts, and a frame without it restarts its timer. The offset rises at once and falls
    /// only after lowerDelaySeconds.
    /// </summary>
    public sealed class HudClearance
    {
        readonly float persistSeconds, lowerDelaySeconds, gap, maxLift;
        readonly Dictionary<long, float> firstSeen = new Dictionary<long, float>();
        readonly HashSet<long> seenNow = new HashSet<long>();
        float target, lowerAfter;

        public HudClearance(float persistSeconds, float lowerDelaySeconds, float gap, float maxLift)
        {
            this.persistSeconds = persistSeconds;
            this.lowerDelaySeconds = lowerDelaySeconds;
            this.gap = gap;
            this.maxLift = maxLift;
        }

        public void Reset()
        {
            firstSeen.Clear();
            target = 0;
            lowerAfter = 0;
        }

        public float Update(float now, in ScreenBox home, bool bottomCorner,
                            IEnumerable<(long key, ScreenBox box)> elements)
        {
            float wanted = 0;
            seenNow.Clear();
            foreach (var e in elements)
            {
                if (!e.box.Overlaps(home)) continue;
                bool above = e.box.CenterY > home.CenterY;
                bool below = e.box.CenterY < home.CenterY;
                // Equal centres are kept in both modes; only elements on the far side of home's
                // centre are ignored.
                if (bottomCorner ? above : below) continue;
                seenNow.Add(e.key);
                if (!firstSeen.TryGetValue(e.key, out float first)) firstSeen[e.key] = first = now;
                if (now - first < persistSeconds) continue;
                // With bottomCorner, an element with YMax 120 over home YMin 100 and gap 8 asks
                // for 28.
                float amount = bottomCorner ? e.box.YMax - home.YMin : home.YMax - e.box.YMin;
                wanted = System.Math.Max(wanted, amount + gap);
            }
            // seenNow only holds keys also in firstSeen, so equal counts mean nothing vanished and
            // the scan is skipped. Dropping a missing key restarts its timer.
            if (firstSeen.Count > seenNow.Count)
            {
                var gone = new List<long>();
                foreach (var key in firstSeen.Keys)
                    if (!seenNow.Contains(key)) gone.Add(key);
                foreach (var key in gone) firstSeen.Remove(key);
            }
            wanted = System.Math.Min(wanted, maxLift);
            // With lowerDelaySeconds 1, a target of 28 set at now=5 holds while wanted is 0 at
            // 5.5, and drops to 0 at 6.
            if (wanted >= target)
            {
                target = wanted;
                lowerAfter = now + lowerDelaySeconds;
            }
            else if (now >= lowerAfter)
                target = wanted;
            return target;
        }
    }
}
