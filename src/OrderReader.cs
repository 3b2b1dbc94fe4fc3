/*
 * Copies an order objective's sequence into a list supplied by the caller, together with the
 * current step, and returns false when no sequence can be read. For Simon Says the whole sequence
 * is returned; for Random Order it is cut back to the steps already reached.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SpellBrigadeMinimap;

/// <summary>
/// Reads an order objective's plan off the game. The Simon Says variant keeps the whole sequence
/// in <c>determinedOrder</c>; the Random Order variant keeps its sequence in <c>correctOrder</c>,
/// of which only the part up to the current sequence position is returned.
/// </summary>
internal static class OrderReader
{
    public static bool TryRead(OrderObjective objective, List<int> order, out int position, out bool wholeOrder)
    {
        order.Clear();
        position = 0;
        wholeOrder = false;

        IOrderDeterminer determiner = objective.currentOrderDeterminer;
        if (determiner == null)
        {
            return false;
        }

        SimonSaysOrderDeterminer simon = determiner.TryCast<SimonSaysOrderDeterminer>();
        // Simon Says is tried first; the random cast runs only when that fails.
        RandomOrderDeterminer random = simon == null ? determiner.TryCast<RandomOrderDeterminer>() : null;

        wholeOrder = simon != null;

        // A negative sequence position is treated as 0.
        position = Math.Max(0, determiner.GetSequencePosition());
        var seq = simon != null ? simon.determinedOrder : random != null ? random.correctOrder : null;
        if (seq == null)
        {
            LogOnce.Warn(
                "order-kind",
                "The order objective uses an order kind the minimap doesn't know; glyph numbers are off."
            );
            return false;
        }

        for (int i = 0; i < seq.Count; i++)
        {
            order.Add(seq[i]);
        }

        // Simon Says fixes the whole sequence up front: shown all along, which step is next in the position.
        if (!wholeOrder && order.Count > position)
        {
            // Keeps only the steps already reached: a sequence of 5 at position 2 leaves the first
            // two.
            order.RemoveRange(position, order.Count - position);
        }

        // Keeps position within the list, e.g. position 7 on a 5-step Simon Says sequence becomes
        // 5.
        position = Math.Min(position, order.Count);
        // An empty sequence reports false even though a determiner was found.
        return order.Count > 0;
    }
}
