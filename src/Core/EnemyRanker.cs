using System;
using System.Collections.Generic;

namespace SpellBrigadeMinimap.Core
{
    /// <summary>
    /// How strong a kind of enemy is, which decides the mark it is drawn with.
    /// </summary>
    public enum EnemyRank { Small, Big, Heavy, MiniBoss, Boss }

    /// <summary>The outline an enemy is drawn with.</summary>
    public enum EnemyShape { Circle, Triangle, Square, Star }

    /// <summary>
    /// Ranks enemies against the swarm health: the lowest health of any kind seen at least
    /// minCount times in one scan. It is kept across scans until Reset, so a rank does not
    /// change as the arena empties.
    /// </summary>
    public sealed class EnemyRanker
    {
        readonly float bigFactor, heavyFactor;
        readonly int minCount;
        readonly Dictionary<int, int> counts = new Dictionary<int, int>();
        readonly Dictionary<int, float> health = new Dictionary<int, float>();

        public float SwarmHealth { get; private set; } = float.PositiveInfinity;

        public EnemyRanker(float bigFactor, float heavyFactor, int minCount)
        {
            this.bigFactor = bigFactor;
            this.heavyFactor = heavyFactor;
            this.minCount = minCount;
        }

        /// <summary>Forgets everything, the swarm health included.</summary>
        public void Reset()
        {
            counts.Clear();
            health.Clear();
            SwarmHealth = float.PositiveInfinity;
        }

        public void Observe(int type, float baseHealth)
        {
            counts.TryGetValue(type, out int n);
            counts[type] = n + 1;
            // The latest health reported for a kind replaces the earlier one.
            health[type] = baseHealth;
        }

        /// <summary>
        /// Folds the scan's kinds into the standing swarm health: every kind seen at least
        /// minCount times with a positive health can lower it. Called once after a scan's
        /// enemies are in.
        /// </summary>
        public void EndScan()
        {
            foreach (var kind in counts)
                if (kind.Value >= minCount && health[kind.Key] > 0)
                    SwarmHealth = Math.Min(SwarmHealth, health[kind.Key]);
            counts.Clear();
        }

        public EnemyRank Rank(float baseHealth, bool isBoss, bool isMiniBoss)
        {
            if (isBoss) return EnemyRank.Boss;
            if (isMiniBoss) return EnemyRank.MiniBoss;
            // Until a swarm health is known, every non-boss enemy ranks Small.
            if (float.IsPositiveInfinity(SwarmHealth)) return EnemyRank.Small;
            // Heavy is tested first. For example, with swarm 10, bigFactor 2 and heavyFactor 5,
            // health 30 is Big and 50 is Heavy.
            if (baseHealth >= SwarmHealth * heavyFactor) return EnemyRank.Heavy;
            if (baseHealth >= SwarmHealth * bigFactor) return EnemyRank.Big;
            return EnemyRank.Small;
        }
    }
}
