/*
 * Turns a timer's remaining time into a blink on or off state and a count of lit ring blocks. No
 * state is kept, so each result depends only on the arguments passed.
 */
using System;

namespace SpellBrigadeMinimap.Core
{
    // Blink timing for an expiring timer, and the blocks still lit on its ring.
    public static class TimerBlink
    {
        public const float SlowHz = 1.5f, FastHz = 5f;

        // A timer is in its warning window once no more than warnSeconds remain and it has not yet run out.
        public static bool IsWarning(float remaining, float warnSeconds) =>
            warnSeconds > 0f && remaining > 0f && remaining <= warnSeconds && !float.IsNaN(remaining);

        // The blink rate, rising from SlowHz when the warning starts to FastHz at expiry
        public static float Hz(float remaining, float warnSeconds)
        {
            if (!IsWarning(remaining, warnSeconds)) return 0f;
            float t = Math.Clamp(remaining / warnSeconds, 0f, 1f);
            // Linear in the fraction left: 1.5 Hz when the warning starts and 5 Hz at expiry.
            return FastHz + (SlowHz - FastHz) * t;
        }

        // Whether the warning shows right now: the phase integrates the rising rate, so the blink speeds up smoothly.
        public static bool ShowWarning(float remaining, float warnSeconds)
        {
            if (!IsWarning(remaining, warnSeconds)) return false;
            float elapsed = warnSeconds - remaining;
            // The integral of that rate over elapsed time. With warnSeconds 4, an elapsed time of
            // 4 gives 6 + 7 = 13 cycles, and each cycle is shown for its first half.
            double phase = SlowHz * elapsed + (FastHz - SlowHz) * elapsed * elapsed / (2 * warnSeconds);
            return phase - Math.Floor(phase) < 0.5;
        }

        // The blocks still lit for the time remaining, never fewer than one; without a valid duration all of them show
        public static int StonesLeft(float remaining, float duration, int blocks)
        {
            if (float.IsNaN(remaining) || float.IsNaN(duration) || duration <= 0)
                return blocks;
            // The tiny subtraction keeps an exact fraction from rounding up an extra block: 5 of
            // 20 seconds over 12 blocks gives 3, not 4.
            int lit = (int)Math.Ceiling(remaining / duration * blocks - 0.0001);
            return Math.Max(1, Math.Min(blocks, lit));
        }
    }
}
