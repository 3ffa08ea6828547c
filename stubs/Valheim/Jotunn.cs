// Stand-in for Jotunn (Logger, AssetUtils, GUIManager, ItemManager, PrefabManager, CustomItem, ItemConfig,
// RequirementConfig) and for ConfigurationManager's attributes class, which plug-ins keep in the global namespace.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    public static class Logger
    {
        private static readonly BepInEx.Logging.ManualLogSource source = new BepInEx.Logging.ManualLogSource("Jotunn");
        public static void LogWarning(object data) => source.LogWarning(data);
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Takes the PNG header's size; false for anything else. The pixels are not decoded.
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            return texture.Reinitialize(BigEndian(data, 16), BigEndian(data, 20));
        }
        private static int BigEndian(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name, Description, CraftingStation = "";
        public int? StackSize;
        public float? Weight;
        public bool Enabled = true;
        public int Amount = 1, MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
        public Sprite Icon;
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Configs.ItemConfig Recipe { get; } // stand-in: the item's recipe settings as given

        // A copy of the base prefab under the new name, with its own SharedData carrying the config's settings.
        public CustomItem(string name, string basePrefabName, Configs.ItemConfig itemConfig)
        {
            GameObject source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(basePrefabName) : null;
            if (!source) throw new System.InvalidOperationException($"Base prefab {basePrefabName} of {name} is not in ObjectDB");
            ItemPrefab = Object.Instantiate(source, StubEngine.PrefabRoot.transform);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData data = ItemDrop.m_itemData;
            ItemDrop.ItemData.SharedData shared = data.m_shared = data.m_shared.Copy();
            data.m_dropPrefab = ItemPrefab;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            if (itemConfig.StackSize.HasValue) shared.m_maxStackSize = itemConfig.StackSize.Value;
            if (itemConfig.Weight.HasValue) shared.m_weight = itemConfig.Weight.Value;
            if (itemConfig.Icon) shared.m_icons = new[] { itemConfig.Icon };
            Recipe = itemConfig;
        }
    }
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public static bool InputBlocked { get; private set; } // stand-in: the last BlockInput state
        public static void BlockInput(bool state) => InputBlocked = state;

        // A GameObject under parent with a Button and a child "Text" label; layout arguments are not used.
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            var button = new GameObject("Button");
            button.transform.SetParent(parent);
            button.AddComponent<Button>();
            var label = new GameObject("Text");
            label.transform.SetParent(button.transform);
            label.AddComponent<Text>().text = text;
            return button;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public List<Entities.CustomItem> Items { get; } = new List<Entities.CustomItem>(); // the items registered so far

        // Registers the item's prefab in ObjectDB; false when its name is taken.
        public bool AddItem(Entities.CustomItem customItem)
        {
            string name = customItem.ItemPrefab.name;
            if (Items.Any(i => i.ItemPrefab.name == name) || ObjectDB.instance.GetItemPrefab(name) != null) return false;
            Items.Add(customItem);
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            return true;
        }
    }

    public class PrefabManager
    {
        public static event System.Action OnVanillaPrefabsAvailable;
        // Stand-in only: the host raises the event once ObjectDB holds the game's prefabs.
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }
}
