/*
 * Adds Georgian foods, their ingredients and a charcoal brazier to the game through Jotunn once
 * vanilla prefabs exist. Awake hooks RegisterItems, which runs once. It builds minced meat and
 * Khinkali, then the Makali chain, then the Shoti chain, then adds LOD groups, and last makes
 * three foods placeable from the serving tray. Each item clones a vanilla template, hides the
 * template's visuals and colliders, and builds a new model from JSON mesh files and PNGs in an
 * Assets folder beside the assembly. When there is no graphics device, meshes still set the
 * collider sizes, but renderers, materials and icons are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelnoRo;

/// <summary>
/// Jotunn's compatibility check requires every peer to run the mod, with versions compared down to
/// the patch number.
/// </summary>
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
[BepInPlugin(Guid, "TelnoRo", Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves both as the BepInEx plugin id and as the Harmony instance id in Awake.
    /// </summary>
    public const string Guid = "private.khinkali.food";
    public const string Version = "0.3.3";
    /// <summary>
    /// Set in Awake; every file loader combines its filename with this path, so none of them can
    /// run before Awake.
    /// </summary>
    private string assetDirectory;

    /// <summary>
    /// For each listed item that has no LODGroup anywhere, including on inactive children, adds a
    /// single-level group over its visible mesh renderers. Items whose model came from BuildModel
    /// already carry a group and are skipped. The Khinkali and minced meat built by CreateItem get
    /// theirs here. This must run after RegisterMakali and RegisterShoti, because it looks up the
    /// items those methods register.
    /// </summary>
    private void ProtectAllFoodLODs()
    {
        // Without a graphics device no renderers were built, so there is nothing to group.
        if (!HasGraphics) return;

        foreach (string name in new[] {
            "KhinkaliMod_Khinkali", "KhinkaliMod_MincedMeat",
            "SGC_MtsvadiRaw", "SGC_Mtsvadi", "SGC_ShotiStarterMix", "SGC_ShotiStarter", "SGC_ShotiDough", "SGC_Shoti"
        })
        {
            GameObject prefab = ItemManager.Instance.GetItem(name).ItemPrefab;
            if (prefab.GetComponentInChildren<LODGroup>(true)) continue;

            Transform attach = prefab.transform.Find("attach");
            // Prefers the "attach" child (the new model for these items) and falls back to the
            // prefab root when there is none.
            GameObject visual = attach ? attach.gameObject : prefab;
            // Renderers that CreateItem disabled on the template are excluded, because only
            // enabled renderers on active objects are kept; activeSelf checks only the renderer's
            // own object, not its parents.
            Renderer[] renderers = visual.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r.enabled && r.gameObject.activeSelf).Cast<Renderer>().ToArray();
            // The exception escapes to RegisterItems' catch, so serving tray registration is
            // skipped too.
            if (renderers.Length == 0) throw new InvalidOperationException("No dropped food renderer: " + name);

            // With a 0.001 screen-relative height, the model is culled only when it covers less
            // than 0.1% of the screen height.
            LODGroup lod = visual.AddComponent<LODGroup>();
            lod.SetLODs(new[] { new LOD(0.001f, renderers) }); // Always retain the exact runtime visual.
            lod.RecalculateBounds();
        }
        Logger.LogInfo("Verified authored/native LOD protection for all eight food and ingredient items.");
    }

    /// <summary>
    /// Builds the raw and cooked skewers and the Makali piece from Makali_Mtsvadi.assets.json, then
    /// registers all three. The piece is built before registration and holds the two ItemDrop
    /// references directly in its conversion.
    /// </summary>
    private void RegisterMakali()
    {
        // Newtonsoft maps the JSON onto the public-field classes at the end of Plugin; a missing
        // file throws here.
        AssetManifest manifest = JsonConvert.DeserializeObject<AssetManifest>(File.ReadAllText(Path.Combine(assetDirectory, "Makali_Mtsvadi.assets.json")));
        CustomItem rawSkewer = CreateSkewer(false, manifest);
        CustomItem cookedSkewer = CreateSkewer(true, manifest);
        CustomPiece makali = CreateMakali(rawSkewer.ItemDrop, cookedSkewer.ItemDrop, manifest);
        try
        {
            // The check short-circuits: if the raw skewer fails, neither the cooked skewer nor the
            // piece is added.
            if (!ItemManager.Instance.AddItem(rawSkewer) || !ItemManager.Instance.AddItem(cookedSkewer) ||
                !PieceManager.Instance.AddPiece(makali)) throw new InvalidOperationException("Could not register Makali recipe chain.");
        }
        catch
        {
            // Removal runs on all three objects whichever of them were added, then the rethrow
            // lets RegisterItems log the failure and skip the later steps.
            PieceManager.Instance.RemovePiece(makali);
            ItemManager.Instance.RemoveItem(rawSkewer);
            ItemManager.Instance.RemoveItem(cookedSkewer);
            throw;
        }
        Logger.LogInfo("Registered Makali (six slots, coal) and raw/cooked Mtsvadi.");
    }

    /// <summary>
    /// Clones RawMeat as either the raw skewer (prep table level 1, one RawMeat and one Onion) or
    /// the cooked one (no recipe, so it comes only from the Makali conversion). It replaces the
    /// template model with the manifest model for the id and sizes a box collider to that model.
    /// </summary>
    private CustomItem CreateSkewer(bool cooked, AssetManifest manifest)
    {
        string id = cooked ? "SGC_Mtsvadi" : "SGC_MtsvadiRaw";
        var config = new ItemConfig { Name = cooked ? "Mtsvadi" : "Mtsvadi (raw)",
            Description = cooked ? "Juicy pork, marinated with onion and grilled slowly over charcoal." : "Five hand-cut pieces of marinated pork. Ready for the Makali.",
            StackSize = 20, Weight = 1.0f, Amount = 1,
            CraftingStation = cooked ? null : "piece_preptable", MinStationLevel = 1,
            Requirements = cooked ? Array.Empty<RequirementConfig>() : new[] { new RequirementConfig("RawMeat", 1, 0, true), new RequirementConfig("Onion", 1, 0, true) } };
        var item = new CustomItem(id, "RawMeat", config);
        GameObject prefab = item.ItemPrefab;
        var data = item.ItemDrop.m_itemData; var shared = data.m_shared;
        shared.m_itemType = cooked ? ItemDrop.ItemData.ItemType.Consumable : ItemDrop.ItemData.ItemType.Material;
        // Cooked stats: 65 health, 40 stamina, 1500 seconds and 4 regeneration. Raw stays at zero
        // and is a Material, so it cannot be eaten.
        shared.m_food = cooked ? 65 : 0; shared.m_foodStamina = cooked ? 40 : 0; shared.m_foodEitr = 0; shared.m_foodBurnTime = cooked ? 1500 : 0;
        shared.m_foodRegen = cooked ? 4 : 0; shared.m_maxStackSize = 20; shared.m_weight = 1f; shared.m_teleportable = true;
        shared.m_maxQuality = 1; shared.m_isDrink = false; shared.m_consumeStatusEffect = null; shared.m_appendToolTip = null;
        shared.m_useDurability = false; shared.m_value = 0; data.m_stack = 1; data.m_quality = 1;

        // DestroyImmediate removes the groups at once, so no later LODGroup lookup on this prefab
        // sees them.
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
        foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = false;
        foreach (SkinnedMeshRenderer renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)) renderer.enabled = false;
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        // Renaming the template's attach points makes transform.Find("attach"), used below and in
        // RegisterServingTrayFoods, return the new visual child.
        foreach (string old in new[] { "attach", "attach_cook" }) { Transform t = prefab.transform.Find(old); if (t) t.name = "unused_" + old; }
        // Resetting the root scale keeps the model's mesh-space bounds equal to its size in the
        // world.
        prefab.transform.localScale = Vector3.one;

        GameObject visual = Child(prefab, "attach", Vector3.zero);
        // First throws if the manifest has no entry with this id.
        AssetEntry asset = manifest.assets.First(a => a.name == id);
        Bounds bounds = BuildModel(visual, asset);
        // BuildModel places every part at the origin with unit scale, and the visual sits at the
        // prefab origin, so the mesh bounds line up with the model.
        var box = prefab.AddComponent<BoxCollider>(); box.center = bounds.center; box.size = bounds.size;
        Rigidbody body = prefab.GetComponent<Rigidbody>(); if (body) body.mass = 1f;
        // The template's RawMeat icon remains when there is no graphics device.
        if (HasGraphics) shared.m_icons = new[] { LoadIcon(id) };
        return item;
    }

    /// <summary>
    /// Clones the iron cooking station and strips its children and LOD groups. It then reconfigures
    /// the CookingStation as a coal-fuelled brazier with six slots that turns raw skewers into
    /// cooked ones. It is built with the hammer near a forge from 4 Iron and 8 Silver.
    /// </summary>
    private CustomPiece CreateMakali(ItemDrop raw, ItemDrop cooked, AssetManifest manifest)
    {
        GameObject cookingStation = PrefabManager.Instance.GetPrefab("piece_cookingstation_iron");
        // Read from the vanilla prefab, not the clone, so its slots and effects survive when the
        // clone's children are destroyed below.
        CookingStation vanilla = cookingStation.GetComponent<CookingStation>();
        var piece = new CustomPiece("SGC_Makali", "piece_cookingstation_iron", new PieceConfig {
            Name = "Makali", Description = "A charcoal brazier for six Mtsvadi skewers. Load coal on the left.",
            PieceTable = "Hammer", Category = "Crafting", CraftingStation = "forge",
            Requirements = new[] { new RequirementConfig("Iron", 4, 0, true), new RequirementConfig("Silver", 8, 0, true) } });
        GameObject prefab = piece.PiecePrefab;
        prefab.transform.localScale = Vector3.one;

        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
        // The child list is copied to an array first, because destroying children while
        // enumerating the transform would change the collection being walked.
        foreach (Transform child in prefab.transform.Cast<Transform>().ToArray()) UnityEngine.Object.DestroyImmediate(child.gameObject);
        CookingStation station = prefab.GetComponent<CookingStation>();
        station.m_name = "Makali";
        // Coal replaces fire. At 180 seconds per unit, a full load of 10 coal burns for 1800
        // seconds.
        station.m_requireFire = false;
        station.m_useFuel = true;
        station.m_useFueldWhileEmpty = false;
        station.m_fuelItem = PrefabManager.Instance.GetPrefab("Coal").GetComponent<ItemDrop>();
        // An overcooked skewer turns into the fuel item, Coal.
        station.m_overCookedItem = station.m_fuelItem;
        station.m_maxFuel = 10;
        station.m_secPerFuel = 180;
        station.m_canOvercookItems = true;
        station.m_canGiveBonusYield = false;
        station.m_moveObjectWhileCooking = false;
        // Empty because no fire is required.
        station.m_fireCheckPoints = Array.Empty<Transform>();
        station.m_conversion = new List<CookingStation.ItemConversion> {
            new CookingStation.ItemConversion { m_from = raw, m_to = cooked, m_cookTime = MakaliTiming.CookSeconds } };
        station.m_incompatibleItems = new List<CookingStation.ItemMessage>();
        station.m_donePS = Array.Empty<ParticleSystem>();
        station.m_burntPS = Array.Empty<ParticleSystem>();
        // SoundEffects keeps only the audio entries of each vanilla effect list and drops its
        // visual effects.
        station.m_addEffect = SoundEffects(vanilla.m_addEffect);
        station.m_doneEffect = SoundEffects(vanilla.m_doneEffect);
        station.m_overcookedEffect = SoundEffects(vanilla.m_overcookedEffect);
        station.m_pickEffector = SoundEffects(vanilla.m_pickEffector);
        // The sound for adding fuel is borrowed from the smelter.
        station.m_fuelAddedEffects = SoundEffects(PrefabManager.Instance.GetPrefab("smelter").GetComponent<Smelter>().m_fuelAddedEffects);
        station.m_haveFireObject = null;
        station.m_cookingObject = null;
        station.m_addItemTooltip = "Place raw Mtsvadi";
        station.m_fullyCookedTooltip = "Collect Mtsvadi";
        station.m_noCookableItemsMessage = "You have no raw Mtsvadi";

        GameObject root = Child(prefab, "model", Vector3.zero);
        AssetEntry makaliAsset = manifest.assets.First(a => a.name == "SGC_Makali");
        BuildModel(root, makaliAsset);
        // The manifest's SGC_Makali entry must contain a part named Makali_EmberGlow, or Find
        // returns null and this line throws. It stays hidden until the station shows it.
        station.m_haveFuelObject = root.transform.Find("Makali_EmberGlow").gameObject;
        station.m_haveFuelObject.SetActive(false);
        station.m_spawnPoint = Child(prefab, "output", Anchor(makaliAsset, "output")).transform;
        station.m_spawnForce = 1f;
        // Six slots are cloned from the vanilla first slot and placed at manifest anchors named
        // slot_1 to slot_6. Each slot is stripped of its children and keeps a faint smoke particle
        // system and a sizzle audio source.
        station.m_slots = new Transform[6];
        for (int i = 0; i < 6; i++)
        {
            GameObject slot = UnityEngine.Object.Instantiate(vanilla.m_slots[0].gameObject, prefab.transform, false);
            // The name must be set before the Anchor lookup, because the anchor is looked up by
            // that name.
            slot.name = "slot_" + (i + 1); slot.transform.localPosition = Anchor(makaliAsset, slot.name);
            slot.transform.localRotation = Quaternion.identity; slot.transform.localScale = Vector3.one;
            foreach (Transform child in slot.transform.Cast<Transform>().ToArray()) UnityEngine.Object.DestroyImmediate(child.gameObject);
            var particles = slot.GetComponent<ParticleSystem>(); particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // main, emission and shape are module handles, so setting fields on these local copies
            // changes the slot's particle system.
            var main = particles.main; main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.13f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.3f); main.startSpeed = .12f;
            main.startColor = new Color(0.65f, .65f, .65f, .12f); main.maxParticles = 12;
            // Emission is left off and the audio muted; nothing in this method turns them on.
            var emission = particles.emission; emission.rateOverTime = 1.5f; emission.enabled = false;
            var shape = particles.shape; shape.radius = .05f;
            var audio = slot.GetComponent<AudioSource>(); audio.volume = .18f; audio.spatialBlend = 1f;
            audio.minDistance = 1.5f; audio.maxDistance = 12f; audio.mute = true; audio.rolloffMode = AudioRolloffMode.Logarithmic;
            audio.enabled = true; audio.loop = true; audio.playOnAwake = false;
            // The clip is searched for among all loaded clips; if none matches, the slot keeps the
            // clip it copied from the vanilla slot.
            AudioClip clip = Resources.FindObjectsOfTypeAll<AudioClip>().FirstOrDefault(a => a.name == "Sizzle_FleshBurning_Loop");
            if (clip) audio.clip = clip;
            station.m_slots[i] = slot.transform;
        }
        // The food switch box covers the grill top, 1.34 × 0.16 × 0.70 m at a height of 0.87 m;
        // the coal switch sits at the manifest's fuel_left anchor.
        station.m_addFoodSwitch = MakeSwitch(prefab, "add_skewers", new Vector3(0, .87f, 0), new Vector3(1.34f, .16f, .70f));
        station.m_addFuelSwitch = MakeSwitch(prefab, "add_coal_left", Anchor(makaliAsset, "fuel_left"), new Vector3(.30f, .24f, .47f));
        // Solid colliders: a top slab from 0.605 to 0.865 m high, plus four legs at x ±0.63 and z
        // ±0.27, each 0.61 m tall and centred at 0.33, which spans 0.025 to 0.635 m and meets the
        // slab.
        AddBox(prefab, new Vector3(0, .735f, 0), new Vector3(1.42f, .26f, .68f));
        foreach (float x in new[] { -.63f, .63f }) foreach (float z in new[] { -.27f, .27f })
            AddBox(prefab, new Vector3(x, .33f, z), new Vector3(.08f, .61f, .08f));
        // All wear states point to the same model, so damage never swaps the visual; fragments are
        // generated from that model.
        var wear = prefab.GetComponent<WearNTear>(); wear.m_new = wear.m_worn = wear.m_broken = root; wear.m_wet = null;
        wear.m_fragmentRoots = new[] { root }; wear.m_autoCreateFragments = true; wear.m_noRoofWear = false; wear.m_health = 500f;
        prefab.AddComponent<Makali>();
        if (HasGraphics) piece.Piece.m_icon = LoadIcon("SGC_Makali");
        return piece;
    }

    /// <summary>
    /// A Null graphics device type means the process runs without rendering, as a dedicated server
    /// does.
    /// </summary>
    private static bool HasGraphics => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
    /// <summary>
    /// Returns a new list holding only the entries whose prefab has a ZSFX or an AudioSource
    /// anywhere beneath it; entries with no prefab are dropped. The kept entries are the same
    /// objects as in the source list, not copies.
    /// </summary>
    private static EffectList SoundEffects(EffectList source)
    {
        return new EffectList { m_effectPrefabs = source.m_effectPrefabs
            .Where(e => e.m_prefab && (e.m_prefab.GetComponentInChildren<ZSFX>(true) || e.m_prefab.GetComponentInChildren<AudioSource>(true)))
            .ToArray() };
    }
    /// <summary>
    /// Loads id.png without mipmaps and wraps it in a sprite that covers the whole texture with a
    /// centred pivot.
    /// </summary>
    private Sprite LoadIcon(string id)
    {
        Texture2D t = LoadTexture(id + ".png", false);
        return Sprite.Create(t, new Rect(0,0,t.width,t.height), new Vector2(.5f,.5f));
    }
    /// <summary>
    /// Creates a child on the parent's layer; passing false keeps the given position local to the
    /// parent.
    /// </summary>
    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        var go = new GameObject(name); go.layer = parent.layer;
        go.transform.SetParent(parent.transform, false); go.transform.localPosition = position; return go;
    }
    private static void AddBox(GameObject go, Vector3 center, Vector3 size)
    {
        var box = go.AddComponent<BoxCollider>(); box.center = center; box.size = size;
    }
    /// <summary>
    /// Creates a child holding a box collider of the given size centred on it, and returns the
    /// Switch added to that child.
    /// </summary>
    private static Switch MakeSwitch(GameObject parent, string name, Vector3 position, Vector3 size)
    {
        var go = Child(parent, name, position); AddBox(go, Vector3.zero, size); return go.AddComponent<Switch>();
    }
    /// <summary>
    /// First throws if the anchor is missing; a position with fewer than three floats throws an
    /// index exception.
    /// </summary>
    private static Vector3 Anchor(AssetEntry asset, string name)
    {
        var anchor = asset.anchors.First(a => a.name == name).position;
        return new Vector3(anchor[0], anchor[1], anchor[2]);
    }

    /// <summary>
    /// Builds one child per manifest part and returns the union of the parts' mesh bounds. The
    /// bounds are computed even without graphics, so callers can size colliders on a server. With
    /// graphics, each part gets a clone of RawMeat's first material with its own texture, metallic,
    /// glossiness and optional emission, and the parent gets one LODGroup over all of them. An
    /// entry with no parts returns a zero-size Bounds at the origin.
    /// </summary>
    private Bounds BuildModel(GameObject parent, AssetEntry asset)
    {
        // The flag makes the first mesh replace the default bounds, so the origin is not folded in
        // by mistake.
        Bounds bounds = new Bounds(); bool first = true;
        Material source = HasGraphics ? 
            PrefabManager.Instance.GetPrefab("RawMeat").GetComponentsInChildren<MeshRenderer>(true)
            .First(r => r.sharedMaterial).sharedMaterial : null;
        foreach (AssetPart part in asset.parts)
        {
            GameObject child = Child(parent, part.name, Vector3.zero);
            // Both extensions are stripped, so "Skewer.mesh.json" becomes "Skewer" and LoadMesh
            // then appends ".mesh.json" again.
            Mesh mesh = LoadMesh(Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(part.mesh)));
            if (first) { bounds = mesh.bounds; first = false; } else bounds.Encapsulate(mesh.bounds);
            if (HasGraphics)
            {
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                var material = new Material(source); material.name = part.name + "_Material";
                // mipmaps true gives Point filtering in LoadTexture.
                Texture2D texture = LoadTexture(part.texture, true);
                // Only the brazier tiles its textures; the line replaces the Clamp mode that
                // LoadTexture set.
                texture.wrapMode = asset.name == "SGC_Makali" ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                material.mainTexture = texture; material.mainTextureScale = Vector2.one; material.mainTextureOffset = Vector2.zero;
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
                if (material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap", null);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", part.metallic);
                // Glossiness is the inverse of roughness, so a roughness of 0.7 gives a glossiness
                // of 0.3.
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 1f - part.roughness);
                material.DisableKeyword("_NORMALMAP"); material.DisableKeyword("_METALLICGLOSSMAP");
                // The base texture also serves as the emission map, scaled by the part's value; an
                // emission of 2 gives white × 2.
                if (part.emission > 0) {
                    material.EnableKeyword("_EMISSION");
                    if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", texture);
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.white * part.emission);
                }
                child.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
        }
        if (HasGraphics)
        {
            var renderers = parent.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.enabled).Cast<Renderer>().ToArray();
            if (renderers.Length > 0)
            {
                var group = parent.AddComponent<LODGroup>();
                group.SetLODs(new[] { new LOD(.001f, renderers) });
                group.RecalculateBounds();
            }
        }
        return bounds;
    }

    /// <summary>
    /// Harmony applies every patch class in this assembly. Item creation waits for the
    /// vanilla-prefabs event, because the templates are cloned from those prefabs.
    /// </summary>
    private void Awake()
    {
        assetDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Assets");
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
    }
    /// <summary>
    /// Also covers a plugin destroyed before the event fired; removing a handler that is already
    /// gone does nothing.
    /// </summary>
    private void OnDestroy() => PrefabManager.OnVanillaPrefabsAvailable -= RegisterItems;

    /// <summary>
    /// Registers all content in a fixed order. Later steps look up items registered by earlier
    /// ones, so the order matters. If a step throws, items registered by earlier steps stay
    /// registered.
    /// </summary>
    private void RegisterItems()
    {
        // Unsubscribing first makes registration run at most once, even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterItems;
        try
        {
            // Only these prefabs are checked up front; the later lookups (Onion, Coal, Bread,
            // Feaster, the oven and so on) fail inside their own steps.
            foreach (string required in new[] { "RawMeat", "DeerMeat", "LoxMeat", "BarleyFlour", "Cloudberry", "piece_preptable", "piece_cauldron" })
                if (!PrefabManager.Instance.GetPrefab(required)) throw new InvalidOperationException("Required vanilla prefab missing: " + required);

            // Minced meat: one deer, one boar (RawMeat) and one lox meat at prep table level 1.
            // Khinkali: one minced meat and two barley flour at cauldron level 4.
            CustomItem mincedMeat = CreateItem("KhinkaliMod_MincedMeat", "Minced meat", "Deer, boar and lox, finely chopped for a hearty filling.", false, "piece_preptable", 1,
                new[] { new RequirementConfig("DeerMeat", 1, 0, false), new RequirementConfig("RawMeat", 1, 0, false), new RequirementConfig("LoxMeat", 1, 0, false) });
            CustomItem khinkali = CreateItem("KhinkaliMod_Khinkali", "Khinkali", "A pleated dumpling filled with rich meat and broth. Hold it by the knot.", true, "piece_cauldron", 4,
                new[] { new RequirementConfig("KhinkaliMod_MincedMeat", 1, 0, false), new RequirementConfig("BarleyFlour", 2, 0, false) });
            // Minced meat is registered first because the Khinkali recipe names it; if Khinkali
            // then fails, minced meat is removed again.
            if (!ItemManager.Instance.AddItem(mincedMeat)) throw new InvalidOperationException("Could not register minced meat.");
            if (!ItemManager.Instance.AddItem(khinkali))
            {
                ItemManager.Instance.RemoveItem(mincedMeat);
                throw new InvalidOperationException("Could not register Khinkali.");
            }
            Logger.LogInfo("Registered minced meat and Khinkali: 80 health, 35 stamina, 1500 seconds, 5 regeneration. Recipes: prep table 1, cauldron 4.");
            RegisterMakali();
            RegisterShoti();
            // LOD protection and the serving tray run last, because they fetch the Makali and
            // Shoti items; the tray also reads each food's icon and attach child.
            ProtectAllFoodLODs();
            RegisterServingTrayFoods();
        }
        catch (Exception ex) { Logger.LogError("TelnoRo registration failed. " + ex); }
    }

    /// <summary>
    /// Clones RawMeat and replaces its model with the mesh for this id. The model is scaled so its
    /// larger horizontal side matches a reference: 85% of Cloudberry's footprint for food, or
    /// RawMeat's full footprint otherwise. For example, a reference width of 0.4 m gives a food
    /// target of 0.34 m; a mesh 0.20 × 0.25 m at root scale 1 gives a base length of 0.25 and a
    /// scale of 1.36.
    /// </summary>
    private CustomItem CreateItem(string id, string displayName, string description, bool food, string station, int level, RequirementConfig[] requirements)
    {
        var config = new ItemConfig { Name = displayName, Description = description, Amount = 1, Enabled = true,
                                       CraftingStation = station, MinStationLevel = level, RequireOnlyOneIngredient = false, StackSize = 20, Weight = food ? 0.5f : 1f,
                                       Requirements = requirements };
        var item = new CustomItem(id, "RawMeat", config);
        // Food values: 80 health, 35 stamina, 1500 seconds and 5 regeneration; non-food gets zeros
        // and the Material type.
        GameObject prefab = item.ItemPrefab; ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        // Keep the template's behaviour, but never its name, icon, stack size, food values or effects.
        shared.m_itemType = food ? ItemDrop.ItemData.ItemType.Consumable : ItemDrop.ItemData.ItemType.Material;
        shared.m_maxStackSize = 20; shared.m_maxQuality = 1; shared.m_weight = food ? .5f : 1f; shared.m_teleportable = true;
        shared.m_food = food ? 80 : 0; shared.m_foodStamina = food ? 35 : 0; shared.m_foodEitr = 0;
        shared.m_foodBurnTime = food ? 1500 : 0; shared.m_foodRegen = food ? 5 : 0; shared.m_isDrink = false;
        shared.m_consumeStatusEffect = null; shared.m_appendToolTip = null; shared.m_useDurability = false; shared.m_value = 0;
        item.ItemDrop.m_itemData.m_stack = 1; item.ItemDrop.m_itemData.m_quality = 1;
        // The first template material is captured before the renderers are hidden, so it can be
        // cloned later.
        Material material = prefab.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
        foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = false;
        foreach (SkinnedMeshRenderer renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)) renderer.enabled = false;
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        Transform originalAttach = prefab.transform.Find("attach"); if (originalAttach) originalAttach.name = "vanilla_attach_disabled";

        GameObject attach = new GameObject("attach"); attach.layer = prefab.layer; attach.transform.SetParent(prefab.transform, false);
        Mesh mesh = LoadMesh(id);
        string reference = food ? "Cloudberry" : "RawMeat";
        Bounds referenceBounds = GetWorldMeshBounds(PrefabManager.Instance.GetPrefab(reference));
        float targetSize = Mathf.Max(referenceBounds.size.x, referenceBounds.size.z) * (food ? .85f : 1f);
        // The root has no parent, so lossyScale is its own scale. Because it is included here, the
        // attach scale below gives the target size in world units.
        float baseWidth = mesh.bounds.size.x * Mathf.Abs(prefab.transform.lossyScale.x);
        float baseLength = Mathf.Max(baseWidth, mesh.bounds.size.z * Mathf.Abs(prefab.transform.lossyScale.z));
        // This guards the division below against zero or negative sizes.
        if (targetSize <= 0 || baseLength <= 0) throw new InvalidOperationException("Invalid food display bounds.");
        float scale = targetSize / baseLength;
        Logger.LogInfo(id + " ground width: " + targetSize.ToString("F3") + " m; scale " + scale.ToString("F2") + "; reference " + reference);
        attach.transform.localScale = Vector3.one * scale;
        // The collider sits on the root, so it applies the same scale the attach child gets,
        // centred where the scaled mesh lies.
        var box = prefab.AddComponent<BoxCollider>(); box.center = mesh.bounds.center * scale; box.size = mesh.bounds.size * scale;
        Rigidbody body = prefab.GetComponent<Rigidbody>(); if (body) body.mass = shared.m_weight;
        // A server returns with collider and mass already set; only the renderer, material and
        // icon need graphics.
        if (!HasGraphics) return item;
        if (!material) throw new InvalidOperationException("RawMeat has no mesh material to clone.");
        attach.AddComponent<MeshFilter>().sharedMesh = mesh;
        var foodMaterial = new Material(material); foodMaterial.name = id + "_Material";
        string texture = food ? "Khinkali_BaseColor.png" : "MincedMeat_BaseColor.png";
        var baseColor = LoadTexture(texture, true);
        foodMaterial.mainTexture = baseColor; foodMaterial.mainTextureScale = Vector2.one; foodMaterial.mainTextureOffset = Vector2.zero;
        if (foodMaterial.HasProperty("_Color")) foodMaterial.SetColor("_Color", Color.white);
        if (foodMaterial.HasProperty("_BumpMap")) foodMaterial.SetTexture("_BumpMap", null);
        if (foodMaterial.HasProperty("_MetallicGlossMap")) foodMaterial.SetTexture("_MetallicGlossMap", null);
        if (foodMaterial.HasProperty("_Metallic")) foodMaterial.SetFloat("_Metallic", 0f);
        // Non-metallic with low gloss (0.12), and the template's normal and metallic maps are
        // removed.
        if (foodMaterial.HasProperty("_Glossiness")) foodMaterial.SetFloat("_Glossiness", .12f);
        foodMaterial.DisableKeyword("_NORMALMAP"); foodMaterial.DisableKeyword("_METALLICGLOSSMAP");
        attach.AddComponent<MeshRenderer>().sharedMaterial = foodMaterial;
        var icon = LoadTexture(id + ".png", false);
        shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f)) };
        return item;
    }
    /// <summary>
    /// Returns a world-space box around every enabled mesh renderer under the prefab. All eight
    /// corners of each mesh's local bounds are transformed, because the box of a rotated or scaled
    /// mesh is not its transformed centre and extents. Throws when no such renderer exists.
    /// </summary>
    private static Bounds GetWorldMeshBounds(GameObject prefab)
    {
        Bounds accumulated = new Bounds(); bool initialised = false;
        foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh) continue;
            var renderer = filter.GetComponent<MeshRenderer>(); if (!renderer || !renderer.enabled) continue;
            Bounds b = filter.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 5 (binary 101) gives
                // +x, −y, +z.
                Vector3 local = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 world = filter.transform.TransformPoint(local);
                if (!initialised) { accumulated = new Bounds(world, Vector3.zero); initialised = true; }
                else accumulated.Encapsulate(world);
            }
        }
        if (!initialised) throw new InvalidOperationException("No visible mesh bounds for " + prefab.name);
        return accumulated;
    }
    /// <summary>
    /// The 2×2 texture is only a placeholder; LoadImage resizes it to the PNG's size and returns
    /// false on undecodable data. Mipmapped textures get Point filtering, the others Bilinear, and
    /// all are clamped.
    /// </summary>
    private Texture2D LoadTexture(string filename, bool mipmaps)
    {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(assetDirectory, filename)))) throw new InvalidDataException("Invalid PNG: " + filename);
        texture.name = filename; texture.filterMode = mipmaps ? FilterMode.Point : FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp; return texture;
    }
    /// <summary>
    /// Reads id.mesh.json into flat arrays and rebuilds the mesh. For 4 vertices the file needs 12
    /// position floats, 12 normal floats, 8 UV floats, and a triangle list with a length divisible
    /// by 3 and indices from 0 to 3. Any mismatch throws before a mesh is created.
    /// </summary>
    private Mesh LoadMesh(string id)
    {
        var data = JsonUtility.FromJson<MeshData>(File.ReadAllText(Path.Combine(assetDirectory, id + ".mesh.json")));
        if (data == null || data.positions == null || data.positions.Length == 0 || data.positions.Length % 3 != 0)
            throw new InvalidDataException("Invalid vertex data: " + id);
        int count = data.positions.Length / 3;
        if (data.normals == null || data.normals.Length != count * 3 || data.uv == null || data.uv.Length != count * 2 ||
            data.triangles == null || data.triangles.Length % 3 != 0 || data.triangles.Any(i => i < 0 || i >= count)) throw new InvalidDataException("Invalid topology/UVs: " + id);
        var positions = new Vector3[count]; var normals = new Vector3[count]; var uv = new Vector2[count];
        for (int i = 0; i < count; i++) { positions[i] = new Vector3(data.positions[i*3],data.positions[i*3+1],data.positions[i*3+2]);
            normals[i] = new Vector3(data.normals[i*3],data.normals[i*3+1],data.normals[i*3+2]); uv[i] = new Vector2(data.uv[i*2],data.uv[i*2+1]); }
        var mesh = new Mesh { name = id, vertices = positions, normals = normals, uv = uv, triangles = data.triangles }; mesh.RecalculateBounds(); return mesh;
    }

    /// <summary>
    /// Makes Khinkali, Mtsvadi and Shoti placeable from the Feaster's build table. The Piece and
    /// WearNTear fields are copied from Bread, and the placement costs bread's amounts but uses the
    /// food item itself as the resource; if bread costs one Bread, Khinkali costs one Khinkali.
    /// Each food is added to the table only if it is not already there.
    /// </summary>
    private void RegisterServingTrayFoods()
    {
        GameObject breadPiece = PrefabManager.Instance.GetPrefab("Bread");
        PieceTable table = PrefabManager.Instance.GetPrefab("Feaster").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        foreach (string name in new[] { "KhinkaliMod_Khinkali", "SGC_Mtsvadi", "SGC_Shoti" })
        {
            GameObject food = ItemManager.Instance.GetItem(name).ItemPrefab;
            ItemDrop item = food.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            // This is the new model child created by CreateItem, CreateSkewer or CreateShotiItem.
            GameObject visual = food.transform.Find("attach").gameObject;
            // The template's disabled colliders are destroyed, so only the new box collider
            // remains on the placed piece.
            foreach (Collider collider in food.GetComponentsInChildren<Collider>(true).Where(c => !c.enabled))
                UnityEngine.Object.DestroyImmediate(collider);
            Piece piece = food.GetComponent<Piece>() ?? food.AddComponent<Piece>();
            WearNTear wear = food.GetComponent<WearNTear>() ?? food.AddComponent<WearNTear>();
            // Only public fields declared directly on Piece and WearNTear are copied; name,
            // description, icon and resources are overwritten below.
            CopyServingFields(breadPiece.GetComponent<Piece>(), piece);
            CopyServingFields(breadPiece.GetComponent<WearNTear>(), wear);
            piece.m_name = shared.m_name; piece.m_description = shared.m_description;
            // This is the template's icon when no graphics device assigned a new one.
            piece.m_icon = shared.m_icons.FirstOrDefault();
            piece.m_resources = breadPiece.GetComponent<Piece>().m_resources.Select(r =>
            {
                var copy = new Piece.Requirement(); CopyServingFields(r, copy); copy.m_resItem = item; return copy;
            }).ToArray();
            // All wear states and fragments use the food's own model.
            wear.m_new = wear.m_worn = wear.m_broken = visual;
            wear.m_fragmentRoots = new[] { visual }; wear.m_nonSolidRenderers = new List<Renderer>();
            if (!food.GetComponent<ServingTrayFood>()) food.AddComponent<ServingTrayFood>();
            // If no object is set, a child whose name contains ItemSparkles (any letter case) is
            // used when one exists.
            if (!item.m_pieceDisabledObj)
            {
                Transform sparkles = food.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(p => p.name.IndexOf("ItemSparkles", StringComparison.OrdinalIgnoreCase) >= 0);
                if (sparkles) item.m_pieceDisabledObj = sparkles.gameObject;
            }
            if (!table.m_pieces.Contains(food)) table.m_pieces.Add(food);
        }
        Logger.LogInfo("Registered Khinkali, Mtsvadi and Shoti in the serving tray.");
    }
    /// <summary>
    /// Copies each public instance field declared on T itself, skipping delegate-typed fields.
    /// Reference-type values are copied as references, so lists and arrays end up shared between
    /// source and target.
    /// </summary>
    private static void CopyServingFields<T>(T source, T target)
    {
        foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            if (!typeof(Delegate).IsAssignableFrom(field.FieldType))
                field.SetValue(target, field.GetValue(source));
    }

    /// <summary>
    /// Builds four linked items: a starter mix (6 barley flour at the prep table), which the
    /// fermenter turns into 3 starters; dough (10 flour and 1 starter); and the loaf, which the
    /// oven bakes from dough in vanilla bread's time. The starter and the loaf have no recipe. Any
    /// First lookup that finds nothing throws before anything is registered.
    /// </summary>
    private void RegisterShoti()
    {
        Recipe breadRecipe = Resources.FindObjectsOfTypeAll<Recipe>().First(r => r.m_item && r.m_item.name == "BreadDough");
        CookingStation oven = PrefabManager.Instance.GetPrefab("piece_oven").GetComponent<CookingStation>();
        CookingStation.ItemConversion bread = oven.m_conversion.First(c => c.m_from && c.m_from.name == "BreadDough" && c.m_to.name == "Bread");
        var fermenter = PrefabManager.Instance.GetPrefab("fermenter").GetComponent<Fermenter>();
        AssetManifest manifest = JsonConvert.DeserializeObject<AssetManifest>(File.ReadAllText(Path.Combine(assetDirectory, "Shoti.assets.json")));
        // The vanilla bread dough recipe's minimum station level is reused for every Shoti recipe.
        int level = breadRecipe.m_minStationLevel;
        CustomItem mix = CreateShotiItem("SGC_ShotiStarterMix", "Shoti starter mix", "Flour and water, stirred together. Ferment for ten minutes to yield three Shoti starters.", "RawMeat", level,
            new[] { new RequirementConfig("BarleyFlour", 6, 0, false) }, manifest);
        CustomItem starter = CreateShotiItem("SGC_ShotiStarter", "Shoti starter", "A lively, bubbly bread starter, ready to raise Shoti dough.", "RawMeat", level,
            Array.Empty<RequirementConfig>(), manifest);
        // A null manifest keeps the BreadDough template's own model for the dough.
        CustomItem dough = CreateShotiItem("SGC_ShotiDough", "Shoti dough", "Leavened barley dough. Bake it in a stone oven.", "BreadDough", level,
            new[] { new RequirementConfig("BarleyFlour", 10, 0, false), new RequirementConfig("SGC_ShotiStarter", 1, 0, false) }, null);
        CustomItem shoti = CreateShotiItem("SGC_Shoti", "Shoti", "A long Georgian loaf with a crisp, toasted crust and a soft heart.", "Bread", level,
            Array.Empty<RequirementConfig>(), manifest);
        // Tracks only the items that were actually added, so a rollback removes exactly those.
        var registered = new List<CustomItem>();
        try
        {
            foreach (var item in new[] { mix, starter, dough, shoti })
            {
                if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Could not register " + item.ItemPrefab.name);
                registered.Add(item);
            }
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = mix.ItemDrop, m_to = starter.ItemDrop, m_producedItems = 3 });
            oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = dough.ItemDrop, m_to = shoti.ItemDrop, m_cookTime = bread.m_cookTime });
        }
        catch
        {
            // Removal matches on the input item, so these calls match nothing if the conversions
            // were never added.
            fermenter.m_conversion.RemoveAll(c => c.m_from == mix.ItemDrop);
            oven.m_conversion.RemoveAll(c => c.m_from == dough.ItemDrop);
            foreach (CustomItem item in registered) ItemManager.Instance.RemoveItem(item);
            throw;
        }
        Logger.LogInfo($"Registered Shoti: preparation level {level}, 600-second fermentation yielding 3 starters, vanilla bread baking time {bread.m_cookTime} seconds.");
    }

    /// <summary>
    /// Clones the template with Shoti stats for the loaf (25 health, 80 stamina, 1200 seconds, 5
    /// regeneration) and zeros otherwise. The prep table is required only when the item has
    /// ingredients. Without a manifest it returns with the template model intact. For the loaf, it
    /// also adds a hidden, scaled copy of the model named attach_cook, carrying ShotiCookVisual.
    /// </summary>
    private CustomItem CreateShotiItem(string id, string name, string description, string template, int level,
        RequirementConfig[] requirements, AssetManifest manifest)
    {
        bool food = id == "SGC_Shoti"; // Only the baked loaf is edible; a prepared starter is not eaten.
        var item = new CustomItem(id, template, new ItemConfig { Name = name, Description = description, StackSize = 20, Weight = 1, Amount = 1, Enabled = true,
            CraftingStation = requirements.Length > 0 ? "piece_preptable" : null, MinStationLevel = level, Requirements = requirements });
        GameObject go = item.ItemPrefab; ItemDrop.ItemData data = item.ItemDrop.m_itemData; ItemDrop.ItemData.SharedData shared = data.m_shared;
        shared.m_itemType = food ? ItemDrop.ItemData.ItemType.Consumable : ItemDrop.ItemData.ItemType.Material;
        shared.m_food = food ? 25 : 0; shared.m_foodStamina = food ? 80 : 0; shared.m_foodEitr = 0;
        shared.m_foodBurnTime = food ? 1200 : 0; shared.m_foodRegen = food ? 5 : 0; shared.m_maxStackSize = 20;
        shared.m_weight = 1; shared.m_teleportable = true; shared.m_maxQuality = 1; shared.m_isDrink = false;
        shared.m_consumeStatusEffect = null; shared.m_appendToolTip = null; shared.m_useDurability = false; shared.m_value = 0;
        data.m_stack = 1; data.m_quality = 1;
        Rigidbody body = go.GetComponent<Rigidbody>(); if (body) body.mass = 1;
        if (manifest == null) return item;

        foreach (LODGroup group in go.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
        foreach (MeshRenderer renderer in go.GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = false;
        foreach (SkinnedMeshRenderer renderer in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) renderer.enabled = false;
        foreach (Collider collider in go.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (string old in new[] { "attach", "attach_cook" }) { Transform t = go.transform.Find(old); if (t) t.name = "unused_" + old; }
        go.transform.localScale = Vector3.one;

        GameObject visual = Child(go, "attach", Vector3.zero);
        AssetEntry asset = manifest.assets.First(a => a.name == id);
        Bounds bounds = BuildModel(visual, asset);
        // The collider matches the unscaled model built for the dropped item.
        var box = go.AddComponent<BoxCollider>(); box.center = bounds.center; box.size = bounds.size;
        if (food)
        {
            Bounds bread = GetWorldMeshBounds(PrefabManager.Instance.GetPrefab("Bread"));
            // Compares bread's world-space footprint with the model's local bounds and never
            // enlarges: bread 0.5 m against a loaf of 0.8 m gives 0.625, and a loaf smaller than
            // bread keeps scale 1.
            float scale = Mathf.Min(1f, Mathf.Max(bread.size.x, bread.size.z) / Mathf.Max(bounds.size.x, bounds.size.z));
            // The copy includes the LODGroup that BuildModel added to the visual.
            GameObject cooked = UnityEngine.Object.Instantiate(visual, go.transform, false);
            cooked.name = "attach_cook"; cooked.transform.localScale = Vector3.one * scale;
            // Its renderers and LOD groups start disabled, so the copy stays invisible until
            // something enables them.
            foreach (LODGroup group in cooked.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
            foreach (Renderer renderer in cooked.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            cooked.AddComponent<ShotiCookVisual>();
        }
        if (HasGraphics) shared.m_icons = new[] { LoadIcon(id) };
        return item;
    }

    /// <summary>
    /// JsonUtility fills only serializable classes with public fields; positions and normals are
    /// stored as three floats per vertex and uv as two.
    /// </summary>
    [Serializable] private class MeshData { public string name; public float[] positions; public float[] normals; public float[] uv; public int[] triangles; }
    /// <summary>
    /// The manifest is read with Newtonsoft; entries are found by name, and parts and anchors are
    /// found by name inside an entry.
    /// </summary>
    [Serializable] public class AssetManifest { public AssetEntry[] assets; }
    [Serializable] public class AssetEntry { public string name; public AssetPart[] parts; public AssetAnchor[] anchors; }
    /// <summary>
    /// mesh is a filename whose extensions BuildModel strips; roughness becomes glossiness 1 −
    /// roughness, and an emission above zero turns on emission.
    /// </summary>
    [Serializable] public class AssetPart { public string name; public string mesh; public string texture; public float metallic; public float roughness; public float emission; }
    /// <summary>
    /// position holds local x, y and z in that order.
    /// </summary>
    [Serializable] public class AssetAnchor { public string name; public float[] position; }
}
