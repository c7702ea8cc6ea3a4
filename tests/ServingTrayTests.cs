/*
 * Checks which dishes the Feaster serving tray can place, and that registering the tray foods a
 * second time leaves its build table and costs unchanged.
 */
using System.Linq;
using System.Reflection;
using Xunit;

namespace TelnoRo.Tests;

public class ServingTrayTests : GameTest
{
    [Fact]
    public void PlacesDishesOnTheServingTray()
    {
        Host.Start();
        // Mod dishes are placed with particles and sparkles hidden, while vanilla Bread keeps both
        // shown.
        Assert.Equal("Placed Khinkali: costs 1 KhinkaliMod_Khinkali; particles hidden; sparkles hidden\n", Run("place KhinkaliMod_Khinkali"));
        Assert.Equal("Placed Mtsvadi: costs 1 SGC_Mtsvadi; particles hidden; sparkles hidden\n", Run("place SGC_Mtsvadi"));
        Assert.Equal("Placed Shoti: costs 1 SGC_Shoti; particles hidden; sparkles hidden\n", Run("place SGC_Shoti"));
        Assert.Equal("Placed Bread: costs 1 Bread; particles shown; sparkles shown\n", Run("place Bread"));
        // Coal is refused with an error and nothing is dropped or consumed.
        Assert.Equal("Error: Coal is not on the serving tray\nNothing lies here.\n", Run("place Coal", "drops"));
    }

    [Fact]
    public void RegisteringAgainKeepsOneOfEachDishAndBreadsOwnCost()
    {
        var plugin = Host.Start();
        // Runs the private registration a second time by reflection, as if the foods were
        // registered again.
        typeof(Plugin).GetMethod("RegisterServingTrayFoods", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
        var table = ZNetScene.instance.GetPrefab("Feaster").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        // Exactly four pieces with Bread first means no dish was added twice.
        Assert.Equal(new[] { "Bread", "KhinkaliMod_Khinkali", "SGC_Mtsvadi", "SGC_Shoti" }, table.m_pieces.Select(p => p.name));
        var bread = ZNetScene.instance.GetPrefab("Bread").GetComponent<Piece>().m_resources.Single();
        Assert.Equal(("Bread", 1), (bread.m_resItem.name, bread.m_amount));
        // Skip(1) passes over Bread, and each mod dish must cost its own ItemDrop, the same object
        // instance.
        foreach (var dish in table.m_pieces.Skip(1))
            Assert.Same(dish.GetComponent<ItemDrop>(), dish.GetComponent<Piece>().m_resources.Single().m_resItem);
    }
}
