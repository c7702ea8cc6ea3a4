/*
 * Checks that loading the plugin registers every item and piece with the expected stats, recipes,
 * icons and LOD groups, and that registration is all-or-nothing. Client tests read the host log
 * and the "items" command. The server test runs the same assembly as a separate headless process.
 * Failure tests call Host.Load, damage the vanilla prefabs or assets, then fire the vanilla-prefab
 * announcement themselves so registration runs against the change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using Xunit;

namespace TelnoRo.Tests;

public class RegistrationTests : GameTest
{
    [Fact]
    public void ClientRegistersAllTheFood()
    {
        Host.Start();
        Assert.DoesNotContain("registration failed", Log);
        foreach (string line in new[] { "Registered minced meat and Khinkali", "Registered Makali (six slots, coal)", "Registered Shoti:",
            "Verified authored/native LOD protection", "Registered Khinkali, Mtsvadi and Shoti in the serving tray." })
            Assert.Contains(line, Log);
        string items = Run("items");
        Assert.Contains("KhinkaliMod_MincedMeat \"Minced meat\": food 0, stamina 0, 0 s, regen 0; recipe at piece_preptable 1: 1 DeerMeat, 1 RawMeat, 1 LoxMeat; icon 64x64; LOD group with 1 renderers", items);
        Assert.Contains("KhinkaliMod_Khinkali \"Khinkali\": food 80, stamina 35, 1500 s, regen 5; recipe at piece_cauldron 4: 1 KhinkaliMod_MincedMeat, 2 BarleyFlour;", items);
        Assert.Contains("SGC_MtsvadiRaw \"Mtsvadi (raw)\": food 0, stamina 0, 0 s, regen 0; recipe at piece_preptable 1: 1 RawMeat, 1 Onion;", items);
        Assert.Contains("SGC_Mtsvadi \"Mtsvadi\": food 65, stamina 40, 1500 s, regen 4; no recipe;", items);
        Assert.Contains("recipe at piece_preptable 2: 6 BarleyFlour;", items);
        Assert.Contains("SGC_ShotiDough \"Shoti dough\": food 0, stamina 0, 0 s, regen 0; recipe at piece_preptable 2: 10 BarleyFlour, 1 SGC_ShotiStarter; no icon; LOD group", items);
        Assert.Contains("SGC_Shoti \"Shoti\": food 25, stamina 80, 1200 s, regen 5; no recipe; icon 64x64;", items);
        Assert.Contains("SGC_Makali \"Makali\": piece in Hammer/Crafting at forge: 4 Iron, 8 Silver; icon 64x64; LOD group with 2 renderers", items);
        // Nine entries carry an LOD group on a client, matching the nine "no LOD group" lines the
        // headless server prints.
        Assert.Equal(9, items.Split('\n').Count(l => l.Contains("LOD group with")));
    }

    [Fact]
    public void DedicatedServerRegistersWithoutGraphics()
    {
        // Runs the test host assembly in its own dotnet process, with input and output redirected
        // so commands can be piped in.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(Host).Assembly.Location);
        start.ArgumentList.Add("-nographics");
        using var server = Process.Start(start);
        server.StandardInput.WriteLine("items");
        // Closing standard input ends the command stream, and ReadToEnd then waits until the
        // process closes its output.
        server.StandardInput.Close();
        string output = server.StandardOutput.ReadToEnd();
        server.WaitForExit();
        Assert.Contains("Registered Khinkali, Mtsvadi and Shoti in the serving tray.", output);
        // Without graphics, the verification log line, icons and LOD groups are all absent, yet
        // all nine entries are still registered.
        Assert.DoesNotContain("Verified", output);
        Assert.DoesNotContain("icon 64x64", output);
        Assert.DoesNotContain("LOD group with", output);
        Assert.Equal(9, output.Split('\n').Count(l => l.Contains("no icon; no LOD group")));
    }

    [Fact]
    public void MissingVanillaPrefabFailsBeforeAnythingIsRegistered()
    {
        // Load, unlike Start, leaves registration pending until AnnounceVanillaPrefabs is called
        // below.
        Host.Load();
        // LoxMeat is an ingredient in the minced meat recipe, so removing it must stop
        // registration.
        ZNetScene.instance.m_namedPrefabs.Remove("LoxMeat");
        PrefabManager.Instance.AnnounceVanillaPrefabs();
        Assert.Single(Log.Split('\n'), l => l.Contains("TelnoRo registration failed") && l.Contains("Required vanilla prefab missing: LoxMeat"));
        // A failure leaves neither items nor pieces behind, so nothing is half-registered.
        Assert.Empty(ItemManager.Instance.Items);
        Assert.Empty(PieceManager.Instance.Pieces);
    }

    /// <summary>
    /// The first case has four position numbers rather than whole x,y,z triples. The second has one
    /// vertex, but its triangle indexes vertex 1 and repeats vertex 0. The third is not PNG data.
    /// </summary>
    [Theory]
    [InlineData("KhinkaliMod_MincedMeat.mesh.json", "{\"positions\":[0,0,0,1],\"normals\":[],\"uv\":[],\"triangles\":[]}", "Invalid vertex data: KhinkaliMod_MincedMeat")]
    [InlineData("KhinkaliMod_MincedMeat.mesh.json", "{\"positions\":[0,0,0],\"normals\":[0,1,0],\"uv\":[0,0],\"triangles\":[0,0,1]}", "Invalid topology/UVs: KhinkaliMod_MincedMeat")]
    [InlineData("MincedMeat_BaseColor.png", "not a picture", "Invalid PNG: MincedMeat_BaseColor.png")]
    public void BrokenAssetFailsRegistration(string file, string content, string error)
    {
        var plugin = Host.Load();
        string assets = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Assets");
        // Works on a temporary copy so the shipped assets stay intact while one file is
        // overwritten.
        string copy = Directory.CreateTempSubdirectory().FullName;
        foreach (string path in Directory.GetFiles(assets)) File.Copy(path, Path.Combine(copy, Path.GetFileName(path)));
        File.WriteAllText(Path.Combine(copy, file), content);
        // Redirects the private assetDirectory field by reflection to the damaged copy before
        // registration fires.
        typeof(Plugin).GetField("assetDirectory", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin, copy);
        PrefabManager.Instance.AnnounceVanillaPrefabs();
        Directory.Delete(copy, true);
        Assert.Contains("TelnoRo registration failed. System.IO.InvalidDataException: " + error, Log);
        Assert.Empty(ItemManager.Instance.Items);
    }
}
