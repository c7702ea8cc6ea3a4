// Stand-in for the game Valheim (its assembly, global namespace as the plugin uses it), which cannot be
// had here: not the real game. The network objects and their synced values, the prefabs and items, the
// pieces, the cooking station and the fermenter, and a plain set of vanilla content that Game.Start makes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's networking, item, piece, cooking-station and fermenter classes in simplified
/// form. Synced values live in an in-memory ZDO that each ZNetView makes for itself. The stations
/// tick through InvokeRepeating and read and write their slots, fuel and times in that ZDO.
/// Game.Start builds a fixed set of prefabs, recipes and stations under one inactive holder, which
/// ZNetScene and ObjectDB then list.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>The same hash in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_content = "content".GetStableHashCode();
}

public sealed class ZNet
{
    public static readonly ZNet instance = new();
    /// <summary>
    /// Returns Unity's Time.time, the local time since start, where the game's ZNet gives the
    /// network time synced with the server.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
    /// <summary>
    /// Always 1 in this stub, where the game gives the session's own ID. Since ZNetView.Awake sets
    /// this same value as owner, IsOwner is true for every view here.
    /// </summary>
    public long GetUID() => 1;
}

/// <summary>A network object's synced values. A string, a float and an int under one key are separate values.</summary>
public sealed class ZDO
{
    private readonly Dictionary<int, string> m_strings = new();
    private readonly Dictionary<int, float> m_floats = new();
    private readonly Dictionary<int, int> m_ints = new();
    private long m_owner;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public string GetString(string name, string defaultValue = "") => m_strings.GetValueOrDefault(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.GetValueOrDefault(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.GetValueOrDefault(hash, defaultValue);
    public void Set(string name, string value) => m_strings[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => m_floats[name.GetStableHashCode()] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => m_ints[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        // Each view makes its own empty ZDO here, so no values are shared between views. In the
        // game the ZDO comes from ZNetScene's ZDO system rather than being made by the view.
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZNet.instance.GetUID());
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.GetOwner() == ZNet.instance.GetUID();
    public ZDO GetZDO() => m_zdo;
}

public sealed class ZNetScene
{
    public static ZNetScene instance;
    public readonly Dictionary<string, GameObject> m_namedPrefabs = new();
    public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name);
}

public sealed class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new();
    public readonly List<Recipe> m_recipes = new();
}

public class StatusEffect : ScriptableObject { }

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, Tool }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen, m_weight = 1f;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value;
            public bool m_teleportable = true, m_isDrink, m_useDurability;
            public StatusEffect m_consumeStatusEffect;
            public ItemDrop m_appendToolTip;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new();
        public int m_stack = 1, m_quality = 1;
    }

    public ItemData m_itemData = new();
    public GameObject m_pieceDisabledObj;

    /// <summary>The item is placed as a piece: its m_pieceDisabledObj is hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakePiece()
    {
        if (m_pieceDisabledObj) m_pieceDisabledObj.SetActive(false);
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "", m_category = "";
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true, m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class WearNTear : MonoBehaviour
{
    /// <summary>Runs when the piece is removed, before it is destroyed.</summary>
    public Action m_onDestroyed;
    public GameObject m_new, m_worn, m_broken, m_wet;
    public GameObject[] m_fragmentRoots = Array.Empty<GameObject>();
    public bool m_autoCreateFragments, m_noRoofWear = true;
    public float m_health = 100f;
    public List<Renderer> m_nonSolidRenderers = new();

    public void Remove()
    {
        m_onDestroyed?.Invoke();
        UnityEngine.Object.DestroyImmediate(gameObject);
    }
}

public class Switch : MonoBehaviour
{
    public string m_hoverText = "";
}

public class ZSFX : MonoBehaviour { }

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public GameObject[] Create(Vector3 position, Quaternion rotation) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab).Select(e => UnityEngine.Object.Instantiate(e.m_prefab, position, rotation)).ToArray();
}

public class Smelter : MonoBehaviour
{
    public EffectList m_fuelAddedEffects = new();
}

/// <summary>
/// Cooks items in slots kept in the ZDO: "slot"+i holds the item name (string) and its cook time (float),
/// "slotstatus"+i 0 cooking, 1 done, 2 burnt.
/// </summary>
public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public float m_cookTime = 10f;
    }

    [Serializable]
    public class ItemMessage
    {
        public ItemDrop m_item;
        public string m_message = "";
    }

    public string m_name = "", m_addItemTooltip = "", m_fullyCookedTooltip = "", m_noCookableItemsMessage = "";
    public bool m_requireFire, m_useFuel, m_useFueldWhileEmpty, m_canOvercookItems, m_canGiveBonusYield, m_moveObjectWhileCooking;
    public ItemDrop m_fuelItem, m_overCookedItem;
    public int m_maxFuel = 10, m_secPerFuel = 5000;
    public List<ItemConversion> m_conversion = new();
    public List<ItemMessage> m_incompatibleItems = new();
    public Transform[] m_slots = Array.Empty<Transform>(), m_fireCheckPoints = Array.Empty<Transform>();
    public Transform m_spawnPoint;
    public float m_spawnForce = 5f;
    public ParticleSystem[] m_donePS = Array.Empty<ParticleSystem>(), m_burntPS = Array.Empty<ParticleSystem>();
    public EffectList m_addEffect = new(), m_doneEffect = new(), m_overcookedEffect = new(), m_pickEffector = new(), m_fuelAddedEffects = new();
    public GameObject m_haveFireObject, m_cookingObject, m_haveFuelObject;
    public Switch m_addFoodSwitch, m_addFuelSwitch;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview.IsValid()) return;
        InvokeRepeating("UpdateCooking", 1f, 1f);
        var wear = GetComponent<WearNTear>();
        if (wear) wear.m_onDestroyed += DropAllItems;
    }

    private ZDO Zdo => m_nview.GetZDO();
    private string Slot(int i) => Zdo.GetString("slot" + i);
    private int FirstSlot(Func<int, bool> match) => Enumerable.Range(0, m_slots.Length).Where(match).DefaultIfEmpty(-1).First();
    private int DoneSlot() => FirstSlot(i => Slot(i) != "" && Zdo.GetInt("slotstatus" + i) is 1 or 2);
    private void SetSlot(int i, string item, float time, int status) { Zdo.Set("slot" + i, item); Zdo.Set("slot" + i, time); Zdo.Set("slotstatus" + i, status); }
    private void Spawn(string item, int amount)
    {
        var prefab = ZNetScene.instance.GetPrefab(item);
        for (int n = 0; n < amount; n++) UnityEngine.Object.Instantiate(prefab, m_spawnPoint.position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCooking()
    {
        float dt = GetDeltaTime();
        // Fire counts as lit whenever fuel is not used or some remains. This stub ignores
        // m_requireFire and m_fireCheckPoints, while the game also checks for a fire at those
        // points.
        bool fireLit = !m_useFuel || GetFuel() > 0;
        if (m_useFuel && fireLit && (m_useFueldWhileEmpty || FirstSlot(i => Slot(i) != "") >= 0))
            SetFuel(Math.Max(0, GetFuel() - dt / m_secPerFuel));
        for (int i = 0; fireLit && i < m_slots.Length; i++)
        {
            string item = Slot(i);
            var conversion = m_conversion.Find(c => c.m_from.name == item || c.m_to.name == item);
            if (conversion == null) continue;
            float time = Zdo.GetFloat("slot" + i) + dt;
            int status = Zdo.GetInt("slotstatus" + i);
            if (status == 0 && time >= conversion.m_cookTime)
            {
                SetSlot(i, conversion.m_to.name, time, 1);
                m_doneEffect.Create(m_slots[i].position, Quaternion.identity);
            }
            else if (status == 1 && m_canOvercookItems && m_overCookedItem && time >= 2 * conversion.m_cookTime)
            {
                SetSlot(i, m_overCookedItem.name, time, 2);
                m_overcookedEffect.Create(m_slots[i].position, Quaternion.identity);
            }
            else Zdo.Set("slot" + i, time);
        }
        UpdateVisual(fireLit);
    }

    /// <summary>Seconds since the last call; the time of the call is kept in the ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetDeltaTime()
    {
        float now = (float)ZNet.instance.GetTimeSeconds();
        float last = Zdo.GetFloat("StartTime", now);
        Zdo.Set("StartTime", now);
        return now - last;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetFuel() => Zdo.GetFloat("fuel");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetFuel(float fuel) => Zdo.Set("fuel", fuel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisual(bool fireLit)
    {
        for (int i = 0; i < m_slots.Length; i++) SetSlotVisual(i, Slot(i), fireLit, Zdo.GetInt("slotstatus" + i));
        if (m_haveFireObject) m_haveFireObject.SetActive(fireLit);
        if (m_haveFuelObject) m_haveFuelObject.SetActive(GetFuel() > 0);
    }

    /// <summary>Shows a copy of the item's attach_cook child (else attach) in the slot, and its smoke while the fire burns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSlotVisual(int slot, string item, bool fireLit, int status)
    {
        Transform place = m_slots[slot];
        Transform shown = place.childCount > 0 ? place.GetChild(0) : null;
        if ((shown ? shown.name : "") != item)
        {
            if (shown) UnityEngine.Object.DestroyImmediate(shown.gameObject);
            GameObject prefab = item == "" ? null : ZNetScene.instance.GetPrefab(item);
            Transform visual = prefab ? prefab.transform.Find("attach_cook") ?? prefab.transform.Find("attach") : null;
            if (visual) UnityEngine.Object.Instantiate(visual.gameObject, place, false).name = item;
        }
        var smoke = place.GetComponent<ParticleSystem>();
        if (smoke) smoke.emission.enabled = fireLit && item != "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string HoverText() => m_name + "\n[E] " + (DoneSlot() >= 0 ? m_fullyCookedTooltip : m_addItemTooltip);

    public string GetHoverText() => HoverText();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract()
    {
        // Calls the handler directly with the local ID instead of sending an RPC through the
        // network view. It also takes no arguments, unlike the game's OnInteract(Humanoid user,
        // bool hold, bool alt).
        RPC_RemoveDoneItem(ZNet.instance.GetUID(), transform.position, m_canGiveBonusYield ? 2 : 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddFuel(long sender)
    {
        SetFuel(GetFuel() + 1);
        m_fuelAddedEffects.Create(transform.position, Quaternion.identity);
    }

    /// <summary>Puts the item into the first free slot if a conversion takes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddItem(long sender, string itemName)
    {
        int slot = FirstSlot(i => Slot(i) == "");
        if (slot < 0 || !m_conversion.Any(c => c.m_from.name == itemName)) return;
        SetSlot(slot, itemName, 0f, 0);
        m_addEffect.Create(m_slots[slot].position, Quaternion.identity);
    }

    /// <summary>Spawns amount of the first done or burnt slot's item and empties the slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        int slot = DoneSlot();
        if (slot < 0) return;
        Spawn(Slot(slot), amount);
        SetSlot(slot, "", 0f, 0);
        m_pickEffector.Create(m_spawnPoint.position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllItems()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (Slot(i) != "") { Spawn(Slot(i), 1); SetSlot(i, "", 0f, 0); }
    }
}

/// <summary>Ferments one item at a time; its content is the stable hash of the item's name under ZDOVars.s_content.</summary>
public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public int m_producedItems = 4;
    }

    public enum Status { Empty, Fermenting, Ready }

    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Status GetStatus()
    {
        if (m_nview.GetZDO().GetInt(ZDOVars.s_content) == 0) return Status.Empty;
        double fermented = ZNet.instance.GetTimeSeconds() - m_nview.GetZDO().GetFloat("StartTime");
        return fermented > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public void RPC_AddItem(long sender, string name)
    {
        if (GetStatus() != Status.Empty || !m_conversion.Any(c => c.m_from.name == name)) return;
        m_nview.GetZDO().Set(ZDOVars.s_content, name.GetStableHashCode());
        m_nview.GetZDO().Set("StartTime", (float)ZNet.instance.GetTimeSeconds());
    }

    /// <summary>Taps a ready fermenter: spawns m_producedItems of m_to and empties it.</summary>
    public void RPC_Tap(long sender)
    {
        if (GetStatus() != Status.Ready) return;
        int content = m_nview.GetZDO().GetInt(ZDOVars.s_content);
        var conversion = m_conversion.Find(c => c.m_from.name.GetStableHashCode() == content);
        for (int i = 0; conversion != null && i < conversion.m_producedItems; i++)
            UnityEngine.Object.Instantiate(conversion.m_to.gameObject, transform.position, Quaternion.identity);
        m_nview.GetZDO().Set(ZDOVars.s_content, 0);
    }
}

/// <summary>Starts the game: its prefabs in plain form, under one inactive holder.</summary>
public static class Game
{
    public static Transform PrefabHolder { get; private set; }

    public static void Start()
    {
        var holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        PrefabHolder = holder.transform;
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();

        foreach (string name in new[] { "RawMeat", "DeerMeat", "LoxMeat", "BarleyFlour", "Onion", "Coal", "Wood", "Iron", "Silver", "BreadDough" }) Item(name, .3f);
        Item("Cloudberry", .1f);
        Tool("Hammer");
        var bread = Item("Bread", .3f);
        var breadPiece = bread.AddComponent<Piece>();
        breadPiece.m_name = "Bread";
        breadPiece.m_resources = new[] { new Piece.Requirement { m_resItem = bread.GetComponent<ItemDrop>(), m_amount = 1 } };
        bread.AddComponent<WearNTear>();
        Tool("Feaster").m_pieces.Add(bread);

        foreach (string name in new[] { "piece_preptable", "piece_cauldron", "forge" })
        {
            var station = Prefab(name);
            station.AddComponent<Piece>().m_name = name;
            station.AddComponent<CraftingStation>().m_name = name;
        }
        ObjectDB.instance.m_recipes.Add(new Recipe {
            name = "Recipe_BreadDough", m_item = Drop("BreadDough"), m_minStationLevel = 2,
            m_craftingStation = ZNetScene.instance.GetPrefab("piece_cauldron").GetComponent<CraftingStation>(),
            m_resources = new[] { new Piece.Requirement { m_resItem = Drop("BarleyFlour"), m_amount = 10 } } });

        Cooker("piece_cookingstation_iron", 2).m_name = "Iron cooking station";
        var oven = Cooker("piece_oven", 4);
        oven.m_name = "Stone oven"; oven.m_addItemTooltip = "Bake"; oven.m_fullyCookedTooltip = "Take";
        oven.m_useFuel = true; oven.m_fuelItem = Drop("Wood"); oven.m_canGiveBonusYield = true;
        oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("BreadDough"), m_to = Drop("Bread"), m_cookTime = 50f });
        Prefab("smelter").AddComponent<Smelter>().m_fuelAddedEffects = Effects("smelter_fuel");
        var fermenter = Prefab("fermenter");
        fermenter.AddComponent<Piece>().m_name = "Fermenter";
        fermenter.AddComponent<WearNTear>();
        fermenter.AddComponent<Fermenter>();
        new AudioClip { name = "Sizzle_FleshBurning_Loop" };
    }

    private static ItemDrop Drop(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<ItemDrop>();

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static GameObject Prefab(string name)
    {
        var go = Child(PrefabHolder.gameObject, name);
        go.AddComponent<ZNetView>();
        ZNetScene.instance.m_namedPrefabs[name] = go;
        return go;
    }

    private static GameObject Item(string name, float size)
    {
        var go = Prefab(name);
        go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = Vector3.one * size;
        go.AddComponent<ParticleSystemRenderer>();
        var attach = Child(go, "attach");
        var mesh = new Mesh { name = name, vertices = new[] { Vector3.one * (-size / 2), Vector3.one * (size / 2) } };
        mesh.RecalculateBounds();
        attach.AddComponent<MeshFilter>().sharedMesh = mesh;
        attach.AddComponent<MeshRenderer>().sharedMaterial = new Material("_Color", "_BumpMap", "_MetallicGlossMap", "_Metallic", "_Glossiness", "_EmissionMap", "_EmissionColor") { name = name };
        Child(go, "ItemSparkles");
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    private static PieceTable Tool(string name)
    {
        var table = Child(PrefabHolder.gameObject, "_" + name + "PieceTable").AddComponent<PieceTable>();
        var tool = Item(name, .3f).GetComponent<ItemDrop>();
        tool.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        tool.m_itemData.m_shared.m_buildPieces = table;
        return table;
    }

    /// <summary>An effect list with a sound and a visual effect.</summary>
    private static EffectList Effects(string name)
    {
        var sound = Child(PrefabHolder.gameObject, "sfx_" + name);
        sound.AddComponent<ZSFX>();
        sound.AddComponent<AudioSource>();
        var visual = Child(PrefabHolder.gameObject, "vfx_" + name);
        visual.AddComponent<ParticleSystem>();
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sound }, new EffectList.EffectData { m_prefab = visual } } };
    }

    private static CookingStation Cooker(string name, int slots)
    {
        var go = Prefab(name);
        go.AddComponent<Piece>().m_name = name;
        go.AddComponent<WearNTear>();
        var station = go.AddComponent<CookingStation>();
        station.m_slots = Enumerable.Range(0, slots).Select(i =>
        {
            var slot = Child(go, "slot" + i);
            slot.AddComponent<ParticleSystem>();
            slot.AddComponent<AudioSource>();
            return slot.transform;
        }).ToArray();
        station.m_spawnPoint = Child(go, "spawn").transform;
        station.m_addEffect = Effects(name + "_add");
        station.m_doneEffect = Effects(name + "_done");
        station.m_overcookedEffect = Effects(name + "_overcooked");
        station.m_pickEffector = Effects(name + "_pick");
        return station;
    }
}
