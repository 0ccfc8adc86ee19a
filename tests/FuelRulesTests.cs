/*
 * Checks FuelRules.AcceptedAmount against capacity 10: with 7.3 fuel and one core burning, 2 of 5
 * are accepted, while NaN, negative or over-full fuel gets 0.
 */
using Xunit;

namespace SurtlingFuelItemHopperFix.Tests;

public class FuelRulesTests
{
    [Theory]
    [InlineData(7.3f, 1, 5, 2)]
    [InlineData(9.01f, 1, 5, 0)]
    [InlineData(-0.5f, 1, 5, 0)]
    [InlineData(float.NaN, 1, 5, 0)]
    [InlineData(2f, 0, 5, 0)]
    [InlineData(0.01f, 0, 5, 5)]
    [InlineData(0f, 0, 0, 0)]
    public void AcceptedAmount_CountsPartlyBurnedUnitsAndRefusesOutsideTheBounds(float fuel, int coreFuel, int requested, int expected)
    {
        Assert.Equal(expected, FuelRules.AcceptedAmount(fuel, 10, coreFuel, requested));
    }
}
