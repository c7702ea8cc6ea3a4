/*
 * Calls MakaliTiming.Advance directly on one slot, with no game host, to pin down the cook and
 * burn thresholds and the coal rate.
 */
using Xunit;

namespace TelnoRo.Tests;

public class MakaliTimingTests
{
    /// <summary>
    /// Wraps one slot in single-element arrays: Advance returns the seconds of coal used, lowers
    /// coal through ref and rewrites the item in place.
    /// </summary>
    private static (float consumed, float coal, string item) Step(string item, float progress, float elapsed, float coal)
    {
        var items = new[] { item };
        float consumed = MakaliTiming.Advance(elapsed, ref coal, items, new[] { progress });
        return (consumed, coal, items[0]);
    }

    [Fact]
    public void SkewerIsCookedAt45AndBurntAt90()
    {
        Assert.Equal("SGC_MtsvadiRaw", Step("SGC_MtsvadiRaw", 0, 44.9f, 1).item);
        Assert.Equal("SGC_Mtsvadi", Step("SGC_MtsvadiRaw", 0, 45, 1).item);
        Assert.Equal("Coal", Step("SGC_Mtsvadi", 45, 45, 1).item);
        // One large step across both ends is burnt, and burns only the 90 s it needed.
        Assert.Equal((90f, 0.5f, "Coal"), Step("SGC_MtsvadiRaw", 0, 500, 1));
    }

    [Fact]
    public void CoalCapsTheTimeSpent()
    {
        var (consumed, coal, item) = Step("SGC_MtsvadiRaw", 0, 5, 0.01f);
        // 0.01 coal lasts 1.8 s, which is 180 s per coal.
        Assert.Equal(1.8f, consumed, 3);
        Assert.Equal(0f, coal);
        Assert.Equal("SGC_MtsvadiRaw", item);
    }

    [Fact]
    public void NoCoalBurnsWithoutASkewerLeftToCook()
    {
        // Burnt or empty slots use no coal.
        Assert.Equal((0f, 2f, "Coal"), Step("Coal", 90, 60, 2));
        Assert.Equal((0f, 2f, ""), Step("", 0, 60, 2));
    }
}
