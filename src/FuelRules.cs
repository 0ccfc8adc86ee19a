/*
 * Decides how many fuel items fit into a store with a given fuel level and maximum, returning zero
 * for any invalid input.
 */
using System;

namespace SurtlingFuelItemHopperFix;

internal static class FuelRules
{
    internal static int AcceptedAmount(float fuel, int maximum, int coreFuel, int requested)
    {
        // A level above 0.01 with no core fuel accepts nothing.
        if (requested <= 0 || maximum <= 0 || float.IsNaN(fuel) || float.IsInfinity(fuel) ||
            fuel < 0f || fuel > maximum - 1f || (fuel > 0.01f && coreFuel <= 0))
        {
            return 0;
        }

        // A partial level fills a whole slot: fuel 3.2, maximum 10 and requested 8 give 10 - 4 =
        // 6.
        int fittingItems = maximum - (int)Math.Ceiling(fuel);
        return Math.Min(requested, fittingItems);
    }
}
