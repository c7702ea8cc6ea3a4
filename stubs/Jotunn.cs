// Stand-in for the modding library Jotunn, which cannot be had here: not the real library. Copies of the
// game's prefabs as custom items and pieces, built from their configs, and the managers that register them
// with the game and announce when the game's prefabs exist.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    /// <summary>The library as the mod loader loads it; on waking it sets up its managers.</summary>
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public sealed class Main : BaseUnityPlugin
    {
        public const string ModGuid = "jotunn";

        private void Awake()
        {
            // In the real library each manager's Instance creates itself on first use. In this
            // stub it stays null until this Awake runs.
            PrefabManager.Instance = new PrefabManager();
            ItemManager.Instance = new ItemManager();
            PieceManager.Instance = new PieceManager();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    public sealed class RequirementConfig
    {
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        /// <summary>The game's requirements for these configs, or null when one names no known item.</summary>
        internal static Piece.Requirement[] Resolve(RequirementConfig[] configs)
        {
            var requirements = (configs ?? Array.Empty<RequirementConfig>()).Select(c => new Piece.Requirement {
                m_resItem = PrefabManager.Instance.GetPrefab(c.Item)?.GetComponent<ItemDrop>(), m_amount = c.Amount, m_amountPerLevel = c.AmountPerLevel, m_recover = c.Recover }).ToArray();
            return requirements.All(r => r.m_resItem) ? requirements : null;
        }
    }

    public sealed class ItemConfig
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public int StackSize { get; set; } = 1;
        public float Weight { get; set; } = 1f;
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public bool RequireOnlyOneIngredient { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }

    public sealed class PieceConfig
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string PieceTable { get; set; }
        public string Category { get; set; } = "";
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CopyPrefab(basePrefabName, name);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            Config = itemConfig;
            var shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name; shared.m_description = itemConfig.Description;
            shared.m_maxStackSize = itemConfig.StackSize; shared.m_weight = itemConfig.Weight;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        internal ItemConfig Config { get; }
        internal Recipe Recipe { get; set; }
    }

    public sealed class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CopyPrefab(baseName, name);
            Piece = PiecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
            Piece.m_name = pieceConfig.Name; Piece.m_description = pieceConfig.Description;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal PieceConfig Config { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; internal set; }

        /// <summary>Raised once the game's prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>
        /// In this stub the event is raised only when something calls this method, and again on
        /// each call. The real library raises it by itself once the game's prefabs have loaded.
        /// </summary>
        public void AnnounceVanillaPrefabs() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>Registered prefabs join the game's, so one lookup finds both.</summary>
        public GameObject GetPrefab(string name) => ZNetScene.instance.GetPrefab(name);

        internal GameObject CopyPrefab(string baseName, string name)
        {
            GameObject copy = UnityEngine.Object.Instantiate(GetPrefab(baseName), Game.PrefabHolder, false);
            copy.name = name;
            return copy;
        }

        internal static CraftingStation Station(string name) => name == null ? null : Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
        internal static void Register(GameObject prefab) => ZNetScene.instance.m_namedPrefabs[prefab.name] = prefab;
        internal static void Unregister(GameObject prefab) => ZNetScene.instance.m_namedPrefabs.Remove(prefab.name);
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; internal set; }
        public readonly Dictionary<string, CustomItem> Items = new();

        /// <summary>False when the name is taken or a requirement names no known item; else the item and its recipe join the game.</summary>
        public bool AddItem(CustomItem customItem)
        {
            string name = customItem.ItemPrefab.name;
            var requirements = RequirementConfig.Resolve(customItem.Config.Requirements);
            if (PrefabManager.Instance.GetPrefab(name) || requirements == null) return false;
            var config = customItem.Config;
            if (requirements.Length > 0)
            {
                customItem.Recipe = new Recipe { name = "Recipe_" + name, m_item = customItem.ItemDrop, m_amount = config.Amount, m_enabled = config.Enabled,
                    m_craftingStation = PrefabManager.Station(config.CraftingStation), m_minStationLevel = config.MinStationLevel,
                    m_resources = requirements, m_requireOnlyOneIngredient = config.RequireOnlyOneIngredient };
                ObjectDB.instance.m_recipes.Add(customItem.Recipe);
            }
            Items[name] = customItem;
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            PrefabManager.Register(customItem.ItemPrefab);
            return true;
        }

        public CustomItem GetItem(string name) => Items.GetValueOrDefault(name);

        public void RemoveItem(CustomItem customItem)
        {
            if (GetItem(customItem.ItemPrefab.name) != customItem) return;
            Items.Remove(customItem.ItemPrefab.name);
            ObjectDB.instance.m_items.Remove(customItem.ItemPrefab);
            PrefabManager.Unregister(customItem.ItemPrefab);
            if (customItem.Recipe == null) return;
            ObjectDB.instance.m_recipes.Remove(customItem.Recipe);
            UnityEngine.Object.DestroyImmediate(customItem.Recipe);
            customItem.Recipe = null;
        }
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; internal set; }
        public readonly Dictionary<string, CustomPiece> Pieces = new();

        /// <summary>Puts the piece into the piece table of the tool named in its config, with category, station and requirements.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            string name = customPiece.PiecePrefab.name;
            var config = customPiece.Config;
            var requirements = RequirementConfig.Resolve(config.Requirements);
            var table = PrefabManager.Instance.GetPrefab(config.PieceTable)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (PrefabManager.Instance.GetPrefab(name) || requirements == null || !table) return false;
            customPiece.Piece.m_category = config.Category;
            customPiece.Piece.m_craftingStation = PrefabManager.Station(config.CraftingStation);
            customPiece.Piece.m_resources = requirements;
            table.m_pieces.Add(customPiece.PiecePrefab);
            Pieces[name] = customPiece;
            PrefabManager.Register(customPiece.PiecePrefab);
            return true;
        }

        public void RemovePiece(CustomPiece customPiece)
        {
            if (Pieces.GetValueOrDefault(customPiece.PiecePrefab.name) != customPiece) return;
            Pieces.Remove(customPiece.PiecePrefab.name);
            PrefabManager.Unregister(customPiece.PiecePrefab);
            foreach (var tool in ObjectDB.instance.m_items) tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces?.m_pieces.Remove(customPiece.PiecePrefab);
        }
    }
}
