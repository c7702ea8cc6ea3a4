// The host: plays the game's part for the TelnoRo plugin. It loads the plugin as the mod loader does,
// starts the game stand-in, lets the library announce its prefabs, then reads a player's commands from
// standard input, one a line, and prints what the game would show.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using TelnoRo;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// The piece made by the last build. Add, take, remove and look all act on it. It is kept until
    /// the next build, a remove or a new Load.
    /// </summary>
    private static GameObject s_target;
    /// <summary>
    /// Objects put down with place. The drops command leaves them out of its count, and their
    /// number sets the x position of the next one placed.
    /// </summary>
    private static readonly HashSet<GameObject> s_placed = new();
    /// <summary>
    /// Read again on each use, so it follows whichever ZNet.instance is current.
    /// </summary>
    private static long Player => ZNet.instance.GetUID();

    public static void Main()
    {
        Start();
        // Reads until the end of input. Run already ends each of its lines with a newline, so
        // Write adds none.
        for (string line; (line = Console.ReadLine()) != null;) Console.Write(Run(line));
    }

    public static Plugin Start()
    {
        Plugin plugin = Load();
        // Raised only after Load has returned. By then the library and the plugin have woken, so
        // anything they hooked to the event while waking hears it.
        PrefabManager.Instance.AnnounceVanillaPrefabs();
        return plugin;
    }

    /// <summary>Starts the game and loads the library, then the plugin that depends on it, each on a GameObject of its own.</summary>
    public static Plugin Load()
    {
        // Clears the host's own state so that Load can start over in the same process; any earlier
        // target and placed objects belong to the previous game.
        s_target = null;
        s_placed.Clear();
        Game.Start();
        // The library's object comes first. Its Awake creates PrefabManager, ItemManager and
        // PieceManager, so they exist before the plugin's component is added and woken on the next
        // line.
        new GameObject("Jotunn").AddComponent<Jotunn.Main>();
        return new GameObject("TelnoRo").AddComponent<Plugin>();
    }

    /// <summary>Runs one command and returns what it prints, a line each.</summary>
    public static string Run(string line)
    {
        // Splits off at most two parts, the command word and everything after it, so an argument
        // may hold spaces: "add NAME WITH SPACES" gives "add" and "NAME WITH SPACES".
        string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // The trim removes spaces that the two-way split can leave at the start of the argument.
        string argument = words.Length > 1 ? words[1].Trim() : "";
        var output = new List<string>();
        // Only an ArgumentException becomes an "Error:" line. Any other exception leaves Run, and
        // when called from Main it ends the input loop.
        try
        {
            switch (words.FirstOrDefault())
            {
                // A blank line has no words and prints nothing.
                case null: break;
                case "items": Items(output); break;
                case "build": Build(argument, output); break;
                case "add": Add(argument); break;
                case "take": Take(); break;
                // The target is forgotten after removal, so later commands report that nothing is
                // built instead of acting on the removed piece.
                case "remove": Target().GetComponent<WearNTear>().Remove(); s_target = null; output.Add("Removed."); break;
                case "wait":
                    // Rejects negative and non-numeric counts. For example, "wait 3" advances the
                    // clock in three steps of one second.
                    if (!int.TryParse(argument, out int seconds) || seconds < 0) throw new ArgumentException("wait takes a whole number of seconds");
                    for (int i = 0; i < seconds; i++) Time.Advance(1f);
                    break;
                case "look": Look(output); break;
                case "place": Place(argument, output); break;
                case "drops":
                    // Groups active item drops by name, leaving out those put down with place. Two
                    // loose drops named X print "2 X".
                    foreach (var group in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => !s_placed.Contains(d.gameObject)).GroupBy(d => d.name))
                        output.Add(group.Count() + " " + group.Key);
                    if (output.Count == 0) output.Add("Nothing lies here.");
                    break;
                default: throw new ArgumentException("Unknown command: " + words[0]);
            }
        }
        catch (ArgumentException ex) { output.Add("Error: " + ex.Message); }
        // Each output line gets its own newline; an empty list gives an empty string.
        return string.Concat(output.Select(o => o + Environment.NewLine));
    }

    /// <summary>
    /// The implicit bool test treats a destroyed target the same as no target.
    /// </summary>
    private static GameObject Target() => s_target ? s_target : throw new ArgumentException("Nothing is built; use build NAME first");

    private static void CheckItem(string name)
    {
        // Throws both when no prefab has the name and when the prefab has no ItemDrop. The
        // null-conditional gives null in the first case, and null tests false.
        if (!ZNetScene.instance.GetPrefab(name)?.GetComponent<ItemDrop>()) throw new ArgumentException("No item named " + name);
    }

    /// <summary>
    /// Two requirements, 5 of A and 2 of B, read "5 A, 2 B".
    /// </summary>
    private static string Cost(Piece.Requirement[] requirements) => string.Join(", ", requirements.Select(r => r.m_amount + " " + r.m_resItem.name));

    private static void Items(List<string> output)
    {
        foreach (var item in ItemManager.Instance.Items.Values)
        {
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Takes the first recipe whose result is this item's ItemDrop. When there is none, the
            // line says "no recipe".
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item == item.ItemDrop);
            output.Add($"{item.ItemPrefab.name} \"{shared.m_name}\": food {shared.m_food}, stamina {shared.m_foodStamina}, {shared.m_foodBurnTime} s, regen {shared.m_foodRegen}; " +
                (recipe ? $"recipe at {recipe.m_craftingStation?.name ?? "hand"} {recipe.m_minStationLevel}: {Cost(recipe.m_resources)}" : "no recipe") +
                "; " + Looks(item.ItemPrefab, shared.m_icons.FirstOrDefault()));
        }
        foreach (var custom in PieceManager.Instance.Pieces.Values)
        {
            var piece = custom.Piece;
            // The tool is the first game item whose build table lists the piece. When no item
            // does, First throws InvalidOperationException, which Run does not catch.
            var tool = ObjectDB.instance.m_items.First(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces?.m_pieces.Contains(custom.PiecePrefab) == true);
            output.Add($"{custom.PiecePrefab.name} \"{piece.m_name}\": piece in {tool.name}/{piece.m_category} at {piece.m_craftingStation?.name ?? "no station"}: {Cost(piece.m_resources)}; " +
                Looks(custom.PiecePrefab, piece.m_icon));
        }
    }

    private static string Looks(GameObject prefab, Sprite icon)
    {
        // Inactive children are searched too. The renderer count sums every level of every group:
        // two levels with 3 and 1 renderers give 4.
        var groups = prefab.GetComponentsInChildren<LODGroup>(true);
        return (icon ? $"icon {icon.texture.width}x{icon.texture.height}" : "no icon") + "; " +
            (groups.Length > 0 ? "LOD group with " + groups.Sum(g => g.GetLODs().Sum(l => l.renderers.Length)) + " renderers" : "no LOD group");
    }

    private static void Build(string name, List<string> output)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        // Only prefabs carrying a Piece can be built. The copy goes at the origin and replaces the
        // target; the earlier target stays in the world.
        if (!prefab || !prefab.GetComponent<Piece>()) throw new ArgumentException("No piece named " + name);
        s_target = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        output.Add("Built " + prefab.GetComponent<Piece>().m_name + ".");
    }

    private static void Add(string name)
    {
        CheckItem(name);
        var station = Target().GetComponent<CookingStation>();
        // An item whose name matches the station's fuel item goes in as fuel, and any other item
        // goes in to cook. A Fermenter is tried only when there is no CookingStation.
        if (station && station.m_fuelItem && station.m_fuelItem.name == name) station.RPC_AddFuel(Player);
        else if (station) station.RPC_AddItem(Player, name);
        else if (Target().GetComponent<Fermenter>() is Fermenter fermenter) fermenter.RPC_AddItem(Player, name);
        else throw new ArgumentException("Nothing can be added to " + Target().name);
    }

    private static void Take()
    {
        var station = Target().GetComponent<CookingStation>();
        if (station) station.OnInteract();
        else if (Target().GetComponent<Fermenter>() is Fermenter fermenter) fermenter.RPC_Tap(Player);
        else throw new ArgumentException("Nothing can be taken from " + Target().name);
    }

    private static void Look(List<string> output)
    {
        // A Fermenter is checked first and reports only its status; the slot details below are for
        // cooking stations.
        if (Target().GetComponent<Fermenter>() is Fermenter fermenter) { output.Add("Fermenter: " + fermenter.GetStatus()); return; }
        var station = Target().GetComponent<CookingStation>();
        if (!station) throw new ArgumentException("Nothing to look at on " + Target().name);
        output.Add(station.GetHoverText());
        foreach (var slot in station.m_slots)
        {
            // A slot's first child is read as the item on it; a slot with no children reads
            // "empty".
            string item = slot.childCount > 0 ? slot.GetChild(0).name : "empty";
            // Inactive children are included. The visual reads hidden when no renderer is enabled,
            // including when there are none.
            bool shown = slot.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled);
            var audio = slot.GetComponent<AudioSource>();
            // Every slot needs a ParticleSystem and an AudioSource, or this line throws
            // NullReferenceException. Sizzle counts as on only while the source is playing and not
            // muted.
            output.Add($"{slot.name}: {item}{(item != "empty" ? shown ? ", visual shown" : ", visual hidden" : "")}; smoke {(slot.GetComponent<ParticleSystem>().emission.enabled ? "on" : "off")}; " +
                $"sizzle {(audio.isPlaying && !audio.mute ? "on" : "off")}");
        }
        if (station.m_haveFuelObject) output.Add("Ember glow " + (station.m_haveFuelObject.activeSelf ? "shown" : "hidden"));
    }

    private static void Place(string name, List<string> output)
    {
        // Looks up the build table of the prefab named Feaster. A missing prefab or ItemDrop
        // throws NullReferenceException, which Run does not catch.
        var table = ZNetScene.instance.GetPrefab("Feaster").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        var prefab = table.m_pieces.FirstOrDefault(p => p.name == name) ?? throw new ArgumentException(name + " is not on the serving tray");
        // x is the number already placed: the first lands at x 0 and the third at x 2, all at z 2.
        var placed = UnityEngine.Object.Instantiate(prefab, new Vector3(s_placed.Count, 0, 2), Quaternion.identity);
        s_placed.Add(placed);
        var drop = placed.GetComponent<ItemDrop>();
        // Runs before the Piece and the ItemDrop are read below, so the output reflects them after
        // MakePiece.
        drop.MakePiece();
        var piece = placed.GetComponent<Piece>();
        // Sparkles read hidden only when the drop has a disabled-piece object and that object is
        // inactive.
        output.Add($"Placed {piece.m_name}: costs {Cost(piece.m_resources)}; particles {(placed.GetComponent<ParticleSystemRenderer>().enabled ? "shown" : "hidden")}; " +
            $"sparkles {(drop.m_pieceDisabledObj && !drop.m_pieceDisabledObj.activeSelf ? "hidden" : "shown")}");
    }
}
