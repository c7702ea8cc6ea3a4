/*
 * Checks the Shoti chain: starter mix ferments into starter in a fermenter, dough bakes in the
 * vanilla oven, and the oven hands out the loaf. Each test starts the host, and OvenWithShotiReady
 * is shared setup that returns the oven once both doughs have baked.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TelnoRo.Tests;

public class ShotiTests : GameTest
{
    public ShotiTests() => Host.Start();

    private static CookingStation OvenWithShotiReady()
    {
        // Adds wood, then Shoti dough into slot0 and bread dough into slot1, and waits 51 s so
        // both are baked.
        Run("build piece_oven", "add Wood", "add SGC_ShotiDough", "add BreadDough", "wait 51");
        return World<CookingStation>();
    }

    [Fact]
    public void FermentsStarterAndBakesOneLoaf()
    {
        Assert.Contains("Fermenter: Empty", Run("build fermenter", "add Bread", "look"));
        // Fermentation is still running at 599 s and ready by 601 s, so the mix takes 600 s; the
        // Bread added earlier was refused, leaving the fermenter empty.
        Assert.Contains("Fermenter: Fermenting", Run("add SGC_ShotiStarterMix", "wait 599", "look"));
        Assert.Contains("Fermenter: Ready", Run("wait 2", "look"));
        Assert.Equal("3 SGC_ShotiStarter\n", Run("take", "drops"));
        Run("remove");

        OvenWithShotiReady();
        string look = Run("look");
        Assert.Contains("slot0: SGC_Shoti, visual shown;", look);
        Assert.Contains("slot1: Bread, visual shown;", look);
        // Drops accumulate: the first take adds one Shoti and the second adds two Bread, so bread
        // keeps its bonus yield while Shoti does not.
        Assert.Equal("3 SGC_ShotiStarter\n1 SGC_Shoti\n", Run("take", "drops"));
        Assert.Equal("3 SGC_ShotiStarter\n1 SGC_Shoti\n2 Bread\n", Run("take", "drops"));
        var loaf = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single(d => d.name == "SGC_Shoti");
        // Every renderer under the loaf's attach_cook child must be disabled, inactive ones
        // included.
        Assert.DoesNotContain(loaf.transform.Find("attach_cook").GetComponentsInChildren<Renderer>(true), r => r.enabled);
    }

    [Fact]
    public void OnlyStarterMixFermentsFor600Seconds()
    {
        Run("build fermenter");
        var fermenter = World<Fermenter>();
        // An empty fermenter or any other content keeps 2400 s, and only Shoti.Mix gives 600 s.
        Assert.Equal(2400f, Shoti.FermentationDuration(fermenter));
        Zdo<Fermenter>().Set(ZDOVars.s_content, "Cloudberry".GetStableHashCode());
        Assert.Equal(2400f, Shoti.FermentationDuration(fermenter));
        Zdo<Fermenter>().Set(ZDOVars.s_content, Shoti.Mix.GetStableHashCode());
        Assert.Equal(600f, Shoti.FermentationDuration(fermenter));
    }

    [Fact]
    public void OvenHandsOutOneShotiAndKeepsItsBonusYield()
    {
        var oven = OvenWithShotiReady();
        // Asks for two, but only one Shoti drops.
        oven.RPC_RemoveDoneItem(ZNet.instance.GetUID(), Vector3.zero, 2);
        Assert.Equal("1 SGC_Shoti\n", Run("drops"));

        Run("add SGC_ShotiDough", "wait 51");
        // Clearing the spawn point makes OnInteract throw partway through, and the bonus-yield
        // flag must still be true afterwards.
        oven.m_spawnPoint = null;
        Assert.Throws<NullReferenceException>(() => oven.OnInteract());
        Assert.True(oven.m_canGiveBonusYield);
    }
}
