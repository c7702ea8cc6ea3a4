/*
 * Drives a built Makali grill through console commands and checks its status text, drops, saved
 * slot state and spawned effects. Each test gets a fresh host with one station built in the
 * constructor. It reads state either from "look" output or straight from the station's ZDO keys
 * such as "slot0" and "fuel".
 */
using System.Linq;
using Xunit;

namespace TelnoRo.Tests;

public class MakaliTests : GameTest
{
    public MakaliTests()
    {
        Host.Start();
        Run("build SGC_Makali");
    }

    /// <summary>
    /// Counts live sound-effect objects named with the iron cooking station prefix plus the given
    /// suffix, so a test can tell how many times an effect was spawned.
    /// </summary>
    private static int Spawned(string effect) => UnityEngine.Object.FindObjectsOfType<ZSFX>().Count(e => e.name == "sfx_piece_cookingstation_iron_" + effect);

    [Fact]
    public void GrillsMtsvadi()
    {
        Assert.Contains("Skewers: 0/6 | Ready: 0\nCoal: 0.0/10\n", Run("look"));
        // Coal burns per station, not per skewer: 30 s with three skewers costs 30/180 ≈ 0.17, so
        // 1.8 of the 2 coal is left.
        string look = Run("add Coal", "add Coal", "add SGC_MtsvadiRaw", "add SGC_MtsvadiRaw", "add SGC_MtsvadiRaw", "wait 30", "look");
        Assert.Contains("Skewers: 3/6 | Ready: 0\nCoal: 1.8/10\n", look);
        Assert.Equal(3, look.Split('\n').Count(l => l.Contains("SGC_MtsvadiRaw, visual shown; smoke on; sizzle on")));
        Assert.Contains("Ember glow shown", look);
        look = Run("wait 20", "look");
        Assert.Contains("Ready: 3\nCoal: 1.7/10\n", look);
        Assert.Equal(3, look.Split('\n').Count(l => l.Contains("SGC_Mtsvadi, visual shown; smoke off; sizzle off")));
        Assert.Equal("1 SGC_Mtsvadi\n", Run("take", "drops"));
        Assert.Contains("Skewers: 2/6 | Ready: 2\n", Run("look"));
        // All skewers are burnt at 90 s, and burning stops there: 90/180 = 0.5 is used and 1.5
        // remains, unchanged after another minute.
        Assert.Contains("Skewers: 2/6 | Ready: 0 | Burnt: 2\nCoal: 1.5/10\n", Run("wait 60", "look"));
        Assert.Contains("Coal: 1.5/10\n", Run("wait 60", "look"));
        Run("remove");
        // Drops accumulate across calls, so the skewer taken earlier is still listed.
        Assert.Equal("1 SGC_Mtsvadi\n2 Coal\n", Run("drops"));
    }

    [Fact]
    public void StatusCountsEverySkewerAndAsksForCoal()
    {
        var zdo = Zdo<Makali>();
        string[] items = { "SGC_MtsvadiRaw", "SGC_MtsvadiRaw", "SGC_Mtsvadi", "Coal" };
        for (int i = 0; i < items.Length; i++) zdo.Set("slot" + i, items[i]);
        // A slot holding Coal counts as a burnt skewer, and with no fuel the status asks for coal.
        Assert.EndsWith("\nSkewers: 4/6 | Ready: 1 | Burnt: 1\nCoal: 0.0/10 — paused; add coal on the left", World<Makali>().StatusText());
        Run("wait 30");
        // Without fuel, the progress stored for slot0 stays at zero.
        Assert.Equal(0f, zdo.GetFloat("slot0"));
    }

    [Fact]
    public void RefusesOtherFoodAndRefundsWhatDoesNotFit()
    {
        Run("add Bread");
        Assert.Equal("Nothing lies here.\n", Run("drops"));
        Assert.Equal("", Zdo<Makali>().GetString("slot0"));
        // Seven skewers and eleven coal go into six slots with a 10-coal cap, so one of each is
        // dropped back.
        Run(Enumerable.Repeat("add SGC_MtsvadiRaw", 7).Concat(Enumerable.Repeat("add Coal", 11)).ToArray());
        Assert.Equal("1 SGC_MtsvadiRaw\n1 Coal\n", Run("drops"));
        Assert.Contains("Skewers: 6/6 | Ready: 0\nCoal: 10.0/10\n", Run("look"));
    }

    [Fact]
    public void StationOfAnotherPeerIsLeftAlone()
    {
        Run("add Coal", "add SGC_MtsvadiRaw");
        var zdo = Zdo<Makali>();
        // Once another peer owns the station, the later commands change nothing, and the asserted
        // values are those left by the first, locally owned adds.
        zdo.SetOwner(2);
        Run("add Coal", "add SGC_MtsvadiRaw", "wait 60", "take");
        Assert.Equal(1f, zdo.GetFloat("fuel"));
        Assert.Equal(0f, zdo.GetFloat("slot0"));
        Assert.Equal("", zdo.GetString("slot1"));
    }

    [Fact]
    public void EffectsPlayOncePerChange()
    {
        Run("add Coal", "add SGC_MtsvadiRaw", "wait 120");
        // Two minutes cover both the cooked and the burnt change, and each effect must spawn
        // exactly once despite many update ticks.
        Assert.Equal((1, 1), (Spawned("done"), Spawned("overcooked")));
        Assert.Equal(0, UnityEngine.Object.FindObjectsOfType<UnityEngine.ParticleSystem>().Count(p => p.name.StartsWith("vfx_")));
    }
}
